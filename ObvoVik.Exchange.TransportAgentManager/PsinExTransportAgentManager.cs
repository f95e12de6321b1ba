using System;
using System.Collections.Specialized;
using System.Threading;
using Microsoft.Win32;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;

namespace ObvoVik.Exchange.TransportAgentManager
{
    /// <summary>
    /// This tool performs "ObvoVik for Exchange Servers Transport Agent" Install/Uninstall 
    /// and Status retrieval from a batch or network session environment.
    /// 
    /// <para>The valid commands to be entered are the following:</para>
    /// <for>Install           = Installs the product and enables "ObvoVik for Exchange Servers Transport Agent".</for>
    /// <for>InstallRouting    = Installs "ObvoVik for Exchange Servers Transport Agent".</for>
    /// <for>InstallSMTP       = Installs "ObvoVik for Exchange Servers Transport Agent" (Only for "Exchange 2013 and above").</for>
    /// <for>UninstallRouting  = Uninstalls "ObvoVik for Exchange Servers Transport Agent".</for>
    /// <for>UninstallSMTP     = Uninstalls "ObvoVik for Exchange Servers Transport Agent" (Only for "Exchange 2013 and above").</for>
    /// <for>Uninstall         = Disables "ObvoVik for Exchange Servers Transport Agent" and uninstalls the product.</for>
    /// <for>Status            = Shows the status of "ObvoVik for Exchange Servers Transport Agent".</for>
    /// <for>StatusRouting     = Shows the status of "ObvoVik for Exchange Servers Transport Agent".</for>
    /// <for>StatusSMTP        = Shows the status of "ObvoVik for Exchange Servers Transport Agent" (Only for "Exchange 2013 and above").</for>
    /// 
    /// <returns>
    /// Console Return code:
    /// <for> -2 (Uninstalled) The operation succeeded.</for>
    /// <for> -1 (Installed)   The operation succeeded.</for>
    /// <for>  0 (Success)     The operation succeeded.</for>
    /// <for>  1 (Fail)        The operation failed.</for>
    /// </returns>
    /// </summary>
    public static class PsinExTransportAgentManager
    {
        // ***********************************************
        // Return Manager Operation
        private const int ExitSuccess = 0;
        private const int ExitFailure = 1;
        private const int ExitInstalled = -1;
        private const int ExitUninstalled = -2;
        // ***********************************************
        // UnInstallation Commands
        private const string InstallCommand = "Install";
        private const string InstallRoutingCommand = "InstallRouting";
        private const string InstallSmtpCommand = "InstallSMTP";
        private const string UninstallCommand = "Uninstall";
        private const string UninstallRoutingCommand = "UninstallRouting";
        private const string UninstallSmtpCommand = "UninstallSMTP";
        // Status Commands
        private const string StatusCommand = "Status";
        private const string StatusRoutingCommand = "StatusRouting";
        private const string StatusSmtpCommand = "StatusSMTP";
        // Agent Data
        private const string TransportRoutingAgent = "ObvoVik for Exchange Servers Routing Agent";
        private const string AgentRoutingFactory = "ObvoVik.Exchange.TransportAgent.PsinExRoutingAgentFactory";
        private const string TransportSmtpAgent = "ObvoVik for Exchange Servers SMTP Agent";
        private const string AgentSmtpFactory = "ObvoVik.Exchange.TransportAgent.PsinExSmtpReceiveAgentFactory";

        //Registry entries
        private const string Hklm = @"HKEY_LOCAL_MACHINE\";
        private const string Hkcr = @"HKEY_CLASSES_ROOT\";
        // Store Version
        static private ExchangeVersion _exchangeVersion;
        // Is installed Exchange
        static private bool _exchangeInstalado;

        //Registry folder
        private const string KeyGuidTransporte64 = (Hkcr + @"CLSID\{07D6F8E1-397B-4045-934D-8998A4B8CF01}");
        private const string KeyTransporte64 = (Hkcr + @"CLSID\{07D6F8E1-397B-4045-934D-8998A4B8CF01}\InprocServer32");

