/*
 * Records detections on Exchange mail items in two places: a tab-separated log file and a Windows
 * event log entry. The constructor works out the log directory once. It reads it from a registry
 * value, or else builds it under the common application data folder; a null result turns off the
 * file log but not the events. Callers fill in the message details with SetMessage and then call
 * Log, which turns the detection flags into text and writes both records from the same stored
 * data. Before each file write, the file is moved to a single backup once it reaches the size
 * limit, and failures in file, registry and event log calls are caught and ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Win32;

namespace ObvoVik.Exchange.TransportAgent
{
    internal class LogDetection
    {

        private const string Hklm = @"HKEY_LOCAL_MACHINE\";
        private const string KeyNanoavExchange64 = Hklm + @"SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Exchange";
        private const string KeyPandasoftwareSetup = Hklm + @"SOFTWARE\Wow6432Node\Panda Software\Setup";

        private const string ValueCompanyName = "InitialCompanyName";
        private const string ValueProductName = "InitialProductName";
        private const string ValuePathLogDetections = "PathLogDetections";
        private const string ValueSizeLogDetections = "SizeLogDetections";

        private const string LogDetectionFilename = "ExchangeLogDetections.csv";
        private const string LogDetectionBackupFilename = "ExchangeLogDetections.old.csv";

        private const string EventSource = "Exchange protection";
        private const string EventLogName = "Panda Antivirus";

        private const long TamagnoMbDefecto = 10485760; // 10MB

        private const int EventIdDetection = 100;

        /// <summary>
        /// Path of the one backup generation; each rotation overwrites it.
        /// </summary>
        private readonly string _fullBackupPath;
        /// <summary>
        /// Null here means file logging is off for the life of this instance.
        /// </summary>
        private readonly string _fullPath;
        /// <summary>
        /// Holds the details of the last message given to SetMessage; Log reads it, so SetMessage
        /// must be called first.
        /// </summary>
        private readonly MessageData _messageData;

        public LogDetection()
        {
            string dirPath = GetLogDetectionsPath();

            if (dirPath != null)
            {
                // A failure to create the directory is ignored, so later writes fail silently
                // inside WriteLog's catch.
                if (!Directory.Exists(dirPath))
                {
                    try
                    {
                        Directory.CreateDirectory(dirPath);
                    }
                    catch (Exception)
                    {
                    }
                }

                // dirPath always ends with a backslash here, because both path sources append one,
                // so plain concatenation gives a valid file path.
                _fullPath = dirPath + LogDetectionFilename;
                _fullBackupPath = dirPath + LogDetectionBackupFilename;
            }
            else
            {
                _fullPath = null;
                _fullBackupPath = null;
            }

            _messageData = new MessageData();
        }

        public void SetMessage(MailItem message)
        {
            // A null message leaves the earlier message's details in place, so the next Log
            // reports those.
            if (message != null)
            {
                _messageData.Date = message.DateTimeReceived;
                _messageData.SetFrom(message.FromAddress);
                _messageData.SetTo(message.Recipients);
                _messageData.Subject = message.Message.Subject;
                _messageData.SetAttachments(message.Message.Attachments);
            }
        }

        public void Log(Action action, DetecionType detectionType)
        {
            string dt = DetectionTypeToString(detectionType);

            // Each case writes the same label to the file and the event; an action with no case
            // here writes nothing.
            switch (action)
            {
                case Action.MessageDeleted:
                    WriteLog("Deleted", dt);
                    WriteEvent("Deleted", dt);
                    break;

                case Action.MessageForwarded:
                    WriteLog("Forwarded", dt);
                    WriteEvent("Forwarded", dt);
                    break;

                case Action.MessageModified:
                    WriteLog("Modified", dt);
                    WriteEvent("Modified", dt);
                    break;

                case Action.MessageSclTagged:
                    WriteLog("SCL Tagged", dt);
                    WriteEvent("SCL Tagged", dt);
                    break;
            }
        }

        private string DetectionTypeToString(DetecionType detectionType)
        {
            var trim = new[] {',', ' '};

            string types = null;
            // Each set flag appends its label, and the result is trimmed; for example,
            // Spam|Malware gives "AntiSpam, AntiMalware, " and then "AntiSpam, AntiMalware".
            // Appending to a null string works in C# because null concatenates as empty.
            if ((detectionType & DetecionType.Spam) != 0)
            {
                types += "AntiSpam, ";
            }
            if ((detectionType & DetecionType.ContentFilter) != 0)
            {
                types += "Content Filter, ";
            }
            if ((detectionType & DetecionType.Malware) != 0)
            {
                types += "AntiMalware, ";
            }
            if (types != null)
            {
                types = types.TrimEnd(trim);
            }
            else
            {
                // No recognised flag set, including a value of zero.
                types = "Unknown";
            }

            return types;
        }

        private string GetLogDetectionsPath()
        {
            // The registry value takes priority; the built path below is used only when that value
            // is absent or unreadable.
            string dirPath = GetRegistryLogDetectionsPath();

            if (dirPath == null)
            {
                try
                {
                    string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    if (!commonAppData.EndsWith("\\"))
                    {
                        commonAppData += '\\';
                    }

                    // Each missing name gets a fixed default, and each part is made to end with a
                    // backslash so the pieces join as directories.
                    string companyName = (string) Registry.GetValue(KeyPandasoftwareSetup, ValueCompanyName, null);
                    if (companyName != null)
                    {
                        if (!companyName.EndsWith("\\"))
                        {
                            companyName += '\\';
                        }
                    }
                    else
                    {
                        companyName = "ObvoVik" + '\\';
                    }

                    string productName = (string) Registry.GetValue(KeyPandasoftwareSetup, ValueProductName, null);
                    if (productName != null)
                    {
                        if (!productName.EndsWith("\\"))
                        {
                            productName += '\\';
                        }
                    }
                    else
                    {
                        productName = "Panda Endpoint Protection" + '\\';
                    }

                    dirPath = commonAppData + companyName + productName + "Exchange" + '\\';
                }
                catch (Exception)
                {
                    // Any failure here disables file logging, since the constructor then stores
                    // null paths.
                    dirPath = null;
                }
            }

            return dirPath;
        }

        private string GetRegistryLogDetectionsPath()
        {
            string path;
            try
            {
                // GetValue gives null when the key or the value is missing; a value that is not a
                // string throws on the cast and ends up as null below.
                path = (string) Registry.GetValue(KeyNanoavExchange64, ValuePathLogDetections, null);
                if (path != null)
                {
                    if (!path.EndsWith("\\"))
                    {
                        path += '\\';
                    }
                }
            }
            catch (Exception)
            {
                path = null;
            }

            return path;
        }

        private long GetMaxLogDetections()
        {
            try
            {
                // The registry value is taken as megabytes, for example 5 gives 5 × 1024 × 1024 =
                // 5242880 bytes; the long cast makes the multiplication run in 64 bits. When the
                // value is absent, the boxed long default or a null does not unbox to int, so the
                // catch supplies the result.
                return (long) (int) Registry.GetValue(KeyNanoavExchange64, ValueSizeLogDetections, TamagnoMbDefecto)*1024*1024;
            }
            catch (Exception)
            {
                // Already in bytes, so it is returned without scaling.
                return TamagnoMbDefecto;
            }
        }

        private void WriteLog(string action, string protection)
        {
            if (_fullPath != null)
            {
                try
                {
                    // Rotation runs first, so a file that was just moved is recreated below with a
                    // new header.
                    StoreBackupIfNeeded();

                    bool writeHeader = !File.Exists(_fullPath);
                    using (var file = new StreamWriter(_fullPath, true))
                    {
                        if (writeHeader)
                        {
                            file.WriteLine("Date\tFrom\tTo\tSubject\tAttachments\tProtection\tAction");
                        }
                        // The first field is the string form of MessageData, which fills the first
                        // five header columns.
                        file.WriteLine("{0}\t{1}\t{2}", _messageData, protection, action);
                        file.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void WriteEvent(string action, string protection)
        {
            string msg = "Date: " + _messageData.Date + "\n";
            msg += "From: " + _messageData.From + "\n";
            msg += "To: " + _messageData.To + "\n";
            msg += "Subject: " + _messageData.Subject + "\n";
            msg += "Attachments: " + _messageData.Attachments + "\n";
            msg += "Protection: " + protection + "\n";
            msg += "Action: " + action;

            try
            {
                // Creating a source registers it under the named log; if that call fails, the
                // catch drops this event.
                if (!EventLog.SourceExists(EventSource))
                {
                    EventLog.CreateEventSource(EventSource, EventLogName);
                }

                EventLog eventLog = new EventLog{Source = EventSource};
                eventLog.WriteEntry(msg, EventLogEntryType.Information, EventIdDetection);
            }
            catch (Exception)
            {
            }
        }

        private void StoreBackupIfNeeded()
        {
            try
            {
                var file = new FileInfo(_fullPath);
                // FileInfo.Length throws when the file does not exist yet; the catch turns that
                // into "no rotation".
                if (file.Length >= GetMaxLogDetections())
                {
                    if (File.Exists(_fullBackupPath))
                    {
                        // File.Move fails if the target exists, so the old backup is deleted
                        // first.
                        File.Delete(_fullBackupPath);
                    }
                    File.Move(_fullPath, _fullBackupPath);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
