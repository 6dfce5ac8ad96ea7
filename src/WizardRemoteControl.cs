using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using TrackerPilot.WizardRemoteControl.Contracts;

namespace TrackerPilot.WizardRemoteControl
{
    /// <summary>
    /// Used to select a check execution.
    /// </summary>
    public enum ECheckWizardType
    {
        /// <summary>
        /// Each public member takes its numeric value from the internal enum, so
        /// MapToInternalCheckWizardType can cast directly. A new member must reuse an internal
        /// value, or the cast yields a number with no name.
        /// </summary>
        AT9xx_MeasurementCheck3D = EInternalCheckWizardType.AT9xx_MeasurementCheck3D,

        AT9xx_MeasurementCheck6D = EInternalCheckWizardType.AT9xx_MeasurementCheck6D,

        AT9xx_StylusCheck = EInternalCheckWizardType.AT9xx_StylusCheck,


        AT_TwoFaceCheck = EInternalCheckWizardType.AT4xx_TwoFaceCheck,

        AT_ScaleBarCheck = EInternalCheckWizardType.AT4xx_ScaleBarCheck,

        AT_AngleCheck = EInternalCheckWizardType.AT4xx_AngleCheck,

        AT_ADMCheck = EInternalCheckWizardType.AT4xx_ADMCheck,

        AT_TipCheck = EInternalCheckWizardType.AT4xx_TipCheck,

        AT_ProbeCheck = EInternalCheckWizardType.AT_ProbeCheck
    }

    /// <summary>
    /// Used to select a compensation execution.
    /// </summary>
    public enum ECompensationWizardType
    {
        /// <summary>
        /// As with the check wizards, each value must equal its internal counterpart, because
        /// MapToInternalCompensationWizardType casts without a lookup.
        /// </summary>
        AT9xx_StylusCompensation = EInternalCompensationWizardType.AT9xx_StylusCompensation,

        AT9xx_ShankCompensation = EInternalCompensationWizardType.AT9xx_ShankCompensation,

        AT9xx_CreateVirtualStylus = EInternalCompensationWizardType.AT9xx_CreateVirtualStylus,

        AT9xx_EditVirtualStylus = EInternalCompensationWizardType.AT9xx_EditVirtualStylus,


        AT_AdmCompensation = EInternalCompensationWizardType.AT4xx_AdmCompensation,

        AT_AngleCompensation = EInternalCompensationWizardType.AT4xx_AngleCompensation,

        AT_TipCompensation = EInternalCompensationWizardType.AT4xx_TipCompensation,


        AT_AxesGradientCompensation = EInternalCompensationWizardType.AT_AxesGradientCompensation,
    }

    /// <summary>
    /// These values are assigned straight from the process exit code in process_Exited, so they
    /// must stay equal to the codes the wizard process returns.
    /// </summary>
    public enum EWizardResult
    {
        Passed = 0,
        PathToTrackerPilotWrong = 1,
        ParameterPassingError = 2,
        WizardTypeNotSupported = 3,
        CouldNotConnect = 4,
        MeasurementsOutOfTolerance = 5,
        CancelledByUser = 6,
        ExceptionOccurred = 7,
        ImpedimentBlocking = 8

    }


    internal enum EInternalCheckWizardType
    {
        AT9xx_MeasurementCheck3D = 100,
        AT9xx_MeasurementCheck6D = 101,
        AT9xx_StylusCheck = 102,

        AT4xx_TwoFaceCheck = 200,
        AT4xx_ScaleBarCheck = 201,
        AT4xx_AngleCheck = 202,
        AT4xx_ADMCheck = 203,
        AT4xx_TipCheck = 204,

        AT_ProbeCheck = 205,
    }

    internal enum EInternalCompensationWizardType
    {
        AT9xx_StylusCompensation = 100,
        AT9xx_ShankCompensation = 101,
        AT9xx_CreateVirtualStylus = 102,
        AT9xx_EditVirtualStylus = 103,