        // Registration agent 64
        private const string RegistroDllProcess = "regsvr32.exe";
        private const string Transporte64Powershell = "PSINExTransportAgent.dll";
        private const string Transporte64Registrar = "PSINExAnTransport64.dll";

        //Registry folder
        private const string KeyNanoavSetup64 = (Hklm + @"SOFTWARE\Wow6432Node\ObvoVik\Nano Av\Setup");
        //Registry values
        private const string ValuePath = "Path";

        // Powershell snap_in
        private const string Powershell2007 = "Microsoft.Exchange.Management.PowerShell.Admin";
        private const string Powershell2010 = "Microsoft.Exchange.Management.PowerShell.E2010";

        // Exchange transport service name
        private const string ExchangeTranporte64Service = "MSExchangeTransport";

        //Registry folder
        private const string KeyExchangeMsexchangetransport = (Hklm + @"SYSTEM\CurrentControlSet\Services\MSExchangeTransport");
        //Registry values
        private const string ValueImagePath = "ImagePath";

        /// <summary>
        /// Program main
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static int Main(string[] args)
        {
            // Check parameters
            if (0 == args.GetLength(0))
            {
                TraceLog.WriteInConsole(">> Error: Parameter required");
                return ExitFailure;
            }
            if (1 < args.GetLength(0))
            {
                TraceLog.WriteInConsole(">> Error: Extra parameter detected");
                return ExitFailure;
            }

            // Initialize results
            int result = ExitFailure;

            // Initialize environment
            try
            {
                _exchangeInstalado = EstaExchangeInstalado();

                if (_exchangeInstalado == true)
                {
                    string versionNumber;
                
                    _exchangeVersion = ExchangeDetection.GetExchangeServerVersion(out versionNumber);

                    if (!String.IsNullOrEmpty(versionNumber))
                    {
                        TraceLog.WriteInConsole("> MS Exchange version detected = " + _exchangeVersion.ToString() + " (" + versionNumber + ")");
                    }
                    else
                    {
                        TraceLog.WriteInConsole("> MS Exchange version detected = " + _exchangeVersion.ToString());
                    }
                }
                else
                {
                    TraceLog.WriteInConsole(">> Error: MS Exchange is not installed");
                    return ExitFailure;
                }

                if (ExchangeVersion.Unknown == _exchangeVersion)
                {
                    TraceLog.WriteInConsole(">> Error: Cannot determine MS Exchange version");
                    return ExitFailure;
                }
                if (ExchangeVersion.v2003 == _exchangeVersion)
                {
                    TraceLog.WriteInConsole(">> Error: Incompatible version of MS Exchange with this manager");
                    return ExitFailure;
                }

                // Decode parameter
                switch (args[0])
                {

                    // Install commands
                    case InstallRoutingCommand:
                        result = InstallRouting() ? ExitSuccess : ExitFailure;
                        break;
                    case InstallSmtpCommand:
                        result = InstallSmtp() ? ExitSuccess : ExitFailure;
                        break;
                    case InstallCommand:
                        result = Install() ? ExitSuccess : ExitFailure;
                        break;

                    // Uninstall commands
                    case UninstallRoutingCommand:
                        result = UninstallRouting() ? ExitSuccess : ExitFailure;
                        break;
                    case UninstallSmtpCommand:

                        result = UninstallSmtp() ? ExitSuccess : ExitFailure;
                        break;
                    case UninstallCommand:
                        result = Uninstall() ? ExitSuccess : ExitFailure;
                        break;

                    // Show status commands
                    case StatusRoutingCommand:
                        bool instaladoRoutingIS, transporteRegistradoIS;
                        if (StatusRouting(out transporteRegistradoIS, out instaladoRoutingIS))
                        {
                            if (transporteRegistradoIS && instaladoRoutingIS)
                            {
                                result = ExitInstalled;
                            }
                            else
                            {
                                result = ExitUninstalled;
                            }
                        }
                        break;
                    case StatusSmtpCommand:
                        bool instaladoSmtpIS, transporteRegistradoIS2;
                        if (StatusSmtp(out instaladoSmtpIS, out transporteRegistradoIS2))
                        {
                            if (transporteRegistradoIS2 && instaladoSmtpIS)
                            {
                                result = ExitInstalled;
                            }
                            else
                            {
                                result = ExitUninstalled;
                            }
                        }
                        break;
                    case StatusCommand:
                        bool transporteRegistrado, instaladoRouting, instaladoSmtp;
                        Status(out transporteRegistrado, out instaladoRouting, out instaladoSmtp);
                        if (transporteRegistrado && instaladoRouting && instaladoSmtp)
                        {
                            result = ExitInstalled;
                        }
                        else
                        {
                            result = ExitUninstalled;
                        }
                        break;

                    // Unrecognized commands
                    default:
                        TraceLog.WriteInConsole("Parameter error (Note: This program is case sensitive) = " + args[0]);
                        break;
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(">> Exception in function Main = " + ex.Message);
            }

            // Console output
            string resultado = "> Result " + args[0] + ": " + result.ToString() + " => ";
            switch (result)
            {
                case ExitSuccess:
                    resultado += "Sucess";
                    break;
                case ExitFailure:
                    resultado += "Failure";
                    break;
                case ExitInstalled:
                    resultado += "Installed";
                    break;
                case ExitUninstalled:
                    resultado += "Uninstalled";
                    break;
                default:
                    resultado += "Unknown";
                    break;
            }
            TraceLog.WriteInConsole(resultado);

            return result;
        }

        /// <summary>
        /// Unistall routing transport agent
        /// </summary>
        /// <returns>True: Operation succeeded. False: Operation failed.</returns>
        private static bool UninstallRouting()
        {
            // Check status
            bool instaladoSmtp = false;
            if (ExchangeVersion.v2013 <= _exchangeVersion)
            {
                instaladoSmtp = EstaProteccionInstalada(false);
            }
            bool removerTransporte = true;
            if (EstaRegistradoTransporte() && !instaladoSmtp)
            {
                removerTransporte = RegistrarDll(GetPathTransporteRegistro(), false);
            }

            // Build command
            StringCollection comandos = new StringCollection();
            if (EstaProteccionInstalada(true))
            {
                string desinstalar; GetCommandDesinstalar(out desinstalar, true);
                comandos.Add(desinstalar);

                // Execute commands
                bool disableResult = EjecutarComandosExchange(comandos);
                removerTransporte &= disableResult;

                // Restart Exchange service
                if (disableResult)
                {
                    ReiniciarServicio(ExchangeTranporte64Service);
                }
            }

            return removerTransporte;
        }

        /// <summary>
        /// Unistall SMTP transport agent
        /// </summary>
        /// <returns>True: Operation succeeded. False: Operation failed.</returns>
        private static bool UninstallSmtp()
        {
            // Check version
            bool instaladoSmtp;
            if (ExchangeVersion.v2013 <= _exchangeVersion)
            {
                instaladoSmtp = EstaProteccionInstalada(false);
            }
            else
            {
                TraceLog.WriteInConsole(">> Error: Incompatible command with this MS Exchange version");
                return false;
            }

            // Check status
            bool transporteRegistrado = EstaRegistradoTransporte();
            bool instaladoRouting = EstaProteccionInstalada(true);
            bool removerTransporte = true;
            if (transporteRegistrado && !instaladoRouting)
            {
                removerTransporte = RegistrarDll(GetPathTransporteRegistro(), false);
            }

            // Build command
            StringCollection comandos = new StringCollection();
            if (instaladoSmtp)
            {
                string desinstalar; GetCommandDesinstalar(out desinstalar, false);
                comandos.Add(desinstalar);

                // Execute commands
                bool disableResult = EjecutarComandosExchange(comandos);
                removerTransporte &= disableResult;

                // Restart Exchange service
                if (disableResult)
                {
                    ReiniciarServicio(ExchangeTranporte64Service);
                }
            }

            return removerTransporte;

        }

        /// <summary>
        /// Unistall SMTP and Routing transport agents
        /// </summary>
        /// <returns>True: Operation succeeded. False: Operation failed.</returns>
        private static bool Uninstall()
        {
            // Check status
            bool instaladoSmtp = false;
            if (ExchangeVersion.v2013 <= _exchangeVersion)
            {
                instaladoSmtp = EstaProteccionInstalada(false);
            }
            bool removerTransporte = true;
            if (EstaRegistradoTransporte())
            {
                removerTransporte = RegistrarDll(GetPathTransporteRegistro(), false);
            }

            // Build command
            string desinstalar;
            StringCollection comandos = new StringCollection();
            bool instaladoRouting = EstaProteccionInstalada(true);
            if (instaladoRouting)
            {
                GetCommandDesinstalar(out desinstalar, true);
                comandos.Add(desinstalar);
            }
            if (instaladoSmtp)
            {
                GetCommandDesinstalar(out desinstalar, false);
                comandos.Add(desinstalar);
            }
            // Execute commands
            if (instaladoRouting || instaladoSmtp)
            {
                bool disableResult = EjecutarComandosExchange(comandos);
                removerTransporte &= disableResult;

                // Restart Exchange service
                if (disableResult)
                {
                    ReiniciarServicio(ExchangeTranporte64Service);
                }
            }
            return removerTransporte;
        }

        /// <summary>
        /// Install routing transport agent
        /// </summary>
        /// <returns>True: Operation succeeded. False: Operation failed.</returns>
        private static bool InstallRouting()
        {
            // Check status
            bool transporteRegistrado = true;
            if (!EstaRegistradoTransporte())
            {
                transporteRegistrado = RegistrarDll(GetPathTransporteRegistro(), true);
            }

            // Build commands
            if (!EstaProteccionInstalada(true))
            {
                string comando;
                GetCommandInstalar(out comando, true);

                StringCollection comandos = new StringCollection { comando };

                GetCommandActivar(out comando, true);
                comandos.Add(comando);

                // Execute commands
                bool installResult = EjecutarComandosExchange(comandos);
                transporteRegistrado &= installResult;

                // Restart Exchange service
                if (installResult)
                {
                    ReiniciarServicio(ExchangeTranporte64Service);
                }
            }

            return transporteRegistrado;
        }

        /// <summary>
        /// Install SMTP transport agent
        /// </summary>
        /// <returns>True: Operation succeeded. False: Operation failed.</returns>
        private static bool InstallSmtp()
        {
            // Check version
            bool instaladoSmtp;
            if (ExchangeVersion.v2013 <= _exchangeVersion)
            {
                instaladoSmtp = EstaProteccionInstalada(false);
            }
            else
            {
                TraceLog.WriteInConsole(">> Error: Incompatible command with this MS Exchange version");
                return false;
            }

            // Check status
            bool transporteRegistrado = true;
            if (!EstaRegistradoTransporte())
            {
                transporteRegistrado = RegistrarDll(GetPathTransporteRegistro(), true);
            }

            // Build commands
            if (!instaladoSmtp)
            {
                string comando;
                GetCommandInstalar(out comando, false);

                StringCollection comandos = new StringCollection() { comando };

                GetCommandActivar(out comando, false);
                comandos.Add(comando);

                // Execute commands
                bool installResult = EjecutarComandosExchange(comandos);
                transporteRegistrado &= installResult;

                // Restart Exchange service
                if (installResult)
                {
                    ReiniciarServicio(ExchangeTranporte64Service);
                }
            }

            return transporteRegistrado;
        }

        /// <summary>
        /// Install SMTP and Routing transport agents
        /// </summary>
        /// <returns>True: Operation succeeded. False: Operation failed.</returns>
        private static bool Install()
        {
            // Check status
            bool transporteRegistrado = true;
            bool instaladoSmtp = true;
            if (ExchangeVersion.v2013 <= _exchangeVersion)
            {
                instaladoSmtp = EstaProteccionInstalada(false);
            }
            if (!EstaRegistradoTransporte())
            {
                transporteRegistrado = RegistrarDll(GetPathTransporteRegistro(), true);
            }

            // Build commands
            string comando;
            StringCollection comandos = new StringCollection();
            if (!instaladoSmtp)
            {
                GetCommandInstalar(out comando, false);
                comandos.Add(comando);
                GetCommandActivar(out comando, false);
                comandos.Add(comando);
            }
            bool instaladoRouting = EstaProteccionInstalada(true);
            if (!instaladoRouting)
            {
                GetCommandInstalar(out comando, true);
                comandos.Add(comando);
                GetCommandActivar(out comando, true);
                comandos.Add(comando);
            }

            // Execute commands
            if (!instaladoSmtp || !instaladoRouting)
            {
                bool installResult = EjecutarComandosExchange(comandos);
                transporteRegistrado &= installResult;

                // Restart Exchange service
                if (installResult)
                {
                    ReiniciarServicio(ExchangeTranporte64Service);
                }
            }
            return transporteRegistrado;
        }

        /// <summary>
        /// Show status of routing transport agent
        /// </summary>
        /// <param name="transporteRegistrado"></param>
        /// <param name="instaladoRouting"></param>
        /// <returns></returns>
        private static bool StatusRouting(out bool transporteRegistrado, out bool instaladoRouting)
        {
            //Get status
            transporteRegistrado = EstaRegistradoTransporte();
            instaladoRouting = EstaProteccionInstalada(true);

            return true;
        }

        /// <summary>
        /// Show status of SMTP transport agent
        /// </summary>
        /// <param name="instaladoSmtp"></param>
        /// <param name="transporteRegistrado"></param>
        /// <returns></returns>
        private static bool StatusSmtp(out bool instaladoSmtp, out bool transporteRegistrado)
        {
            //Init parameters
            instaladoSmtp = false;
            transporteRegistrado = false;

            //Get status
            if (ExchangeVersion.v2013 <= _exchangeVersion)
            {
                instaladoSmtp = EstaProteccionInstalada(false);
            }
            else
            {
                TraceLog.WriteInConsole(">> Error: Incompatible command with this MS Exchange version");
                return false;
            }
            transporteRegistrado = EstaRegistradoTransporte();

            return true;
        }

        /// <summary>
        /// Show status  of product
        /// </summary>
        /// <param name="instaladoSmtp"></param>
        /// <param name="instaladoRouting"></param>
        /// <param name="transporteRegistrado"></param>
        private static void Status(out bool transporteRegistrado, out bool instaladoRouting, out bool instaladoSmtp)
        {
            // Get status
            transporteRegistrado = EstaRegistradoTransporte();
            instaladoRouting = EstaProteccionInstalada(true);
            instaladoSmtp = true;
            if (ExchangeVersion.v2013 <= _exchangeVersion)
            {
                instaladoSmtp = EstaProteccionInstalada(false);
            }
        }

        /// <summary>
        /// Runs regsvr32 to register in the system the PsinExAnTransport64.dll
        /// </summary>
        /// <param name="path">Dll path</param>
        /// <param name="registrar">Register or Unregister flag</param>
        /// <returns>True: Operation succeeded. False: Operation failed.</returns>
        private static bool RegistrarDll(string path, bool registrar)
        {
            // Wow64 process
            string comando = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
            if (!comando.EndsWith("\\"))
            {
                comando += "\\";
            }
            comando += RegistroDllProcess;

            // Parameters command
            string parameters = "/s";
            if (!registrar)
            {
                parameters += " /u";
            }
            parameters += " \"" + path + "\"";

            return EjecutarComando(comando, parameters);
        }

        /// <summary>
        /// Gets the transport agent .dll installation path
        /// </summary>
        /// <returns>Operation succeeded. False: Operation failed..</returns>
        private static string GetPathTransporteRegistro()
        {
            return GetInstallPath() + Transporte64Registrar;
        }

        /// <summary>
        /// Gets the powershell .dll installation path
        /// </summary>
        /// <returns>Operation succeeded. False: Operation failed..</returns>
        private static string GetPathTransportePowerShell()
        {
            return GetInstallPath() + Transporte64Powershell;
        }

        /// <summary>
        /// Run the standard process of the system (regsvr32.exe)
        /// </summary>
        /// <param name="process"></param>
        /// <param name="parameters"></param>
        /// <returns>True: Operation succeeded. False: Operation failed.</returns>
        private static bool EjecutarComando(string process, string parameters)
        {
            try
            {
                // Write output
                TraceLog.WriteInConsole("> Process = " + process);
                TraceLog.WriteInConsole("> Parameters = " + parameters);

                // Command configuration
                ProcessStartInfo p = new ProcessStartInfo(process, parameters)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Executes command
                using (Process proceso = new Process() { StartInfo = p })
                {
                    bool command = proceso.Start();

                    // Read command output
                    string salidaComando = proceso.StandardOutput.ReadToEnd();
                    proceso.WaitForExit();

                    // Write output
                    if (!string.IsNullOrEmpty(salidaComando))
                    {
                        TraceLog.WriteInConsole("> Output: " + salidaComando);
                    }

                    return command && 0 == proceso.ExitCode;
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(">> Exception in function EjecutarComando = " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Restarts Exchange service
        /// </summary>
        /// <param name="servicio">Service name</param>
        private static void ReiniciarServicio(string servicio)
        {
            ServiceController Exchange = new ServiceController(servicio);
            try
            {
                bool reiniciar = true;
                switch (Exchange.Status)
                {
                    // Wait for state
                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.ContinuePending:
                        TraceLog.WriteInConsole("> Waiting for " + servicio + ", service is running");
                        Exchange.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 5, 0));
                        break;
                    case ServiceControllerStatus.PausePending:
                        TraceLog.WriteInConsole("> Waiting for " + servicio + ", service is paused");
                        Exchange.WaitForStatus(ServiceControllerStatus.Paused, new TimeSpan(0, 5, 0));
                        break;
                    case ServiceControllerStatus.StopPending:
                        TraceLog.WriteInConsole("> Waiting for " + servicio + ", service is stopped");
                        Exchange.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 5, 0));
                        reiniciar = false;
                        break;
                    // Stop
                    case ServiceControllerStatus.Stopped:
                        reiniciar = false;
                        break;
                }

                if (reiniciar)
                {
                    // Send stop signal
                    TraceLog.WriteInConsole("> Sending stop to " + servicio);
                    Exchange.Stop();

                    // Wait for stop
                    TraceLog.WriteInConsole("> Waiting for " + servicio + ", service is stopped");
                    Exchange.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 5, 0));
                }

                // Send start signal
                TraceLog.WriteInConsole("> Sending start to " + servicio);
                Exchange.Start();

                // Wait for start
                TraceLog.WriteInConsole("> Waiting for " + servicio + ", service is running");
                Exchange.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 5, 0));

