/*
 * Drives the driver's instrument procedures end to end through ReaderRig against the simulated
 * reader. Each test runs one procedure, then checks three things: the done event the instrument
 * raised, the exact commands the reader received, and what the instrument model holds afterwards.
 * Helpers pick the single done event for a procedure, find the lumino module in the model and
 * build simulator settings with or without the module and its measuring method. The second half
 * makes the simulator fail or refuse a command and checks that the procedure stops there and
 * reports the reader's status.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument.Tests
{
    using System;
    using System.Linq;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.VarioskanFlash.Simulator;
    using Xunit;

    public class ProcedureTests
    {
        /// <summary>
        /// Fixed timestamp for every filter. The expected LFI text formats it, and date assertions
        /// require values set during a run to be later than it.
        /// </summary>
        private static readonly DateTime Stamp = new DateTime(2024, 3, 1, 8, 0, 0);

        /// <summary>
        /// Every filter shares bandwidth 20 and a description containing a space, so the expected
        /// command text shows how that space is sent.
        /// </summary>
        private static FilterDefinition Filter(uint position, uint wavelength) =>
            new FilterDefinition { FilterPosition = position, Wavelength = wavelength, Bandwidth = 20, Description = "Blue filter", TimeStamp = Stamp };

        /// <summary>
        /// Assert.Single fails on no done event and also on two, so a test that runs the same
        /// procedure twice must clear Procedures between the runs.
        /// </summary>
        private static InstrumentProcedureEventArgs Done(ReaderRig rig, InstrumentAsyncProcedures procedure) =>
            Assert.Single(rig.Procedures, p => p.Procedure == procedure && p.IsDone);

        /// <summary>
        /// Single throws unless exactly one module of the model reports LumiSens as its measurement
        /// methods.
        /// </summary>
        private static InstrumentModule LuminoModule(ReaderRig rig) =>
            rig.Instrument.GetInstrument().InstrumentModules.Single(m => m.MeasurementMethods == MeasurementMethods.LumiSens);

        /// <summary>
        /// module decides whether the simulated reader has the lumino module; method false removes
        /// the lumino measuring method from what it reports, so the two can disagree.
        /// </summary>
        private static SimulatorSettings Lumino(bool module, bool method)
        {
            var settings = new SimulatorSettings { LuminoModuleInstalled = module };
            if (!method)
            {
                settings.MeasureMethods.Remove(MeasureMethod.LuminometricUsingLuminoOptics);
            }

            return settings;
        }

        // ---- Lumino, settings and stepper procedures ----

        [Fact]
        public void DefineFiltersDeletesFirstThenAddsAndReadsTheListAgain()
        {
            var rig = new ReaderRig();
            rig.Run(new DefineFiltersProcedure { Added = new[] { Filter(1, 450), Filter(2, 520) } });
            // Without this the first run's done event would still be in the list and Done would
            // see two matches.
            rig.Procedures.Clear();

            // Both old filters are deleted and position 2 is added again with another wavelength,
            // so a single surviving filter shows the deletions ran before the addition and the
            // list was read back.
            rig.Run(new DefineFiltersProcedure { Deleted = new[] { Filter(1, 450), Filter(2, 520) }, Added = new[] { Filter(2, 600) } });

            Assert.False(Done(rig, InstrumentAsyncProcedures.DefineLuminometricFilters).IsError);
            var filter = Assert.Single(LuminoModule(rig).FilterContainers.Single().Filters);
            Assert.Equal((2, 600, "Blue filter"), (filter.Position, filter.Wavelength, filter.Name));
        }

        [Fact]
        public void AlignLuminoModuleSendsPositionFromA1AndSpacingThenReadsPlateMotors()
        {
            var rig = new ReaderRig();

            // The expected LXY pair is A1 times 100 plus eleven and seven spacings: 1438 + 11 ×
            // 900 = 11338 and 1124 + 7 × 900 = 7424, the same far corner Plate96 uses.
            rig.Run(new AlignLuminoModuleProcedure(new PlateTemplate { WellA1PositionX = 14.38m, WellA1PositionY = 11.24m, WellSpacing = 9m }));

            Assert.False(Done(rig, InstrumentAsyncProcedures.AlignLuminoModule).IsError);
            // SkipWhile drops the handshake traffic, so only the commands from LXY on are
            // compared.
            Assert.Equal(new[] { "LXY 11338 7424", "REP 9" }, rig.Reader.Sent.SkipWhile(s => !s.StartsWith("LXY")));
            Assert.True(rig.Instrument.GetInstrument().ExtraSettings.LuminoAlignmentDate > Stamp);
        }

        [Fact]
        public void CalibrateLuminoModuleSavesSerialAndReadsModuleBack()
        {
            var rig = new ReaderRig();

            rig.Run(new CalibrateLuminoModuleProcedure("L9999-01"));

            Assert.False(Done(rig, InstrumentAsyncProcedures.CalibrateLuminoModule).IsError);
            // The order matters: the serial is written with PUT only after LCA and REP 20, then
            // read back with GET before the last two reports are requested.
            Assert.Equal(
                new[] { "LCA", "REP 20", "PUT InstalledLumiSens=L9999-01", "GET InstalledLumiSens", "REP 8", "REP 37" },
                rig.Reader.Sent.SkipWhile(s => s != "LCA"));
            var module = LuminoModule(rig);
            Assert.Equal("L9999-01", module.SerialNumber);
            Assert.True(module.CalibrationDate > Stamp);
        }

        [Fact]
        public void LuminoScalingFactorIsWrittenForLuminescenceAndReadBack()
        {
            var rig = new ReaderRig();

            rig.Run(new LuminoScalingFactorProcedure(1.25f));

            Assert.False(Done(rig, InstrumentAsyncProcedures.SetLuminoScalingFactor).IsError);
            // Writing the factor leaves the simulated reader on the lumino method.
            Assert.Equal(MeasureMethod.LuminometricUsingLuminoOptics, rig.Reader.CurrentMethod);
            Assert.Equal(1.25f, rig.Instrument.GetInstrument().ExtraSettings.LuminoScalingFactory);
        }

        [Fact]
        public void IncubatorSetPointIsSentInTenthsAndKeptInTheModel()
        {
            var rig = new ReaderRig();

            rig.Run(new ExtraDataUpdateProcedure { Procedure = InstrumentAsyncProcedures.UpdateInstrumentTemperature, IncubatorSetTemperature = 375 });

            Assert.False(Done(rig, InstrumentAsyncProcedures.UpdateInstrumentTemperature).IsError);
            // The set point 375 reaches the reader and the model unchanged, with no scaling on
            // either side.
            Assert.Equal(375, rig.Reader.IncubatorSetPoint);
            Assert.Equal(375, rig.Instrument.GetInstrument().IncubatorSetTemperature);
        }

        [Fact]
        public void AutoPrimeSettingIsSent()
        {
            var rig = new ReaderRig();

            rig.Run(new ExtraDataUpdateProcedure { Procedure = InstrumentAsyncProcedures.UpdateInstrumentAutoPrime, AutoPrimeSetting = AutoPrimeVolume.PrimeVol_500ul });

            Assert.False(Done(rig, InstrumentAsyncProcedures.UpdateInstrumentAutoPrime).IsError);
            // The reader holds the enum's numeric value, the model the enum itself.
            Assert.Equal((uint)AutoPrimeVolume.PrimeVol_500ul, rig.Reader.AutoPrimeVolume);
            Assert.Equal(AutoPrimeVolume.PrimeVol_500ul, rig.Instrument.GetInstrument().AutoPrimeSetting);
        }

        [Fact]
        public void PositionStepperSendsStepperAndPosition()
        {
            var rig = new ReaderRig();

            rig.Run(new PositionStepperProcedure { Stepper = 2, Pos = 500 });

            Assert.False(Done(rig, InstrumentAsyncProcedures.PositionStepper).IsError);
            // Stepper number then position, as the last command after the handshake.
            Assert.Equal("POS 2 500", rig.Reader.Sent.Last());
        }

        // ---- Failures and refusals ----

        [Fact]
        public void FailingFilterCommandEndsTheProcedureAndDropsTheRest()
        {
            var rig = new ReaderRig();
            // FailNext makes the simulator answer the next LFI with that error.
            rig.Reader.FailNext("LFI", SimulatedReader.ErrorBadParameter);

            rig.Run(new DefineFiltersProcedure { Added = new[] { Filter(1, 450), Filter(2, 520) } });

            var done = Done(rig, InstrumentAsyncProcedures.DefineLuminometricFilters);
            // Status 2 is the ErrorBadParameter code the reader returned.
            Assert.Equal((true, 2), (done.IsError, done.StatusCode));
            // The failing first filter is the last command sent, so the second filter is never
            // sent; the space in the description goes out as & and Stamp as day.month.year
            // followed by the time.
            Assert.Equal("LFI 1 450 20 Blue&filter 01.03.2024 08:00:00", rig.Reader.Sent.Last());
        }

        [Fact]
        public void AlignWithoutLuminoModuleSendsNothingAndEndsAtOnce()
        {
            var rig = new ReaderRig(Lumino(false, false));
            // Taken after the handshake, so only the procedure's own traffic could change the
            // count.
            var sent = rig.Reader.Sent.Count;

            rig.Run(new AlignLuminoModuleProcedure(new PlateTemplate { WellA1PositionX = 14.38m, WellA1PositionY = 11.24m, WellSpacing = 9m }));

            // With no module the procedure ends without error and without sending anything.
            Assert.False(Done(rig, InstrumentAsyncProcedures.AlignLuminoModule).IsError);
            Assert.Equal(sent, rig.Reader.Sent.Count);
        }

        [Theory]
        [InlineData(false, true, null, 32)]  // the reader refuses LCA without the module
        [InlineData(true, false, null, 32)]  // the methods read again after LCA lack the module
        [InlineData(true, true, "REP", 5)]   // reading the methods again fails
        public void CalibrationEndsWithTheFirstErrorAndItsMessageAndSavesNoSerial(bool module, bool method, string failing, int status)
        {
            var rig = new ReaderRig(Lumino(module, method));
            // Only the third row injects a failure; the first two get status 32 from the module
            // setup alone.
            if (failing != null)
            {
                rig.Reader.FailNext(failing, (uint)status);
            }

            rig.Run(new CalibrateLuminoModuleProcedure("L9999-01"));

            var done = Done(rig, InstrumentAsyncProcedures.CalibrateLuminoModule);
            Assert.Equal((true, status), (done.IsError, done.StatusCode));
            // The done message equals what GetErrorMessage gives for that status as an error with
            // no warning.
            Assert.Equal(rig.Instrument.GetErrorMessage(status, true, false), done.Message);
            // No PUT in any row: the serial is written only after every earlier command succeeded.
            Assert.DoesNotContain(rig.Reader.Sent, s => s.StartsWith("PUT"));
        }

        [Fact]
        public void RefusedScalingFactorLeavesTheReadBackValueInTheModel()
        {
            var rig = new ReaderRig();
            rig.Reader.FailNext("PAR", SimulatedReader.ErrorBadParameter);

            rig.Run(new LuminoScalingFactorProcedure(1.25f));

            // The model ends at 1 rather than the requested 1.25, so after the refused PAR it
            // holds what was read back, not the request.
            Assert.Equal(1f, rig.Instrument.GetInstrument().ExtraSettings.LuminoScalingFactory);
        }
    }
}