        AT4xx_AdmCompensation = 200,
        AT4xx_AngleCompensation = 201,
        AT4xx_TipCompensation = 202,

        AT_AxesGradientCompensation = 300,
    }

    public static class WizardRemoteControl
    {
        #region Static Fields

        private static readonly String WrcAppdata = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
          "WRC"
        );

        private const String _RemoteHostName = "localhost";
        private const String WrcPreconditionsFilename = "WRCPReconditions";
        private const String WrcDisplayErrorsFilename = "WRCDisplayErrors";

        private static String _WizardType;
        private static Process _Process;
        private static SynchronizationContext _Context;
        private static Boolean _ProcessExitCodeReceived = false;

        private static Version _TPWizardSdkVersion;


        #endregion



        /// <summary>
        /// The cast keeps the number even if no internal member matches. The name passed in
        /// /wizard= then becomes the number's text.
        /// </summary>
        internal static EInternalCheckWizardType MapToInternalCheckWizardType(ECheckWizardType checkWizard)
        {
            // both enums share the same values
            return (EInternalCheckWizardType)checkWizard;
        }

        internal static EInternalCompensationWizardType MapToInternalCompensationWizardType(ECompensationWizardType compensationWizard)
        {
            // both enums share the same values
            return (EInternalCompensationWizardType)compensationWizard;
        }

        /// <summary>
        /// This property returns the result of the last wizard execution.
        /// </summary>
        public static EWizardResult WizardResult { get; private set; }


        /// <summary>
        /// This functions starts the specified wizard in the automation-mode
        /// and waits blocking until the wizard execution has ended.
        /// </summary>
        /// <param name="pathToTrackerPilot">Path to the TrackerPilot.exe file.</param>
        /// <param name="password">TrackerPilot application security password.</param>
        /// <param name="ipAddress">The IP address of the AT which is configured in TrackerPilot.</param>
        /// <param name="checkWizard">Selection of the check to be performed.</param>
        public static EWizardResult RunWizard(String pathToTrackerPilot, String password, String ipAddress, ECheckWizardType checkWizard)
        {
            // Blocking runs clear the context, so RaiseWizardHasFinished posts nothing and the
            // WizardHasFinished event does not fire. The result is only returned.
            _ProcessExitCodeReceived = false;
            _Context = null;

            _WizardType = MapToInternalCheckWizardType(checkWizard).ToString();

            CreateDisplayErrorsFile();

            InternalStartWizardAsync(pathToTrackerPilot, password, ipAddress);

            Boolean hasFinished;

            // Each wait lasts at most 60 seconds and is repeated until it succeeds, so the call
            // blocks with no overall time limit.
            do { hasFinished = WaitUntilWizardHasFinished(60); } while (!hasFinished);

            return WizardResult;
        }

        /// <summary>
        /// This functions starts the specified wizard in the automation-mode
        /// and waits blocking until the wizard execution has ended.
        /// </summary>
        /// <param name="pathToTrackerPilot">Path to the TrackerPilot.exe file.</param>
        /// <param name="password">TrackerPilot application security password.</param>
        /// <param name="ipAddress">The IP address of the AT which is configured in TrackerPilot.</param>
        /// <param name="compensationWizard">Selection of the compensation to be performed.</param>
        public static EWizardResult RunWizard(String pathToTrackerPilot, String password, String ipAddress, ECompensationWizardType compensationWizard)
        {
            _ProcessExitCodeReceived = false;
            _Context = null;

            _WizardType = MapToInternalCompensationWizardType(compensationWizard).ToString();

            CreateDisplayErrorsFile();

            InternalStartWizardAsync(pathToTrackerPilot, password, ipAddress);

            Boolean hasFinished;

            do { hasFinished = WaitUntilWizardHasFinished(60); } while (!hasFinished);

            return WizardResult;
        }

