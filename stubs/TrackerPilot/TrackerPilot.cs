// Stand-in for TrackerPilot.exe and the laser tracker behind it, not the real program. It takes
// the arguments that WizardRemoteControl passes, writes the precondition file, serves the
// wizard's remote-control contract over net.tcp on port 22334 and exits with the result that
// the buttons pressed decide. The tracker is never contacted.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using TrackerPilot.WizardRemoteControl;
using TrackerPilot.WizardRemoteControl.Contracts;

namespace TrackerPilot
{
    /// <summary>
    /// The stand-in program and, for each call, its remote-control service.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true)]
    public class TrackerPilotStandIn : IWizardRemoteControl
    {
        private static readonly Object _Lock = new Object();
        private static EWizardResult? _Result;
        private static Version _Version;

        public static Int32 Main(String[] args)
        {
            var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            _Version = new Version(fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart, fileVersion.FilePrivatePart);

            var arguments = new Dictionary<String, String>();

            foreach (var argument in args)
            {
                var separator = argument.IndexOf('=');

                if (separator > 0)
                    arguments[argument.Substring(0, separator)] = argument.Substring(separator + 1);
            }

            // The tracker's failed preconditions are set in TRACKERPILOT_IMPEDIMENTS, comma-separated.
            var impediments = (Environment.GetEnvironmentVariable("TRACKERPILOT_IMPEDIMENTS") ?? String.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var wrcAppdata  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WRC");

            Directory.CreateDirectory(wrcAppdata);
            File.WriteAllLines(Path.Combine(wrcAppdata, "WRCPReconditions"), impediments);

            // Versions below 1.4 know no /password argument; later ones require it.
            if (!arguments.ContainsKey("/wizard") || !arguments.ContainsKey("/ip") || (arguments.ContainsKey("/password") != (_Version >= new Version(1, 4))))
                return Exit(EWizardResult.ParameterPassingError);

            if (String.IsNullOrEmpty(arguments["/ip"]))
                return Exit(EWizardResult.CouldNotConnect);

            Int32 number;

            if (Int32.TryParse(arguments["/wizard"], out number))
                return Exit(EWizardResult.WizardTypeNotSupported);

            if (impediments.Length > 0)
                return Exit(EWizardResult.ImpedimentBlocking);

            var host = new ServiceHost(typeof(TrackerPilotStandIn));

            try
            {
                host.AddServiceEndpoint(typeof(IWizardRemoteControl), new NetTcpBinding(SecurityMode.None, false), "net.tcp://localhost:22334/TrackerPilot/WizardRemoteControl");
                host.Open();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return Exit(EWizardResult.ExceptionOccurred);
            }

            Console.WriteLine("Wizard " + arguments["/wizard"] + " started for the tracker at " + arguments["/ip"] + ".");

            // Each line typed on the console is a button pressed by the operator.
            new Thread(() =>
            {
                String line;

                while ((line = Console.ReadLine()) != null)
                {
                    try { Press(line.Trim()); }
                    catch (FaultException e) { Console.WriteLine(e.Message); }
                }
            }) { IsBackground = true }.Start();

            lock (_Lock)
            {
                // Two minutes with no button cancel the wizard, so that no run hangs.
                while (_Result == null)
                    if (!Monitor.Wait(_Lock, TimeSpan.FromMinutes(2)))
                        _Result = EWizardResult.CancelledByUser;
            }

            try { host.Close(TimeSpan.FromSeconds(5)); }
            catch (Exception) { host.Abort(); }

            return Exit(_Result.Value);
        }

        private static Int32 Exit(EWizardResult result)
        {
            Console.WriteLine("TrackerPilot exits with " + result + ".");

            return (Int32)result;
        }

        private static void Press(String buttonName)
        {
            lock (_Lock)
            {
                Console.WriteLine("Button " + buttonName + " pressed.");

                if (buttonName == "Finish")
                    _Result = EWizardResult.Passed;
                else if (buttonName == "Cancel")
                    _Result = EWizardResult.CancelledByUser;
                else if (buttonName != "Next")
                    throw new FaultException("The wizard has no button " + buttonName + ".");

                Monitor.PulseAll(_Lock);
            }
        }

        public Version GetVersion()
        {
            return _Version;
        }

        public void PressButton(String buttonName)
        {
            Press(buttonName);
        }

        public void SetFieldValue(String fieldName, String fieldValue)
        {
            if (String.IsNullOrEmpty(fieldName))
                throw new FaultException("The wizard has no field without a name.");

            Console.WriteLine("Field " + fieldName + " set to " + fieldValue + ".");
        }
    }
}
