/*
 * Routing agent that sends each message to a COM scanning engine on the submitted and routed
 * events and applies what the engine decides. Each handler creates the engine, stores the source
 * and mail item, resets the result fields and calls Scan with the agent as callback. The engine
 * reads the message through the Get members and acts through DeleteMessage, RedirectMessage,
 * ModifyMessage and SetSCL, which record the outcome. After Scan the handler logs the outcome,
 * backs the message up by result and clears the stored fields. A property set on submission makes
 * the routed event skip its scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Win32;
using PSINExTransportInterop;

namespace ObvoVik.Exchange.TransportAgent
{
    public class PsinExRoutingAgent : RoutingAgent, IPSExTransportAgentCallback
    {
        private const string Hklm = @"HKEY_LOCAL_MACHINE\";
        private const string KeyNanoavExchange64 = Hklm + @"SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Exchange";

        private const string ValueAddressToMoveSpam = "AddrToMoveSpam";
        private const string ValueAddressToMoveContentFilter = "AddrToMoveCF";

        /// <summary>
        /// Set on the mail item after a submitted-event scan that did not delete it. The routed
        /// handler removes it and skips its own scan, so such a message is scanned once.
        /// </summary>
        private const string AnalyzedProperty = "ObvoVik.ExchangeProtection.Analyzed";

        private const int NnsAnalyzableElementTypeExchangeTransport = 3;

        /// <summary>
        /// Outcome of the current scan, reset before each Scan and written by the callback members.
        /// _action keeps only the last action taken, while _detectionType ORs its flags together.
        /// </summary>
        private Action _action;
        private AnalysisError _analysisError;
        private DetecionType _detectionType;

        /// <summary>
        /// Set by each handler before Scan and read by GetAntispamBypass; it keeps its last value
        /// between events.
        /// </summary>
        private EventType _eventType;
        /// <summary>
        /// Set by a handler before Scan and nulled after it. The callback members dereference these
        /// fields, so they may only be called while a handler is inside Scan.
        /// </summary>
        private MailItem _message;
        private string _redirectAddr;
        private QueuedMessageEventSource _source;

        public PsinExRoutingAgent()
        {
            OnSubmittedMessage += OnSubmittedMessageHandler;
            OnRoutedMessage += OnRoutedMessageHandler;
        }

        #region IPSExTransportAgentCallback members

        public void GetSenderAddress(out string senderAddress)
        {
            senderAddress = _message.FromAddress.ToString();
        }

        public void GetOriginalAuthenticator(out string originalAuthenticator)
        {
            originalAuthenticator = _message.OriginalAuthenticator;
        }

        /// <summary>
        /// Joins the recipient addresses with ';' and counts them. For example, recipients a@x and
        /// b@y give "a@x;b@y" and 2, and no recipients give "" and 0.
        /// </summary>
        public void
            GetRecipientAddresses(out int recipientCount, [MarshalAs(UnmanagedType.BStr)] out string recipientAddresses)
        {
            string recipientsAux = "";
            int count = 0;
            foreach (EnvelopeRecipient recipient in _message.Recipients)
            {
                if (recipientsAux.Length > 0)
                {
                    recipientsAux += ";";
                }
                recipientsAux += recipient.Address;
                count++;
            }
            recipientAddresses = recipientsAux;
            recipientCount = count;
        }

        public void GetContentStream(out IStream stream)
        {
            stream = new ComStream(_message.GetMimeReadStream());
        }

        /// <summary>
        /// Deletes through the event source, so _source must be set. The handler then leaves off
        /// the analyzed property and backs the message up as deleted.
        /// </summary>
        public void DeleteMessage()
        {
            _source.Delete();
            _action = Action.MessageDeleted;
        }

        /// <summary>
        /// A nonzero flag means a timeout and zero means an unknown error. Either one makes the
        /// handler skip the log entry and back the message up under timeout or error.
        /// </summary>
        public void SetAnalysisError(sbyte isTimeoutError)
        {
            _analysisError = isTimeoutError != 0 ? AnalysisError.Timeout : AnalysisError.Unknown;
        }

        /// <summary>
        /// Flags only accumulate within one scan: a spam call and a content-filter call leave both
        /// set until the handler resets them.
        /// </summary>
        public void SetDetection(sbyte isSpam, sbyte isContentFilter)
        {
            if (isSpam != 0)
            {
                _detectionType |= DetecionType.Spam;
            }
            if (isContentFilter != 0)
            {
                _detectionType |= DetecionType.ContentFilter;
            }
        }

        /// <summary>
        /// Only a spam hit without a content-filter hit reads AddrToMoveSpam; every other case
        /// reads AddrToMoveCF. A non-empty registry value wins over the engine's list. The chosen
        /// string is split on ';' and replaces every envelope recipient, so "a@x;b@y" yields two
        /// recipients. An exception is swallowed and leaves _action as it was.
        /// </summary>
        public void RedirectMessage([MarshalAs(UnmanagedType.BStr)] string recipientAddresses)
        {
            try
            {
                bool isSpam = (_detectionType & DetecionType.Spam) != 0 &&
                              (_detectionType & DetecionType.ContentFilter) == 0;
                string valueName = isSpam ? ValueAddressToMoveSpam : ValueAddressToMoveContentFilter;

                _redirectAddr = (string) Registry.GetValue(KeyNanoavExchange64, valueName, null);
                var addr = !String.IsNullOrEmpty(_redirectAddr)
                               ? new RoutingAddress(_redirectAddr)
                               : new RoutingAddress(recipientAddresses);

                _message.Recipients.Clear();
                foreach (var address in addr.ToString().Split(';'))
                {
                    _message.Recipients.Add(new RoutingAddress(address));
                }

                _action = Action.MessageForwarded;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies nLength bytes from the engine's unmanaged buffer, which stays the engine's to
        /// free, and writes them as the whole new MIME content. A failure is swallowed and leaves
        /// _action unchanged.
        /// </summary>
        public void ModifyMessage(IntPtr pMessageContent, int nLength)
        {
            try
            {
                var content = new byte[nLength];
                Marshal.Copy(pMessageContent, content, 0, nLength);
                Stream stream = _message.GetMimeWriteStream();
                stream.Write(content, 0, nLength);

                // Closing the write stream is what commits the new content to the mail item, so it
                // must happen before the message is read again.
                stream.Flush();
                stream.Close();

                _action = Action.MessageModified;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the first X-MS-Exchange-Organization-SCL header: a value of "5" gives 5, and no
        /// header gives 0.
        /// </summary>
        public void GetSCL(out int scl)
        {
            Header sclHeader = _message.Message.MimeDocument.RootPart.Headers.FindFirst("X-MS-Exchange-Organization-SCL");
            if (sclHeader == null)
            {
                scl = 0;
            }
            else
            {
                scl = Convert.ToInt32(sclHeader.Value);
            }
        }

        /// <summary>
        /// Gives 1 during the routed event and 0 during the submitted one. This relies on the
        /// handler setting _eventType before calling Scan.
        /// </summary>
        public void GetAntispamBypass(out int antispamBypass)
        {
            if (_eventType == EventType.Routed)
            {
                antispamBypass = 1;
            }
            else
            {
                antispamBypass = 0;
            }
        }

        /// <summary>
        /// Only ever raises the SCL: an existing 5 with scl 9 becomes 9, and an existing 7 with scl
        /// 3 stays 7. A missing header is appended with scl. _action becomes MessageSclTagged even
        /// when the value is kept, unless an exception (for example, from a non-numeric header
        /// value) is swallowed first.
        /// </summary>
        public void SetSCL(int scl)
        {
            try
            {
                Header sclHeader = _message.Message.MimeDocument.RootPart.Headers.FindFirst("X-MS-Exchange-Organization-SCL");
                if (sclHeader != null)
                {
                    if (scl > Convert.ToInt32(sclHeader.Value))
                    {
                        sclHeader.Value = scl.ToString();
                    }
                }
                else
                {
                    sclHeader = Header.Create("X-MS-Exchange-Organization-SCL");
                    sclHeader.Value = scl.ToString();
                    _message.Message.MimeDocument.RootPart.Headers.AppendChild(sclHeader);
                }

                _action = Action.MessageSclTagged;
            }
            catch (Exception)
            {
            }
        }

        public void GetAnalysisType(out int analysisType)
        {
            analysisType = NnsAnalyzableElementTypeExchangeTransport;
        }

        #endregion

        /// <summary>
        /// The handler backs the message up under submitted\before and scans it unless it has a
        /// TNEF part. It marks the message analyzed unless it was deleted, then logs and backs up
        /// by result. Every exception is swallowed, so the event always returns normally.
        /// </summary>
        private void OnSubmittedMessageHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs args)
        {
            try
            {
                const string clsidEAnEngine = "07D6F8E1-397B-4045-934D-8998A4B8CF01";
                const string iidIpSexAnTransportScanInvoke = "C2BBDCEF-5457-49da-A10D-A55D330609C2";

                var clsidEan = new Guid(clsidEAnEngine);
                var iidIpSexAn = new Guid(iidIpSexAnTransportScanInvoke);

                var unknown = NativeWin32Methods.CoCreateInstance(clsidEan, null, 1, iidIpSexAn);

                var psExAnTransportScanInvoke = unknown as IPSExAnTransportScanInvoke;

                // If the engine cannot be created or lacks the scan interface, the message passes
                // with no backup, log or scan.
                if (psExAnTransportScanInvoke != null)
                {
                    _eventType = EventType.Submited;
                    _source = source;
                    _message = args.MailItem;

                    var backupMessages = new BackupMessages();
                    backupMessages.Backup(_message, true, "submitted");

                    // A message with a TNEF part is not scanned; it is only backed up under
                    // submitted\error.
                    if (_message.Message.TnefPart == null)
                    {
                        _action = Action.None;
                        _analysisError = AnalysisError.None;
                        _detectionType = DetecionType.None;

                        var log = new LogDetection();
                        log.SetMessage(_message);
                        // Scan calls back into this agent; the result fields are read as soon as
                        // it returns.
                        psExAnTransportScanInvoke.Scan(this);

                        // The ContainsKey check keeps Add from throwing when the property is
                        // already present.
                        if (_action != Action.MessageDeleted &&
                            !_message.Properties.ContainsKey(AnalyzedProperty))
                        {
                            _message.Properties.Add(AnalyzedProperty, true);
                        }

                        // Only an error-free scan is logged. For example, a deleted message is
                        // logged and saved under submitted\deleted, while a timeout is saved under
                        // submitted\timeout with no log entry.
                        switch (_analysisError)
                        {
                            case AnalysisError.None:
                                log.Log(_action, _detectionType);
                                if (_action == Action.MessageDeleted)
                                {
                                    backupMessages.BackupDeleted(_message, "submitted");
                                }
                                else
                                {
                                    backupMessages.Backup(_message, false, "submitted");
                                }
                                break;

                            case AnalysisError.Unknown:
                                backupMessages.BackupError(_message, "submitted");
                                break;

                            case AnalysisError.Timeout:
                                backupMessages.BackupTimeout(_message, "submitted");
                                break;
                        }
                    }
                    else
                    {
                        backupMessages.BackupError(_message, "submitted");
                    }

                    _source = null;
                    _message = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same flow as the submitted handler with stage "routed", with two differences: a message
        /// already marked analyzed is not scanned again, and no mark is set after the scan.
        /// </summary>
        private void OnRoutedMessageHandler(RoutedMessageEventSource source, QueuedMessageEventArgs args)
        {
            try
            {
                const string clsidEAnEngine = "07D6F8E1-397B-4045-934D-8998A4B8CF01";
                const string iidIpSexAnTransportScanInvoke = "C2BBDCEF-5457-49da-A10D-A55D330609C2";

                var clsidEan = new Guid(clsidEAnEngine);
                var iidIpSexAn = new Guid(iidIpSexAnTransportScanInvoke);

                var unknown = NativeWin32Methods.CoCreateInstance(clsidEan, null, 1, iidIpSexAn);

                var psExAnTransportScanInvoke = unknown as IPSExAnTransportScanInvoke;

                if (psExAnTransportScanInvoke != null)
                {
                    _eventType = EventType.Routed;
                    _source = source;
                    _message = args.MailItem;

                    var backupMessages = new BackupMessages();
                    backupMessages.Backup(_message, true, "routed");

                    if (_message.Message.TnefPart == null)
                    {
                        // The mark from submission suppresses this routed scan and is then
                        // removed, so the message is only backed up under routed\before.
                        if (_message.Properties.ContainsKey(AnalyzedProperty))
                        {
                            _message.Properties.Remove(AnalyzedProperty);
                        }
                        else
                        {
                            _action = Action.None;
                            _analysisError = AnalysisError.None;
                            _detectionType = DetecionType.None;

                            var log = new LogDetection();
                            log.SetMessage(_message);
                            psExAnTransportScanInvoke.Scan(this);

                            switch (_analysisError)
                            {
                                case AnalysisError.None:
                                    log.Log(_action, _detectionType);
                                    if (_action == Action.MessageDeleted)
                                    {
                                        backupMessages.BackupDeleted(_message, "routed");
                                    }
                                    else
                                    {
                                        backupMessages.Backup(_message, false, "routed");
                                    }
                                    break;

                                case AnalysisError.Timeout:
                                    backupMessages.BackupTimeout(_message, "routed");
                                    break;

                                case AnalysisError.Unknown:
                                    backupMessages.BackupError(_message, "routed");
                                    break;
                            }
                        }
                    }
                    else
                    {
                        backupMessages.BackupError(_message, "routed");
                    }

                    _source = null;
                    _message = null;
                }
            }
            catch (Exception)
            {
            }
        }

        private enum EventType
        {
            Submited,
            Routed
        } ;
    }

    public class PsinExRoutingAgentFactory : RoutingAgentFactory
    {
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new PsinExRoutingAgent();
        }
    }
}
