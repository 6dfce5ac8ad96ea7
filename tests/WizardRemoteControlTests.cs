using System;
using System.Collections.Concurrent;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using TrackerPilot.WizardRemoteControl;
using Xunit;

// The tests share the library's static state and port 22334.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackerPilot.WizardRemoteControl.Tests
{
    /// <summary>
    /// Each job through the library's public calls, against the TrackerPilot.exe stand-in.
    /// </summary>
    public class WizardRemoteControlTests
    {
        private static readonly String _StandIn   = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrackerPilot.exe");
        private static readonly String _WrcAppdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WRC");

        /// <summary>
        /// Mono's net.tcp listener in the stand-in can lose a connection that comes while it still
        /// closes the one before, and Mono's client then waits for ever, so calls are spaced.
        /// </summary>
        private static void PauseBetweenCalls()
        {
            // Half a second per call; every test spaces its remote calls with this, as does
            // RunWizard.exe.
            Thread.Sleep(500);
        }

        /// <summary>
        /// Runs each posted callback at once, on the thread that posts it.
        /// </summary>
        private sealed class InlineContext : SynchronizationContext
        {
            /// <summary>
            /// Nothing is queued: the callback has run by the time Post returns, so a handler
            /// invoked this way runs inside the caller's own code.
            /// </summary>
            public override void Post(SendOrPostCallback d, Object state)
            {
                d(state);
            }
        }

        /// <summary>
        /// Presses a button, as the automation program does, once the wizard answers.
        /// </summary>
        private static Task PressWhenStarted(String buttonName)
        {
            return Task.Run(() =>
            {
                // The wait gives up at once while the other thread has not yet started the program.
                // It allows a minute for a first http probe that Mono's net.tcp listener holds.
                Assert.True(SpinWait.SpinUntil(() => WizardRemoteControl.WaitUntilWizardHasStarted(120), 150000));
                PauseBetweenCalls();
                WizardRemoteControl.PressButton(buttonName);
            });
        }

        [Fact]
        public void GetImpediments_ReadsIntegersUpToTheFirstEmptyLine()
        {
            Directory.CreateDirectory(_WrcAppdata);
            File.WriteAllLines(Path.Combine(_WrcAppdata, "WRCPReconditions"), new[] { "3", "no number", "7", "", "9" });

            Assert.Equal(new[] { 3, 7 }, WizardRemoteControl.GetImpediments());
        }

        [Fact]
        public void RunWizard_WithAPathThatDoesNotExist_StartsNothing()
        {
            // The path lies under a folder that no test creates, so no file exists there.
            var result = WizardRemoteControl.RunWizard(Path.Combine(_WrcAppdata, "missing", "TrackerPilot.exe"), "secret", "127.0.0.1", ECheckWizardType.AT_TwoFaceCheck);

            Assert.Equal(EWizardResult.PathToTrackerPilotWrong, result);
            // The static WizardResult must agree with the value the call returned.
            Assert.Equal(EWizardResult.PathToTrackerPilotWrong, WizardRemoteControl.WizardResult);
        }

        [Fact]
        public async Task RunWizard_CheckWizardFinished_ReturnsPassedAndEmptiesTheDisplayErrorsFile()
        {
            Directory.CreateDirectory(_WrcAppdata);
            // After a passed run the file must have length 0, which shows that the run itself
            // empties it.
            File.WriteAllText(Path.Combine(_WrcAppdata, "WRCDisplayErrors"), "an error of the last run");
            var press = PressWhenStarted("Finish");

            var result = WizardRemoteControl.RunWizard(_StandIn, "secret", "127.0.0.1", ECheckWizardType.AT9xx_StylusCheck);

            await press;
            Assert.Equal(EWizardResult.Passed, result);
            Assert.Equal(0, new FileInfo(Path.Combine(_WrcAppdata, "WRCDisplayErrors")).Length);
        }

        [Fact]
        public async Task RunWizard_CompensationWizardCancelled_ReturnsCancelledByUserWithNoEvent()
        {
            var raised = false;
            // A blocking run must raise no WizardHasFinished event; the flag records one if it
            // comes.
            WizardRemoteControl.WizardHasFinishedHandler handler = result => raised = true;
            WizardRemoteControl.WizardHasFinished += handler;
            var press = PressWhenStarted("Cancel");

            try
            {
                // Unquoted, this password would end in a second, empty /ip= and CouldNotConnect.
                Assert.Equal(EWizardResult.CancelledByUser, WizardRemoteControl.RunWizard(_StandIn, "se\\cret \"word\" /ip=", "127.0.0.1", ECompensationWizardType.AT_TipCompensation));
                await press;
                // Gives a late event time to arrive before its absence is asserted.
                Thread.Sleep(500);
                Assert.False(raised);
            }
            finally
            {
                WizardRemoteControl.WizardHasFinished -= handler;
            }
        }

        [Fact]
        public void RunWizardAsync_TwiceInARow_EachWaitsForItsOwnButtonAndResult()
        {
            var results = new BlockingCollection<EWizardResult>();
            // Each event appends its result, so the two runs can be checked in order.
            WizardRemoteControl.WizardHasFinishedHandler handler = results.Add;
            EWizardResult raised;
            WizardRemoteControl.WizardHasFinished += handler;

            try
            {
                // A run that has ended leaves the finish flag set; each start must clear it.
                WizardRemoteControl.RunWizard(_StandIn, "secret", "127.0.0.1", (ECheckWizardType)999);

                WizardRemoteControl.RunWizardAsync(_StandIn, "secret", "127.0.0.1", ECheckWizardType.AT_ScaleBarCheck);
                Assert.True(WizardRemoteControl.WaitUntilWizardHasStarted(120));
                // This is false only because starting the run cleared the finish flag that the
                // refused run with type 999 left set.
                Assert.False(WizardRemoteControl.WaitUntilWizardHasFinished(1));
                WizardRemoteControl.SetFieldValue("Temperature", "20.5");
                PauseBetweenCalls();
                WizardRemoteControl.PressButton("Finish");
                Assert.True(WizardRemoteControl.WaitUntilWizardHasFinished(30));
                Assert.Equal(EWizardResult.Passed, WizardRemoteControl.WizardResult);
                // The event may come after the finish wait returns, hence the separate ten-second
                // wait.
                Assert.True(results.TryTake(out raised, 10000));
                Assert.Equal(EWizardResult.Passed, raised);

                // A second run on the same static state must again start with its finish flag
                // cleared.
                WizardRemoteControl.RunWizardAsync(_StandIn, "secret", "127.0.0.1", ECompensationWizardType.AT_AdmCompensation);
                Assert.True(WizardRemoteControl.WaitUntilWizardHasStarted(120));
                Assert.False(WizardRemoteControl.WaitUntilWizardHasFinished(1));
                WizardRemoteControl.PressButton("Cancel");
                Assert.True(WizardRemoteControl.WaitUntilWizardHasFinished(30));
                Assert.Equal(EWizardResult.CancelledByUser, WizardRemoteControl.WizardResult);
                Assert.True(results.TryTake(out raised, 10000));
                Assert.Equal(EWizardResult.CancelledByUser, raised);

                // A run started from the event of the one before must find its state cleared.
                var nextStarted = new ManualResetEvent(false);
                // Starts the next run from inside the finish event of the run before.
                WizardRemoteControl.WizardHasFinishedHandler startNext = result =>
                {
                    WizardRemoteControl.RunWizardAsync(_StandIn, "secret", "127.0.0.1", ECheckWizardType.AT_TipCheck);
                    nextStarted.Set();
                };
                var context = SynchronizationContext.Current;
                // The inline context is current only while the run at 430 starts, and the saved
                // context is restored right after.
                SynchronizationContext.SetSynchronizationContext(new InlineContext());
                WizardRemoteControl.RunWizardAsync(_StandIn, "secret", "127.0.0.1", ECheckWizardType.AT_ADMCheck);
                SynchronizationContext.SetSynchronizationContext(context);
                // Subscribed after the start but before Finish, so it fires for this run only.
                WizardRemoteControl.WizardHasFinished += startNext;
                Assert.True(WizardRemoteControl.WaitUntilWizardHasStarted(120));
                PauseBetweenCalls();
                WizardRemoteControl.PressButton("Finish");
                // The handler has returned from RunWizardAsync once this is set.
                Assert.True(nextStarted.WaitOne(30000));
                WizardRemoteControl.WizardHasFinished -= startNext;
                // Started and not finished means the nested start found the previous run's state
                // cleared.
                Assert.True(WizardRemoteControl.WaitUntilWizardHasStarted(120));
                Assert.False(WizardRemoteControl.WaitUntilWizardHasFinished(1));
                PauseBetweenCalls();
                WizardRemoteControl.PressButton("Cancel");
                Assert.True(WizardRemoteControl.WaitUntilWizardHasFinished(30));
                Assert.Equal(EWizardResult.CancelledByUser, WizardRemoteControl.WizardResult);
            }
            finally
            {
                // Removed so that later tests do not feed this collection.
                WizardRemoteControl.WizardHasFinished -= handler;
            }
        }

        [Fact]
        public void PressButtonAndSetFieldValue_RethrowFaultsAndSwallowADroppedChannel()
        {
            WizardRemoteControl.RunWizardAsync(_StandIn, "secret", "127.0.0.1", ECheckWizardType.AT_AngleCheck);
            Assert.True(WizardRemoteControl.WaitUntilWizardHasStarted(120));

            PauseBetweenCalls();
            Assert.ThrowsAny<FaultException>(() => WizardRemoteControl.PressButton("Help"));
            PauseBetweenCalls();
            Assert.ThrowsAny<FaultException>(() => WizardRemoteControl.SetFieldValue("", "20.5"));
            PauseBetweenCalls();
            WizardRemoteControl.PressButton("Finish");
            Assert.True(WizardRemoteControl.WaitUntilWizardHasFinished(30));

            WizardRemoteControl.PressButton("Next");
            WizardRemoteControl.SetFieldValue("Temperature", "20.5");
        }

        [Fact]
        public void RunWizard_WithFailedPreconditions_ReturnsImpedimentBlockingAndTheImpediments()
        {
            Environment.SetEnvironmentVariable("TRACKERPILOT_IMPEDIMENTS", "3,7");

            try
            {
                Assert.Equal(EWizardResult.ImpedimentBlocking, WizardRemoteControl.RunWizard(_StandIn, "secret", "127.0.0.1", ECheckWizardType.AT_ADMCheck));
                Assert.Equal(new[] { 3, 7 }, WizardRemoteControl.GetImpediments());
            }
            finally
            {
                // Cleared so that later runs in this process are not blocked.
                Environment.SetEnvironmentVariable("TRACKERPILOT_IMPEDIMENTS", null);
            }
        }

        [Fact]
        public void RunWizard_WithAValueThatHasNoInternalName_PassesItsNumber()
        {
            Assert.Equal(EWizardResult.WizardTypeNotSupported, WizardRemoteControl.RunWizard(_StandIn, "secret", "127.0.0.1", (ECheckWizardType)999));
        }

        [Fact]
        public async Task RunWizard_WithFileVersion13_PassesNoPassword()
        {
            var press = PressWhenStarted("Finish");

            Assert.Equal(EWizardResult.Passed, WizardRemoteControl.RunWizard(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrackerPilot13", "TrackerPilot.exe"), "secret", "127.0.0.1", ECheckWizardType.AT_TipCheck));
            await press;
        }
    }
}
