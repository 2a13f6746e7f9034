/*
 * xUnit tests of dispensing on a simulated reader with tray code 3. They cover dispense steps
 * alone and inside a kinetic loop, the prime, empty, wash, speed and configuration procedures,
 * pre-execution checks, and the error for a dispenser the reader lacks. xUnit creates a new class
 * instance for each test, so every test gets a fresh rig and primed volumes never carry over
 * between tests. SentAfter captures only the lines sent during one action, and Done picks the last
 * finished procedure.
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
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Simulator;
    using Xunit;

    public class DispensingTests
    {
        private readonly ReaderRig rig = new ReaderRig(new SimulatorSettings { PlateTrayCode = 3 });

        /// <summary>
        /// Last throws InvalidOperationException if no procedure has finished yet.
        /// </summary>
        private InstrumentProcedureEventArgs Done => this.rig.Procedures.Last(p => p.IsDone);

        private List<string> SentAfter(Action action)
        {
            int count = this.rig.Reader.Sent.Count;
            action();
            return this.rig.Reader.Sent.Skip(count).ToList();
        }

        /// <summary>
        /// Sets a layout of columns 0 and 1 in row 0, the order and the dispenser parameters before
        /// the plate-in step runs. Steps built afterwards therefore see all three.
        /// </summary>
        private void PrepareSteps()
        {
            this.rig.Creator.SetLayout(ReaderRig.Plate96(new Point2D(0, 0), new Point2D(1, 0)));
            this.rig.Creator.SetMeasurementOrder((int)MovementType.LeftRightTopDown);
            this.rig.Creator.SetDispenserParameters(this.rig.Instrument.GetDispenserParameters(), this.rig.Instrument.AutoPrimeSetting);
            this.rig.Run(this.rig.Creator.CreatePlateInStep(0));
        }

        private void Prime(uint dispenser, uint volume)
        {
            // Primes a single dispenser with a single volume at high speed.
            this.rig.Run(new PrimeProcedure { Dispensers = new[] { new KeyValuePair<uint, uint>(dispenser, volume) }, Speed = DispensingSpeedSelection.High });
        }

        // ---- Dispense step and dispenser procedures ----

        [Fact]
        public void DispenseStepDispensesIntoEachSelectedWell()
        {
            this.PrepareSteps();
            var dispense = new DispenseStep { Dispenser = 1, Volume = 50, PrimeTip = true };

            var sent = this.SentAfter(() => this.rig.Run(this.rig.Creator.CreateExecutableStep(dispense, 0)));

            Assert.Contains("DIS 1 50", sent);
            Assert.Empty(this.rig.StepErrors);
            // One record per well in the layout, columns 0 and 1, is tagged with the dispense
            // step's Id.
            Assert.Equal(new[] { 0, 1 }, this.rig.Results.Where(r => r.StepID == dispense.Id).Select(r => r.WellX));
        }

        [Fact]
        public void DispenseAndMeasureInKineticLoopMatchesEachDispensingEndToItsStep()
        {
            this.PrepareSteps();
            var absorbance = new PhotometricMultiWavelengthMeasurementStep();
            absorbance.Wavelengths.Add(new SingleWavelength { Wavelength = 450 });
            var loop = new KineticLoopStep { LoopCount = 2, IterationInterval = TimeSpan.FromSeconds(10) };
            // Passing the second dispense first shows that the DME line lists the first step's
            // values first, not in array order.
            var second = new DispenseStep { Dispenser = 2, Volume = 30, MeasurementIteration = 2, IsInKineticLoop = true };
            var first = new DispenseStep { Dispenser = 1, Volume = 50, MeasurementIteration = 1, IsInKineticLoop = true, PrimeTip = true };

            var step = this.rig.Creator.CreateExecutableLoopStep(absorbance, 0, loop, null, new[] { second, first });
            var iterations = new List<int>();
            step.StepIterationChanged += (s, e) => iterations.Add(e.Iteration);

            var sent = this.SentAfter(() => this.rig.Run(step));

            Assert.Contains("DME 1 50 1 2 30 2", sent);
            Assert.Equal(new[] { 0, 1, -1 }, iterations); // dispensing-end lines move no loop
            Assert.Empty(this.rig.StepErrors);
            // Dispense records carry value 0, and they come in first-then-second order, both at
            // WellX 1.
            var dispensed = this.rig.Results.Where(r => r.MeasurementValue == 0).ToList();
            Assert.Equal(new[] { first.Id, second.Id }, dispensed.Select(r => r.StepID));
            Assert.Equal(new[] { 1, 1 }, dispensed.Select(r => r.WellX));
            // Two wells times two loop iterations at one wavelength gives the 4 absorbance
            // records.
            Assert.Equal(4, this.rig.Results.Count(r => r.StepID == absorbance.Id));
        }

        /// <summary>
        /// The syringe size picks the speed line. Turning PrimeTip off changes only the SET 6 line.
        /// Skip(3) passes over the first three lines the step sends.
        /// </summary>
        [Theory]
        [InlineData(1000u, true, "SET 6 1", "SET 7 1 8 150 750 750 375")]
        [InlineData(5000u, true, "SET 6 5", "SET 7 1 8 30 150 150 75")]
        [InlineData(5000u, false, "SET 6 0", "SET 7 1 8 30 150 150 75")]
        public void DispenseStepSetsTipPrimingAndSpeedFromTheSyringe(uint syringe, bool primeTip, string autoPrime, string speed)
        {
            this.PrepareSteps();
            var dispenser = new DispenserParameters(1, 5, 10, 100, 100, 10, syringe, 1, InstrumentTipPosition.AbovePlate, 0, DateTime.Now);
            this.rig.Creator.SetDispenserParameters(new[] { dispenser }, AutoPrimeVolume.PrimeVol_150ul);
            var dispense = new DispenseStep { Dispenser = 1, Volume = 50, PrimeTip = primeTip };

            var sent = this.SentAfter(() => this.rig.Run(this.rig.Creator.CreateExecutableStep(dispense, 0)));

            Assert.Equal(new[] { autoPrime, speed, "DIS 1 50" }, sent.Skip(3));
        }

        /// <summary>
        /// With MeasurementIteration 2, iteration 1 yields a step and iteration 0 yields null.
        /// </summary>
        [Theory]
        [InlineData(0u, false)]
        [InlineData(1u, true)]
        public void DispenseStepInKineticLoopIsBuiltOnlyForItsIteration(uint currentIteration, bool built)
        {
            // No plate-in step is needed here, because the test only builds the step and never
            // runs it.
            this.rig.Creator.SetLayout(ReaderRig.Plate96(new Point2D(0, 0)));
            this.rig.Creator.SetMeasurementOrder((int)MovementType.LeftRightTopDown);
            var dispense = new DispenseStep { Dispenser = 1, Volume = 50, MeasurementIteration = 2, IsInKineticLoop = true };

            Assert.Equal(built, this.rig.Creator.CreateExecutableStep(dispense, 0, currentIteration) != null);
        }

        [Fact]
        public void PrimeFillsTheDispenserAtTheChosenSpeed()
        {
            // Priming sends SET 5 1 and a speed line before PRI, and the reader then holds 500 in
            // dispenser 1.
            var sent = this.SentAfter(() => this.Prime(1, 500));

            Assert.Equal(new[] { "SET 5 1", "SET 7 1 12 48 240 150 120", "PRI 1 500" }, sent);
            Assert.Equal(500u, this.rig.Reader.PrimedVolume(1));
            Assert.False(this.Done.IsError);
        }

        [Theory]
        [InlineData(true, new[] { "SET 7 1 5 10 60 100 10", "EMP 1 0" })]
        [InlineData(false, new[] { "EMP 1 0" })]
        public void EmptySetsTheSpeedOnlyWhenOneIsGiven(bool withSpeed, string[] expected)
        {
            // Priming first gives the empty procedure a filled dispenser; the volume 0 in the pair
            // still empties it completely.
            this.Prime(1, 500);
            // A null speed leaves out the SET 7 line, which the second case expects.
            var empty = new EmptyProcedure { Dispensers = new[] { new KeyValuePair<uint, uint>(1, 0) }, Speed = withSpeed ? DispensingSpeedSelection.Low : (DispensingSpeedSelection?)null };

            var sent = this.SentAfter(() => this.rig.Run(empty));

            Assert.Equal(expected, sent);
            Assert.Equal(0u, this.rig.Reader.PrimedVolume(1));
            Assert.Equal(InstrumentAsyncProcedures.Empty, this.Done.Procedure);
            Assert.False(this.Done.IsError);
        }

        [Fact]
        public void WashSendsCyclesAndSoakTimeInCentiseconds()
        {
            // Each dispenser gets its own WSH line with the same cycle count and soak time.
            var sent = this.SentAfter(() => this.rig.Run(new WashProcedure(new uint[] { 1, 2 }, 3, 2)));

            Assert.Equal(new[] { "WSH 1 3 12000", "WSH 2 3 12000" }, sent);
            Assert.False(this.Done.IsError);
        }

        [Fact]
        public void SetDispenserSpeedSkipsDispensersWithoutParameters()
        {
            // Dispenser 3 has no stored parameters and is skipped without an error, so only
            // dispenser 1 gets a speed line.
            var sent = this.SentAfter(() => this.rig.Run(new DispenserSpeedProcedure { Dispensers = new uint[] { 3, 1 }, Speed = DispensingSpeedSelection.Low }));

            Assert.Equal(new[] { "SET 7 1 5 10 60 100 10" }, sent);
            Assert.False(this.Done.IsError);
        }

        [Fact]
        public void UpdateDispenserConfigurationReadsTheDispenserReportAgain()
        {
            var conf = new DispenserConfigurations { Dispenser = 2, SetSyringeSize = true, SyringeSize = 1000, SetTipType = true, TipType = 2, SetPullbackVolume = true, PullbackVolume = 20 };

            var sent = this.SentAfter(() => this.rig.Run(new UpdateDispenserConfigurationProcedure(new List<DispenserConfigurations> { conf })));

            // The PAR line is followed by REP 1, and the re-read parameters hold the new values.
            // The count staying at 2 shows the update replaced dispenser 2 rather than adding a
            // copy.
            Assert.Equal(new[] { "PAR 1 2 0 0 0 0 0 1000 2 0 20", "REP 1" }, sent);
            var stored = this.rig.Instrument.GetDispenserParameters().Single(d => d.Dispenser == 2);
            Assert.Equal(new uint[] { 1000, 2, 20 }, new[] { stored.SyringeSize, stored.TipType, stored.PullBackVolume });
            Assert.Equal(2, this.rig.Instrument.GetDispenserParameters().Count());
            Assert.False(this.Done.IsError);
        }

        [Fact]
        public void UpdateDispenserConfigurationThatSendsNothingKeepsTheDispensers()
        {
            // Dispenser 3 is unknown, so nothing is sent and the stored dispensers 1 and 2 stay as
            // they were.
            var conf = new DispenserConfigurations { Dispenser = 3, SetSyringeSize = true, SyringeSize = 1000 };

            var sent = this.SentAfter(() => this.rig.Run(new UpdateDispenserConfigurationProcedure(new List<DispenserConfigurations> { conf })));

            Assert.Empty(sent);
            Assert.Equal(new uint[] { 1, 2 }, this.rig.Instrument.GetDispenserParameters().Select(d => d.Dispenser).OrderBy(d => d));
        }

        [Fact]
        public void PreExecutionChecksAskEachRequestAndUpdateTheInstrument()
        {
            // Priming, defining a filter and then clearing the instrument's copies means each
            // value asserted below can only come from the check's own replies.
            this.Prime(2, 300);
            var filter = new FilterDefinition { FilterPosition = 1, Wavelength = 450, Bandwidth = 20, Description = "Blue", TimeStamp = new DateTime(2024, 2, 1) };
            this.rig.Run(new DefineFiltersProcedure { Added = new[] { filter } });
            this.rig.Instrument.ClearFilters();
            this.rig.Instrument.ReportGenerator.ClearMeasurementParamsDynRangeVoltagesLumiSens();
            this.rig.Instrument.ReportGenerator.ClearTemperatureDataElements();
            var request = new PreExecutionCheckRequest
            {
                AskMeasurementMethods = true,
                CheckPlateSensing = true,
                SetPlateMoveParameters = true,
                PlateAcceleration = 5,
                SettleDelay = 20,
                AskTrayCode = true,
                AskLuminoModuleReport = true,
                AskLuminoFilters = true,
                AskDispenserReport = true,
                AskPrimedDispensers = true,
                AskTemperature = true,
            };

            var sent = this.SentAfter(() => this.rig.Run(new PreExecutionCheckProcedure { Request = request }));

            // Each request flag adds its line or lines, and the expected list fixes the order in
            // which they go out.
            Assert.Equal(new[] { "REP 20", "SET 5 1", "SET 1 5 100 20", "PIN", "TRA", "REP 37", "REP 8", "REP 1", "REP 31", "TEM" }, sent);
            var instrument = this.rig.Instrument;
            Assert.Equal(this.rig.Reader.Settings.MeasureMethods, instrument.MeasurementMethods);
            Assert.True(instrument.IsPlateIn);
            Assert.Equal(3u, instrument.PlateTrayCode);
            Assert.Equal("500", instrument.ReportGenerator.MeasurementParamsDynRangeVoltagesLumiSens[InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.LowVoltage]);
            Assert.Equal(450, instrument.Filters.Single().Wavelength);
            Assert.Equal(new uint[] { 1, 2 }, instrument.GetDispenserParameters().Select(d => d.Dispenser).OrderBy(d => d));
            Assert.Equal(new uint[] { 2 }, instrument.GetPrimedDispensers());
            Assert.Equal(250u, instrument.ReportGenerator.TemperatureDataElements[InstrumentCmdParser.TemperatureElements.TrayTemperature].Temperature);
            Assert.False(this.Done.IsError);
        }

        // ---- Error path ----

        [Fact]
        public void PrimingADispenserThatIsNotInstalledEndsWithItsError()
        {
            // The instrument still holds parameters of a dispenser the reader does not have.
            this.rig.Instrument.AddDispenser(3, 5, 10, 100, 100, 10, 5000, 1, InstrumentTipPosition.AbovePlate, 0, DateTime.Now);

            // No PRI line goes out, and the reader's no-such-dispenser status and message end the
            // procedure as an error.
            var sent = this.SentAfter(() => this.Prime(3, 500));

            Assert.DoesNotContain("PRI 3 500", sent);
            Assert.True(this.Done.IsError);
            Assert.Equal((int)SimulatedReader.ErrorNoSuchDispenser, this.Done.StatusCode);
            Assert.EndsWith("Dispenser not installed.", this.Done.Message);
        }
    }
}
