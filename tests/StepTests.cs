/*
 * Builds each non-measurement step with ExecutableStepCreator, runs it through ReaderRig and
 * checks the exact commands the simulated reader got, the step's own state and the step errors the
 * rig collected. xUnit creates a new instance per test, so every test starts from a fresh rig
 * after the handshake, with a one-well 96-well layout. Sent returns only the commands since its
 * last call and moves the baseline, so tests call it once to drop setup traffic such as a plate-in
 * before the step under test. Later theories pin down shake encoding, calibration flags and when a
 * step ends.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Simulator;
    using Xunit;

    /// <summary>
    /// The non-measurement steps, built by ExecutableStepCreator and run through CommandMapper.Map
    /// against the simulated reader, as the host runs them.
    /// </summary>
    public class StepTests
    {
        /// <summary>
        /// Fresh for every test, since xUnit builds the class anew for each.
        /// </summary>
        private readonly ReaderRig rig = new ReaderRig();

        private int sentBefore;

        public StepTests()
        {
            // Layout with only well A1 at (0, 0); the baseline is set after it, so handshake
            // commands never show in Sent.
            this.rig.Creator.SetLayout(ReaderRig.Plate96(new Point2D(0, 0)));
            this.sentBefore = this.rig.Reader.Sent.Count;
        }

        /// <summary>Commands the reader received since the last call.</summary>
        private List<string> Sent()
        {
            // Reading then moving the baseline makes consecutive calls return slices that do not
            // overlap.
            var sent = this.rig.Reader.Sent.Skip(this.sentBefore).ToList();
            this.sentBefore = this.rig.Reader.Sent.Count;
            return sent;
        }

        private ExecutableStepBase Run(IExecutableStep step)
        {
            this.rig.Run(step);
            // The cast throws for steps not derived from ExecutableStepBase; the same object is
            // returned so its state can be checked after the run.
            return (ExecutableStepBase)step;
        }

        // ---- Each step ----

        [Theory]
        [InlineData(true, false, new[] { "EAK", "SET 3 1", "SET 12 1" })]
        [InlineData(false, true, new[] { "EAK", "SET 3 1", "SET 12 0", "TEM" })]
        public void InitAcknowledgesErrorsAndSwitchesCalibrationAndCorrection(bool correction, bool incubator, string[] expected)
        {
            var step = this.Run(this.rig.Creator.CreateInitStep(0, correction, incubator).Single());

            // correction true sends SET 12 1 and false SET 12 0; TEM is sent only with the
            // incubator flag.
            Assert.Equal(expected, this.Sent());
            Assert.True(step.IsExecuted);
            Assert.Empty(this.rig.StepErrors);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PlateInFromCreatorOrProtocolStepRecordsPlateAndWasteWells(bool fromProtocol)
        {
            // Set before the step so the plate-in reply reports the waste wells.
            this.rig.Reader.Settings.WasteWellsInserted = true;
            var step = fromProtocol
                ? this.rig.Creator.CreateExecutableStep(new ProtocolStep(StepType.PlateIn), 0)
                : this.rig.Creator.CreatePlateInStep(0);

            var plateIn = (ExecutablePlateInStep)this.Run(step);

            Assert.Equal(new[] { "PIN" }, this.Sent());
            Assert.True(plateIn.IsPlateIn && plateIn.IsWasteWellsInserted && plateIn.IsExecuted);
            // Both the step and the Instrument record the plate and the waste wells.
            Assert.True(this.rig.Instrument.IsPlateIn && this.rig.Instrument.IsWasteWellsInserted);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PlateInWithTheCheckFailsWhenNoPlateLies(bool present)
        {
            // present false leaves the tray empty for the PIN check.
            this.rig.Reader.Settings.PlatePresent = present;

            var step = this.Run(this.rig.Creator.CreatePlateInStep(0, true));

            Assert.True(step.IsExecuted);
            // An empty tray yields exactly one step error, yet the step still counts as executed.
            Assert.Equal(present ? 0 : 1, this.rig.StepErrors.Count);
            Assert.All(this.rig.StepErrors, r => Assert.StartsWith("PIN 0", r.ResponseString));
        }

        [Fact]
        public void PlateOutMovesThePlateOut()
        {
            // The plate must be in first; without it the reader answers POU with an error, as the
            // error-status test shows.
            this.Run(this.rig.Creator.CreatePlateInStep(0));
            this.Sent();

            var step = this.Run(this.rig.Creator.CreateExecutableStep(new ProtocolStep(StepType.PlateOut), 0));

            Assert.Equal(new[] { "POU" }, this.Sent());
            Assert.True(step.IsExecuted);
            Assert.False(this.rig.Reader.IsPlateIn);
        }

        [Fact]
        public void ShakeSendsTimeForceAndModeForThePlate()
        {
            this.Run(this.rig.Creator.CreatePlateInStep(0));
            this.Sent();
            var shake = new ShakeStep
            {
                ShakeType = ShakeType.ForDuration,
                ShakeEnd = ShakeEndType.OnTimeAtEnd,
                Force = ShakingForce.Medium,
                SpeedRpm = 600,
                Duration = TimeSpan.FromSeconds(10),
                OnTime = TimeSpan.FromSeconds(2),
                OffTime = TimeSpan.FromSeconds(1),
            };

            var step = this.Run(this.rig.Creator.CreateExecutableStep(shake, 0));

            // Times go out in hundredths of a second (10 s as 1000, 2 s as 200, 1 s as 100), with
            // Medium force as 20 and 600 rpm as 10.
            Assert.Equal(new[] { "SHA 1000 200 100 20 10 1" }, this.Sent());
            Assert.True(step.IsExecuted);
            Assert.Empty(this.rig.StepErrors);
        }

        [Fact]
        public void BackgroundShakeStartsAndStops()
        {
            this.Run(this.rig.Creator.CreatePlateInStep(0));
            this.Sent();
            var loop = new KineticLoopStep { ShakeForce = ShakingForce.Low, ShakeSpeedRpm = 600, ShakeOnTime = TimeSpan.FromSeconds(3), ShakeOffTime = TimeSpan.FromSeconds(2) };

            this.Run(this.rig.Creator.CreateBackgroundShakeStep(loop, true, 0));
            // The start command leaves the simulator shaking until the stop command.
            Assert.True(this.rig.Reader.IsShaking);
            this.Run(this.rig.Creator.CreateBackgroundShakeStep(loop, false, 0));

            // Low force gives 10 where Medium gave 20; the stop command sends zero for all three
            // times.
            Assert.Equal(new[] { "SHA 0 300 200 10 10 0", "SHA 0 0 0 11 3 0" }, this.Sent());
            Assert.False(this.rig.Reader.IsShaking);
            Assert.Empty(this.rig.StepErrors);
        }

        [Fact]
        public void WaitStartsATimerAndWaitsForIt()
        {
            // Starts timer 3, and the second step waits for it; 2505 ms is expected as 250, so the
            // half hundredth is dropped.
            this.Run(this.rig.Creator.CreateWaitStep(null, true, false, 3, TimeSpan.FromMilliseconds(2505)));
            var step = this.Run(this.rig.Creator.CreateWaitStep(null, false, true, 3, TimeSpan.Zero));

            Assert.Equal(new[] { "WAI 3 250", "WAI 3" }, this.Sent());
            Assert.True(step.IsExecuted);
            Assert.Empty(this.rig.StepErrors);
        }

        [Fact]
        public void AutoCalibrationCalibratesPhotometricThenEachOtherMethod()
        {
            var a1 = new PhotometricMultiWavelengthMeasurementStep();
            a1.Wavelengths.Add(new SingleWavelength { Wavelength = 620 });
            a1.Wavelengths.Add(new SingleWavelength { Wavelength = 450 });
            var a2 = new PhotometricMultiWavelengthMeasurementStep();
            a2.Wavelengths.Add(new SingleWavelength { Wavelength = 450 });
            var spectrum = new PhotometricSpectrumMeasurementStep { StartWavelength = 400, EndWavelength = 600, StepSize = 10 };
            var fluo = new FluorometricMultiWLMeasurementStep { Reading = ReadingType.Top };
            var lumi = new LuminometricMeasurementStep { Normal = true };
            // The methods come in mixed order, and a2 repeats 450, to show how wavelengths are
            // merged and sorted.
            var children = new IProtocolStep[] { fluo, a1, spectrum, lumi, a2 };

            var step = this.Run(this.rig.Creator.CreateAutoCalibrationStep(0, true, children, true));

            // Photometric is calibrated first, with both steps' wavelengths in one sorted FIL
            // without the repeat, then the spectrum. The final SET 3 lists the methods in the
            // children's order of first appearance, 2 1 5, the same numbers SET 2 received.
            Assert.Equal(
                new[]
                {
                    "SET 2 1", "FIL 450 620", "CAL", "FIL 400-600 10", "CAL",
                    "SET 2 2", "SET 9 1", "CAL",
                    "SET 2 5", "CAL",
                    "SET 3 1 2 1 5",
                },
                this.Sent());
            Assert.True(step.IsExecuted);
            Assert.Empty(this.rig.StepErrors);
        }

        [Theory]
        [InlineData(true, new[] { "TEM", "SET 1 4 100 0", "CHK" })]
        [InlineData(false, new[] { "SET 1 4 100 0", "CHK" })]
        public void FinalizeReadsTemperatureResetsPlateMoveAndChecksErrors(bool incubator, string[] expected)
        {
            var step = this.Run(this.rig.Creator.CreateProtocolFinalizationStep(0, incubator));

            // TEM comes first and only with the incubator flag; SET 1 4 100 0 and CHK are always
            // sent.
            Assert.Equal(expected, this.Sent());
            Assert.True(step.IsExecuted);
            Assert.Empty(this.rig.StepErrors);
        }

        [Fact]
        public void UserInputStepSendsNothingToTheReader()
        {
            var step = this.rig.Creator.CreateExecutableStep(new ProtocolStep(StepType.Input), 0);

            Assert.IsType<ExecutableUserInteractionStep>(step);
            // Map yields no commands, so running the step sends nothing.
            Assert.Empty(this.rig.Mapper.Map(step));
            this.rig.Run(step);
            Assert.Empty(this.Sent());
        }

        [Fact]
        public void ErrorStatusRaisesTheStepErrorAndTellsTheHost()
        {
            // Plate-out without a plate-in, so the simulator answers with ErrorPlateAlreadyOut.
            var step = this.Run(this.rig.Creator.CreatePlateOutStep(0));

            var error = Assert.Single(this.rig.StepErrors);
            Assert.True(error.IsError);
            Assert.Equal((int)SimulatedReader.ErrorPlateAlreadyOut, error.StatusCode);
            // An error reply still marks the step executed.
            Assert.True(step.IsExecuted);
            // The host gets a non-empty message for that status.
            Assert.False(string.IsNullOrEmpty(this.rig.Instrument.GetErrorMessage(error.StatusCode, error.IsError, error.IsWarning)));
        }

        // ---- Shake, calibration and step-end rules ----

        [Theory]
        [InlineData(ShakeType.Continuous, ShakeEndType.OnTimeAtEnd, "SHA 1000 1000 0 20 10 2")]
        [InlineData(ShakeType.ForDuration, ShakeEndType.OnTimeAtBeginning, "SHA 1000 200 100 20 10 2")]
        [InlineData(ShakeType.Background, ShakeEndType.OnTimeAtEnd, "SHA 1000 200 100 20 10 0")]
        public void ShakeTypeDecidesModeAndOnOffTimes(ShakeType type, ShakeEndType end, string expected)
        {
            this.Run(this.rig.Creator.CreatePlateInStep(0));
            this.Sent();
            var shake = new ShakeStep { ShakeType = type, ShakeEnd = end, Force = ShakingForce.Medium, SpeedRpm = 600, Duration = TimeSpan.FromSeconds(10), OnTime = TimeSpan.FromSeconds(2), OffTime = TimeSpan.FromSeconds(1) };

            this.Run(this.rig.Creator.CreateExecutableStep(shake, 0));

            // The last field is 1 only for ForDuration with OnTimeAtEnd, 2 for Continuous and
            // OnTimeAtBeginning, 0 for Background; Continuous sends the whole duration as on time
            // and 0 as off time.
            Assert.Equal(new[] { expected }, this.Sent());
            Assert.Empty(this.rig.StepErrors);
        }

        [Theory]
        [InlineData(0, ShakingForce.Medium)]
        [InlineData(600, null)]
        public void ShakeWithoutSpeedOrForceIsRefusedBeforeAnythingIsSent(int rpm, ShakingForce? force)
        {
            var step = this.rig.Creator.CreateExecutableStep(new ShakeStep { ShakeType = ShakeType.Continuous, Force = force, SpeedRpm = rpm, Duration = TimeSpan.FromSeconds(1) }, 0);

            // Map throws on zero speed or a missing force, so the fault shows before any command
            // is sent.
            Assert.ThrowsAny<Exception>(() => this.rig.Mapper.Map(step));
            Assert.Empty(this.Sent());
        }

        [Fact]
        public void ContinuousBackgroundShakeHasNoOffTime()
        {
            this.Run(this.rig.Creator.CreatePlateInStep(0));
            this.Sent();
            var loop = new KineticLoopStep { IsContinuousShake = true, ShakeForce = ShakingForce.High, ShakeSpeedRpm = 300, ShakeOnTime = TimeSpan.FromSeconds(3), ShakeOffTime = TimeSpan.FromSeconds(2) };

            this.Run(this.rig.Creator.CreateBackgroundShakeStep(loop, true, 0));

            // A continuous background shake sends uint.MaxValue as on time and 0 as off time; High
            // force gives 30 and 300 rpm gives 5.
            Assert.Equal(new[] { "SHA 0 4294967295 0 30 5 0" }, this.Sent());
            Assert.True(this.rig.Reader.IsShaking);
        }

        [Theory]
        [InlineData(false, true, new[] { "SET 2 7", "SET 9 1", "CAL", "SET 2 4", "SET 9 1", "CAL", "SET 3 0" })]
        [InlineData(true, false, new[] { "SET 3 1 7 4" })]
        public void AutoCalibrationFlagsDecideCalibrationAndMethodList(bool on, bool calibrate, string[] expected)
        {
            // TRF from the bottom and non-normal luminescence, numbered 7 and 4 in the commands.
            var children = new IProtocolStep[] { new TRFMultiWLMeasurementStep { Reading = ReadingType.Bottom }, new LuminometricMeasurementStep { Normal = false } };

            this.Run(this.rig.Creator.CreateAutoCalibrationStep(0, on, children, calibrate));

            // Calibrate without on calibrates each method and then sends SET 3 0; on without
            // calibrate sends no CAL, only SET 3 1 with the method list.
            Assert.Equal(expected, this.Sent());
            Assert.Empty(this.rig.StepErrors);
        }

        [Fact]
        public void StepEndsOnceAtItsLastReplyEvenAfterAFailedCommand()
        {
            // The only CAL of the step fails with ErrorNotReady.
            this.rig.Reader.FailNext("CAL", SimulatedReader.ErrorNotReady);
            var step = (ExecutableStepBase)this.rig.Creator.CreateAutoCalibrationStep(0, true, new IProtocolStep[] { new LuminometricMeasurementStep { Normal = true } }, true);
            var sentAtEnd = new List<int>();
            // Records the Sent count at each StepEnded.
            step.StepEnded += (s, e) => sentAtEnd.Add(this.rig.Reader.Sent.Count);

            this.Run(step);

            Assert.Equal(new[] { "SET 2 5", "CAL", "SET 3 1 5" }, this.Sent());
            // StepEnded is raised once, after the last command, so the failed CAL neither ends the
            // step early nor skips SET 3.
            Assert.Equal(new[] { this.rig.Reader.Sent.Count }, sentAtEnd);
            Assert.Equal((int)SimulatedReader.ErrorNotReady, Assert.Single(this.rig.StepErrors).StatusCode);
        }

        [Fact]
        public void WaitWithNeitherStartNorWaitSendsNothing()
        {
            // With neither start nor wait set, Map yields no command.
            Assert.Empty(this.rig.Mapper.Map(this.rig.Creator.CreateWaitStep(null, false, false, 1, TimeSpan.FromSeconds(1))));
        }
    }
}
