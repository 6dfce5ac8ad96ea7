using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using TrackerPilot.WizardRemoteControl;

namespace RunWizard
{
    /// <summary>
    /// Runs one wizard of TrackerPilot.exe: blocking when no step is given, otherwise started
    /// asynchronously and driven by the steps, each a field (name=value) or a button.
    /// </summary>
    public static class Program
    {
        public static Int32 Main(String[] args)
        {
            var isCheck        = args.Length >= 4 && Enum.IsDefined(typeof(ECheckWizardType), args[3]);
            var isCompensation = args.Length >= 4 && Enum.IsDefined(typeof(ECompensationWizardType), args[3]);

            if (!isCheck && !isCompensation)
            {
                Console.WriteLine("Usage: RunWizard.exe <path to TrackerPilot.exe> <tracker address> <password> <wizard> [name=value | button …]");
                Console.WriteLine("Wizards: " + String.Join(", ", Enum.GetNames(typeof(ECheckWizardType))) + ", " + String.Join(", ", Enum.GetNames(typeof(ECompensationWizardType))));
                return 2;
            }

            // Mono starts TrackerPilot.exe only from a full path.
            var path = Path.GetFullPath(args[0]);

            if (args.Length == 4)
            {
                Console.WriteLine("Running the wizard; finish it in TrackerPilot.");

                if (isCheck)
                    WizardRemoteControl.RunWizard(path, args[2], args[1], (ECheckWizardType)Enum.Parse(typeof(ECheckWizardType), args[3]));
                else
                    WizardRemoteControl.RunWizard(path, args[2], args[1], (ECompensationWizardType)Enum.Parse(typeof(ECompensationWizardType), args[3]));
            }
            else
            {
                var finished = new ManualResetEvent(false);

                WizardRemoteControl.WizardHasFinished += result =>
                {
                    Console.WriteLine("WizardHasFinished: " + result);
                    finished.Set();
                };

                if (isCheck)
                    WizardRemoteControl.RunWizardAsync(path, args[2], args[1], (ECheckWizardType)Enum.Parse(typeof(ECheckWizardType), args[3]));
                else
                    WizardRemoteControl.RunWizardAsync(path, args[2], args[1], (ECompensationWizardType)Enum.Parse(typeof(ECompensationWizardType), args[3]));

                if (WizardRemoteControl.WaitUntilWizardHasStarted(120))
                {
                    for (var i = 4; i < args.Length; i++)
                    {
                        var separator = args[i].IndexOf('=');

                        // Mono's net.tcp service host can lose a connection that comes while it
                        // still closes the one before, so the steps are spaced.
                        Thread.Sleep(500);

                        try
                        {
                            if (separator > 0)
                                WizardRemoteControl.SetFieldValue(args[i].Substring(0, separator), args[i].Substring(separator + 1));
                            else
                                WizardRemoteControl.PressButton(args[i]);
                        }
                        catch (FaultException e)
                        {
                            Console.WriteLine("The wizard refused " + args[i] + ": " + e.Message);
                        }
                    }
                }

                while (!WizardRemoteControl.WaitUntilWizardHasFinished(60)) { }

                // The event is posted when the program has ended; the result is printed after it.
                finished.WaitOne(TimeSpan.FromSeconds(5));
            }

            Console.WriteLine("WizardResult: " + WizardRemoteControl.WizardResult);

            var impediments = WizardRemoteControl.GetImpediments();

            if (impediments.Length > 0)
                Console.WriteLine("Impediments: " + String.Join(", ", impediments));

            return 0;
        }
    }
}