                // Wait 10 seconds for security reason (exchange starts)
                TraceLog.WriteInConsole("> Waiting 10 seconds for security reason");
                Thread.Sleep(10000);
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(">> Exception in function ReiniciarServicio = " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the command string for Exchange Install-TransportAgent, in order to install the agent.
        /// </summary>
        /// <param name="command">Resultant command</param>
        /// <param name="routing">True is Routing agent, false is SMTP agent</param>
        private static void GetCommandInstalar(out string command, bool routing)
        {
            command = "Install-TransportAgent -Name \"";
            if (routing)
            {
                command += TransportRoutingAgent;
            }
            else
            {
                command += TransportSmtpAgent;
            }
            command += "\" -AssemblyPath '" + GetPathTransportePowerShell().Replace("'", "''") + "' -TransportAgentFactory \"";
            if (routing)
            {
                command += AgentRoutingFactory;
            }
            else
            {
                command += AgentSmtpFactory;
            }
            command += "\" -confirm:$false";
        }

        /// <summary>
        /// Builds the command string for Exchange Uninstall-TransportAgent, in order to uninstall the agent.
        /// </summary>
        /// <param name="command">Resultant command</param>
        /// <param name="routing">True is Routing agent, false is SMTP agent</param>
        private static void GetCommandDesinstalar(out string command, bool routing)
        {
            command = "Uninstall-TransportAgent -Identity \"";
            if (routing)
            {
                command += TransportRoutingAgent;
            }
            else
            {
                command += TransportSmtpAgent;
            }
            command += "\" -confirm:$false";
        }

        /// <summary>
        /// Builds the command string for Exchange Enable-TransportAgent, in order to activate the agent.
        /// </summary>
        /// <param name="command">Resultant command</param>
        /// <param name="routing">True is Routing agent, false is SMTP agent</param>
        private static void GetCommandActivar(out string command, bool routing)
        {
            command = "Enable-TransportAgent -Identity \"";
            if (routing)
            {
                command += TransportRoutingAgent;
            }
            else
            {
                command += TransportSmtpAgent;
            }
            command += "\" -confirm:$false";
        }

        /// <summary>
        /// Builds the command string for Exchange Get-TransportAgent, in order get the state.
        /// </summary>
        /// <param name="command">Resultant command</param>
        /// <param name="routing">True is Routing agent, false is SMTP agent</param>
        private static void GetCommandEstadoAgente(out string command, bool routing)
        {
            command = "Get-TransportAgent -Identity \"";
            if (routing)
            {
                command += TransportRoutingAgent;
            }
            else
            {
                command += TransportSmtpAgent;
            }
            command += "\"";
        }

        /// <summary>
        /// Get the installation path in the registry
        /// </summary>
        /// <returns>Path</returns>
        private static string GetInstallPath()
        {
            string path;
            try
            {
                path = (string)Registry.GetValue(KeyNanoavSetup64, ValuePath, null);
                if (null != path)
                {
                    if (!path.EndsWith(@"\"))
                    {
                        path += @"\";
                    }
                }
                else
                {
                    TraceLog.WriteInConsole(">> Error: Unable to determine Panda installation path");
                    path = "";
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(">> Exception in function GetInstallPath = " + ex.Message);
                path = "";
            }
            return path;
        }

        /// <summary>
        ///  Checks if MS Exchange is installed reading the system services.
        /// </summary>
        /// <returns>True the transport full role is installed</returns>
        private static bool EstaExchangeInstalado()
        {
            bool instalado = false;

            try
            {
                string rutaServicioExchange = (string)Registry.GetValue(KeyExchangeMsexchangetransport, ValueImagePath, null);
                if (null != rutaServicioExchange)
                {
                    instalado = true;
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(">> Exception in function EstaExchangeInstalado = " + ex.Message);
            }

            TraceLog.WriteInConsole("> Installed transport role = " + instalado.ToString());
            return instalado;
        }

        /// <summary>
        /// Checks whether the agent is enabled, uses Get-TransportAgent to obtain that data.
        /// </summary>
        /// <param name="routing">True is Routing agent, false is SMTP agent</param>
        /// <returns>True the agent is installed and enabled.</returns>
        private static bool EstaProteccionInstalada(bool routing)
        {
            bool activado = false;
            string comando;

            // Builds the command
            GetCommandEstadoAgente(out comando, routing);
            StringCollection comandos = new StringCollection() { comando };

            // Executes command            
            ICollection<PSObject> resultados;
            bool salidaComando = EjecutarComandosExchange(comandos, out resultados);

            // Process output - recognized possible errors in manager format producing no result
            try
            {
                if (salidaComando && null != resultados)
                {
                    foreach (PSObject res in resultados)
                    {
                        foreach (PSPropertyInfo pro in res.Properties)
                        {
                            if (pro.Name == "Enabled")
                            {
                                activado = (bool)pro.Value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(">> Exception in function EstaProteccionInstalada = " + ex.Message);
            }

            // Output
            TraceLog.WriteInConsole("> Panda protection installed and enabled = " + activado.ToString());
            return activado;
        }

        /// <summary>
        /// Executes Exchange commands previously built.
        /// </summary>
        /// <param name="exchangeCommands"></param>
        /// <returns>True: Operation succeeded. False: Operation failed.</returns>
        private static bool EjecutarComandosExchange(StringCollection exchangeCommands)
        {
            ICollection<PSObject> resultados;
            bool salidaComando = EjecutarComandosExchange(exchangeCommands, out resultados);

            try
            {
                if (null != resultados)
                {
                    // Write output
                    foreach (PSObject res in resultados)
                    {
                        foreach (PSPropertyInfo pro in res.Properties)
                        {
                            TraceLog.WriteInConsole("Property: " + pro.Name + " = " + pro.Value + " " + pro.TypeNameOfValue + " " + pro.MemberType.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(">> Exception in funtion EjecutarComandosExchange = " + ex.Message);
            }

            return salidaComando;
        }

        /// <summary>
        /// Executes Exchange commands previously built.
        /// </summary>
        /// <param name="exchangeCommands"></param>
        /// <param name="results"></param>
        /// <returns>True: Operation succeeded. False: Operation failed.</returns>
        private static bool EjecutarComandosExchange(StringCollection exchangeCommands, out ICollection<PSObject> results)
        {
            results = null;
            bool result = true;
            try
            {
                RunspaceConfiguration runSpaceConfig = RunspaceConfiguration.Create();
                if (null != runSpaceConfig)
                {
                    // Add v2007 or v2010 powershell
                    PSSnapInException warning;
                    if (ExchangeVersion.v2007 == _exchangeVersion)
                    {
                        runSpaceConfig.AddPSSnapIn(Powershell2007, out warning);
                    }
                    else if (ExchangeVersion.v2010 <= _exchangeVersion)
                    {
                        runSpaceConfig.AddPSSnapIn(Powershell2010, out warning);
                    }

                    Runspace myRunSpace = RunspaceFactory.CreateRunspace(runSpaceConfig);
                    myRunSpace.Open();
                    foreach (string cmdlet in exchangeCommands)
                    {
                        Command myCommand = new Command(cmdlet, true);
                        TraceLog.WriteInConsole("Command = " + cmdlet);
                        try
                        {
                            using (Pipeline pipeLine = myRunSpace.CreatePipeline())
                            {
                                pipeLine.Commands.Add(myCommand);
                                results = pipeLine.Invoke(cmdlet);

                                // Checking for errors.
                                PipelineReader<Object> error = pipeLine.Error;
                                if (null != error && 0 < error.Count)
                                {
                                    TraceLog.WriteInConsole("Error count: " + error.Count.ToString());
                                    TraceLog.WriteInConsole(error.Read().ToString());
                                    result = false;
                                }

                                // Checking for output.
                                PipelineReader<PSObject> output = pipeLine.Output;
                                if (null != output && 0 < output.Count)
                                {
                                    TraceLog.WriteInConsole("Output count: " + output.Count.ToString());
                                    TraceLog.WriteInConsole(output.Read().ToString());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceLog.WriteInConsole(">> Exception in funtion EjecutarComandosExchange foreach = " + ex.Message);
                            result = false;
                        }
                    }
                    myRunSpace.Close();
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(">> Exception in function EjecutarComandosExchange = " + ex.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Checks that the transport agent is registered in the Windows registry.
        /// </summary>
        /// <returns>True: The Transport Agent is registered. False: The Transport Agent is not registered.</returns>
        private static bool EstaRegistradoTransporte()
        {
            bool instalado = false;

            try
            {
                string defaultValue = (string)Registry.GetValue(KeyTransporte64, null, null);
                if (null != defaultValue)
                {
                    instalado = true;
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteInConsole(">> Exception in function EstaRegistradoTransporte = " + ex.Message);
            }
            TraceLog.WriteInConsole("> Panda transport agent registered = " + instalado.ToString());
            return instalado;
        }
    }
}