        /// <summary>
        /// This functions starts the specified wizard in the automation-mode and returns.
        /// </summary>
        /// <param name="pathToTrackerPilot">Path to the TrackerPilot.exe file.</param>
        /// <param name="password">TrackerPilot application security password.</param>
        /// <param name="ipAddress">The IP address of the AT which is configured in TrackerPilot.</param>
        /// <param name="checkWizard">Selection of the check to be performed.</param>
        public static void RunWizardAsync(String pathToTrackerPilot, String password, String ipAddress, ECheckWizardType checkWizard)
        {
            _ProcessExitCodeReceived = false;

            // The caller's synchronization context is captured here, so WizardHasFinished is later
            // posted to it rather than raised on the thread that handles the process exit.
            _Context = AsyncOperationManager.SynchronizationContext;

            _WizardType = MapToInternalCheckWizardType(checkWizard).ToString();

            InternalStartWizardAsync(pathToTrackerPilot, password, ipAddress);
        }

        /// <summary>
        /// This functions starts the specified wizard in the automation-mode and returns.
        /// </summary>
        /// <param name="pathToTrackerPilot">Path to the TrackerPilot.exe file.</param>
        /// <param name="password">TrackerPilot application security password.</param>
        /// <param name="ipAddress">The IP address of the AT which is configured in TrackerPilot.</param>
        /// <param name="compensationWizard">Selection of the compensation to be performed.</param>
        public static void RunWizardAsync(String pathToTrackerPilot, String password, String ipAddress, ECompensationWizardType compensationWizard)
        {
            _ProcessExitCodeReceived = false;
            _Context = AsyncOperationManager.SynchronizationContext;


            _WizardType = MapToInternalCompensationWizardType(compensationWizard).ToString();

            InternalStartWizardAsync(pathToTrackerPilot, password, ipAddress);
        }

        /// <summary>
        /// The display-errors file is created empty, or truncated if it exists. Failures are
        /// ignored, so the wizard still starts when the folder cannot be written.
        /// </summary>
        private static void CreateDisplayErrorsFile()
        {
            try
            {
                if (!Directory.Exists(WrcAppdata))
                {
                    try
                    {
                        Directory.CreateDirectory(WrcAppdata);
                    }
                    catch (Exception) { }
                }

                File.Create(Path.Combine(WrcAppdata, WrcDisplayErrorsFilename)).Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns a list of impediments if there was a precondition check which failed.
        /// </summary>
        public static int[] GetImpediments()
        {
            if (!Directory.Exists(WrcAppdata))
            {
                try
                {
                    Directory.CreateDirectory(WrcAppdata);
                }
                catch (Exception) { }
            }

            TextReader tr = null;

            List<int> impediments = new List<int>();

            try
            {
                tr = new StreamReader(Path.Combine(WrcAppdata, WrcPreconditionsFilename));
                string impediment;

                // Reading stops at the first empty line, so entries after a blank line are never
                // returned.
                while (!string.IsNullOrEmpty(impediment = tr.ReadLine()))
                {

                    try
                    {
                        // Lines that are not integers are skipped, and the remaining values are
                        // still returned.
                        impediments.Add(int.Parse(impediment));
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            if (tr != null)
                tr.Close();

            return impediments.ToArray();
        }

        private static void InternalStartWizardAsync(String pathToTrackerPilot, String password, String ipAddress)
        {
            ProcessStartInfo startInfo = null;

            // When the path does not exist, no process is started and only WizardResult records
            // the failure.
            if (!File.Exists(pathToTrackerPilot))
            {
                WizardResult = EWizardResult.PathToTrackerPilotWrong;
                return;
            }

            var versionInfo = FileVersionInfo.GetVersionInfo(pathToTrackerPilot);

            // Files versioned 1.0 to 1.3 get no /password argument. All other versions, including
            // 0.x and 2.x, get it.
            if ((versionInfo.FileMajorPart == 1) && (versionInfo.FileMinorPart < 4))
            {
                startInfo = new ProcessStartInfo
                {
                    FileName        = pathToTrackerPilot,
                    Arguments       = "/wizard=" + _WizardType + " /ip=" + QuoteArgument(ipAddress),
                    CreateNoWindow  = false,
                    UseShellExecute = false,
                };
            }
            else
            {
                startInfo = new ProcessStartInfo
                {
                    FileName        = pathToTrackerPilot,
                    Arguments       = "/wizard=" + _WizardType + " /ip=" + QuoteArgument(ipAddress) + " /password=" + QuoteArgument(password),
                    CreateNoWindow  = false,
                    UseShellExecute = false,
                };
            }

            // EnableRaisingEvents must be set, or Exited never fires and the finish flag stays
            // false.
            _Process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true,
            };

            _Process.Exited += new EventHandler(process_Exited);

            _Process.Start();
        }

        /// <summary>
        /// Quoting follows the Windows command-line parsing rules. Backslashes are literal unless
        /// they come before a quote. For example, a"b becomes "a\"b", and C:\x y\ becomes "C:\x
        /// y\\".
        /// </summary>
        private static String QuoteArgument(String value)
        {
            // A null value becomes an empty string, so the argument is left empty after its '='.
            if (String.IsNullOrEmpty(value))
                return value ?? String.Empty;

            // Values with no space, tab or quote are passed as they are, backslashes included.
            if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return value;

            var builder = new StringBuilder("\"");
            var backslashes = 0;

            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                    builder.Append('\\', backslashes * 2 + 1).Append('"');
                else
                    builder.Append('\\', backslashes).Append(c);

                backslashes = 0;
            }

            // Trailing backslashes are doubled so they do not escape the closing quote.
            builder.Append('\\', backslashes * 2).Append('"');

            return builder.ToString();
        }

        /// <summary>
        /// Exited is raised on a worker thread. WizardResult is stored before the flag is set, so a
        /// waiter that sees the flag also sees the result. The event is raised last, so a wizard
        /// that its handler starts finds this run's state cleared.
        /// </summary>
        private static void process_Exited(object sender, EventArgs e)
        {
            if (_Process != null)
            {
                WizardResult = (EWizardResult)_Process.ExitCode;

                // Unsubscribing and clearing _Process makes a later exit notification skip the
                // result update and only set the flag.
                _Process.Exited -= new EventHandler(process_Exited);
                _Process = null;
                _ProcessExitCodeReceived = true;

                RaiseWizardHasFinished(WizardResult);
            }
            else
                _ProcessExitCodeReceived = true;
        }

        private static void RaiseWizardHasFinished(EWizardResult result)
        {
            if (_Context != null)
            {
                _Context.Post(_ => { if (WizardHasFinished != null) WizardHasFinished(result); }, null);
            }
        }

        /// <summary>
        /// Readiness means the remote-control service answers GetVersion. The service is polled
        /// every 200 ms. The wait ends early with false if the process is gone or has exited.
        /// </summary>
        public static Boolean WaitUntilWizardHasStarted(uint timeOutInSeconds)
        {
            var startTime = DateTime.Now;

            Thread.Sleep(200);

            if (WizardRemoteControlWebServiceIsReady()) return true;

            do
            {
                Thread.Sleep(200);

                if ((DateTime.Now - startTime).TotalSeconds > timeOutInSeconds)
                    return false;

                var process = _Process;

                if (process == null)
                    return false;

                if (process.HasExited)
                    return false;
            }
            while (!WizardRemoteControlWebServiceIsReady());

            return true;
        }
        
        /// <summary>
        /// Returns true at once when no process is tracked or the exit handler has already run.
        /// Otherwise it polls every 200 ms until it has, or returns false after the timeout.
        /// </summary>
        public static Boolean WaitUntilWizardHasFinished(uint timeOutInSeconds)
        {
            var startTime = DateTime.Now;

            if (_Process == null)
                return true;

            if (_ProcessExitCodeReceived)
                return true;

            do
            {
                Thread.Sleep(200);

                if ((DateTime.Now - startTime).TotalSeconds > timeOutInSeconds)
                    return false;
            }
            while (!_ProcessExitCodeReceived);

            return true;
        }

        /// <summary>
        /// The net.tcp endpoint is tried first and the http endpoint second. The version that
        /// answers decides which binding CreateFactory uses for later calls.
        /// </summary>
        private static Boolean WizardRemoteControlWebServiceIsReady()
        {
            ChannelFactory<IWizardRemoteControl> factory = null;

            try
            {
                factory     = CreateFactory_Version_1_2(_RemoteHostName);
                var proxy   = factory.CreateChannel();

                // This version is later compared against 1.2 in CreateFactory.
                _TPWizardSdkVersion = proxy.GetVersion();

                factory.Close();
            }
            catch
            {
                if (factory != null) factory.Abort();

                try
                {
                    factory   = CreateFactory_Version_1_0(_RemoteHostName);
                    var proxy = factory.CreateChannel();

                    _TPWizardSdkVersion = proxy.GetVersion();

                    factory.Close();
                }
                catch
                {
                    if (factory != null) factory.Abort();
                    return false;
                }

                return true;
            }

            return true;
        }

        /// <summary>
        /// Press a wizard button.
        /// </summary>
        public static void PressButton(String buttonName)
        {
            var factory = CreateFactory(_RemoteHostName);

            try
            {
                var proxy   = factory.CreateChannel();

                proxy.PressButton(buttonName);
            }
            catch (CommunicationException e)
            {
                // Service-side faults are rethrown. Other communication errors are swallowed, for
                // example a channel dropped while the wizard closes. Mono's net.tcp channel connects
                // in CreateChannel and passes socket errors on unwrapped: they are caught below.
                if (e is FaultException)
                    throw;
            }
            catch (IOException) { }
            catch (System.Net.Sockets.SocketException) { }
            finally
            {
                try { factory.Close(); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Set the input value of an input control from the wizard.
        /// </summary>
        public static void SetFieldValue(String fieldName, String fieldValue)
        {
            var factory = CreateFactory(_RemoteHostName);

            try
            {
                var proxy   = factory.CreateChannel();

                proxy.SetFieldValue(fieldName, fieldValue);
            }
            catch (CommunicationException e)
            {
                if (e is FaultException)
                    throw;
            }
            catch (IOException) { }
            catch (System.Net.Sockets.SocketException) { }
            finally
            {
                try { factory.Close(); }
                catch (Exception) { }
            }
        }

        public delegate void WizardHasFinishedHandler(EWizardResult result);
        /// <summary>
        /// This event is fired when the wizard has finished executing.
        /// </summary>
        public static event WizardHasFinishedHandler WizardHasFinished;

        private static ChannelFactory<IWizardRemoteControl> CreateFactory(string host)
        {
            // Versions 1.2 and higher use net.tcp. If no version was read, because
            // WaitUntilWizardHasStarted never succeeded, http is used.
            if ( (_TPWizardSdkVersion != null) && ((_TPWizardSdkVersion.Major > 1) || ((_TPWizardSdkVersion.Major == 1) && (_TPWizardSdkVersion.Minor >= 2))) )
                return CreateFactory_Version_1_2(host);
            else
                return CreateFactory_Version_1_0(host);
        }

        private static ChannelFactory<IWizardRemoteControl> CreateFactory_Version_1_0(string host)
        {
            // Both endpoints share port 22334 and path. Only the scheme and binding differ.
            var url = "http://" + host + ":22334/TrackerPilot/WizardRemoteControl";

            var wsBinding = new WSHttpBinding(System.ServiceModel.SecurityMode.None, false);
            return new ChannelFactory<IWizardRemoteControl>(wsBinding, new EndpointAddress(url));
        }

        private static ChannelFactory<IWizardRemoteControl> CreateFactory_Version_1_2(string host)
        {
            var url = "net.tcp://" + host + ":22334/TrackerPilot/WizardRemoteControl";

            var tcpBinding = new NetTcpBinding(System.ServiceModel.SecurityMode.None, false);

            return new ChannelFactory<IWizardRemoteControl>(tcpBinding, new EndpointAddress(url));
        }
    }
}
