/*
 * Runs whole measurement steps through ReaderRig, whose Creator builds executable steps and whose
 * simulated Reader records every command line sent and answers with values from plate-data.txt.
 * Each test sets a layout, runs the plate-in step, runs one step, then checks the results (well,
 * point, wavelengths, iteration, value), the iteration notifications, the step errors or the exact
 * lines sent. Expected values are recomputed from the same data file through Expected, so the
 * tests hold for any numbers in the file as long as its rows and columns cover the wells used.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;
    using Xunit;

    public class MeasurementTests
    {
        /// <summary>
        /// Points are (column, row) and Plate is indexed [Y][X], so the data file needs at least 7
        /// rows and 6 columns for the well at (5, 6).
        /// </summary>
        private static readonly Point2D[] Wells = { new Point2D(0, 0), new Point2D(2, 1), new Point2D(5, 6) };

        /// <summary>The plate data file the simulated reader reads, [row][column].</summary>
        private static readonly double[][] Plate = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "plate-data.txt"))
            .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"))
            .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
            .ToArray();

        /// <summary>The reader's value for a well (SimulatedReader.Measure): well value times wavelength / 1000 (the well value when none), plus 1 % per kinetic round.</summary>
        private static double Expected(Point2D well, int wavelength, int round = 0)
        {
            var value = Plate[well.Y][well.X];
            // Wavelength 0 means none and gives the bare well value; for example a well value of
            // 2.0 at 405 in round 1 gives 2.0 × 0.405 × 1.01 = 0.8181.
            return (wavelength == 0 ? value : value * wavelength / 1000.0) * (1 + (0.01 * round));
        }

        private static ReaderRig PlateIn(VarioPlateLayoutData layout = null)
        {
            var rig = new ReaderRig();
            // Defaults to the three Wells and sets left-right, top-down order, which visits them
            // in the order of the array; AssertPerWell relies on that order when it zips expected
            // values against results.
            rig.Creator.SetLayout(layout ?? ReaderRig.Plate96(Wells));
            rig.Creator.SetMeasurementOrder((int)MovementType.LeftRightTopDown);
            // Every measuring test starts from a plated-in rig, because the measurement steps are
            // run only after this plate-in step.
            rig.Run(rig.Creator.CreatePlateInStep(0));
            return rig;
        }

        private static ReaderRig Measure(IProtocolStep step, ReaderRig rig = null)
        {
            // A rig passed in keeps filters and layout already set on it; any step error fails the
            // test at once, so tests that expect errors call rig.Run themselves.
            rig = rig ?? PlateIn();
            rig.Run(rig.Creator.CreateExecutableStep(step, 0));
            Assert.Empty(rig.StepErrors);
            return rig;
        }

        /// <summary>
        /// One result per well, then per channel i (excitation[i], emission[i]), with the reader's
        /// value for the wavelength valueAt[i].
        /// </summary>
        private static void AssertPerWell(IProtocolStep step, ReaderRig rig, int[] excitation, int[] emission, int[] valueAt)
        {
            // Expected results go well by well and, within a well, channel by channel; two
            // channels and three wells give six, ordered well0/ch0, well0/ch1, well1/ch0 and so
            // on.
            var expected = Wells.SelectMany(w => excitation.Select((ex, i) => (w, ex, em: emission[i], at: valueAt[i]))).ToList();
            // The count is checked first because Zip stops at the shorter list and would hide
            // extra or missing results.
            Assert.Equal(expected.Count, rig.Results.Count);
            foreach (var (e, m) in expected.Zip(rig.Results))
            {
                // Point offsets and iteration are all 0 because these steps are single-point and
                // not looped.
                Assert.Equal((e.w.X, e.w.Y, 0, 0, e.ex, e.em, 0), (m.WellX, m.WellY, m.WellPointX, m.WellPointY, m.ExcitationWavelength, m.EmissionWavelength, m.Iteration));
                // Five decimals of precision absorb floating-point differences in the scaled
                // value.
                Assert.Equal(Expected(e.w, e.at), m.MeasurementValue, 5);
                Assert.Equal((step.Id, false), (m.StepID, m.Saturation));
            }
        }

        // ---- Each measurement family ----

        [Fact]
        public void AbsorbanceAtSeveralWavelengthsGivesEachWellAtEach()
        {
            var step = new PhotometricMultiWavelengthMeasurementStep();
            step.Wavelengths.Add(new SingleWavelength { Wavelength = 405 });
            step.Wavelengths.Add(new SingleWavelength { Wavelength = 620 });
            // Absorbance results carry the wavelength as excitation and 0 as emission.
            AssertPerWell(step, Measure(step), new[] { 405, 620 }, new[] { 0, 0 }, new[] { 405, 620 });
        }

        [Fact]
        public void AbsorbanceSpectrumGivesEachWellAtEachStep()
        {
            var step = new PhotometricSpectrumMeasurementStep { StartWavelength = 400, EndWavelength = 440, StepSize = 20 };
            // The range includes both ends: 400 to 440 in steps of 20 gives 400, 420 and 440.
            AssertPerWell(step, Measure(step), new[] { 400, 420, 440 }, new[] { 0, 0, 0 }, new[] { 400, 420, 440 });
        }

        [Theory]
        [InlineData(ReadingType.Top, MeasureMethod.FluorometricAbovePlate)]
        [InlineData(ReadingType.Bottom, MeasureMethod.FluorometricBelowPlate)]
        public void FluorescenceAtPairsReadsTopOrBottom(ReadingType reading, MeasureMethod method)
        {
            var step = new FluorometricMultiWLMeasurementStep { Reading = reading };
            step.Wavelengths.Add(new ExEmWavelength { ExcitationWavelength = 485, EmissionWavelength = 535 });
            step.Wavelengths.Add(new ExEmWavelength { ExcitationWavelength = 544, EmissionWavelength = 590 });
            var rig = Measure(step);
            // The Reading setting alone decides between above-plate and below-plate fluorescence,
            // which is seen through the reader's current method.
            Assert.Equal(method, rig.Reader.CurrentMethod);
            AssertPerWell(step, rig, new[] { 485, 544 }, new[] { 535, 590 }, new[] { 485, 544 });
        }

        [Theory]
        [InlineData(WavelengthType.Excitation)]
        [InlineData(WavelengthType.Emission)]
        public void FluorescenceSpectrumKeepsTheSideFixedWavelengthTypeNamesAndScansTheOther(WavelengthType fixedType)
        {
            var step = new FluorometricSpectrumMeasurementStep { FixedWavelengthType = fixedType, FixedWavelength = 600, StartWavelength = 400, EndWavelength = 420, StepSize = 10 };
            var scan = new[] { 400, 410, 420 };
            var fixedSide = new[] { 600, 600, 600 };
            var ex = fixedType == WavelengthType.Excitation ? fixedSide : scan;
            // The fixed side is 600 in every result while the other side scans 400, 410 and 420;
            // the expected value always follows the excitation wavelength, whichever side is
            // fixed.
            AssertPerWell(step, Measure(step), ex, fixedType == WavelengthType.Excitation ? scan : fixedSide, ex);
        }

        [Fact]
        public void LuminescenceThroughLuminoFiltersGivesEachWellPerFilter()
        {
            var rig = PlateIn();
            // Filters are defined on the reader at positions 1 and 3 before the step refers to
            // them by position, and the same rig is passed to Measure so the definitions stay.
            rig.Run(new DefineFiltersProcedure
            {
                Added = new[]
                {
                    new FilterDefinition { FilterPosition = 1, Wavelength = 460, Bandwidth = 20, Description = "blue", TimeStamp = new DateTime(2024, 1, 1) },
                    new FilterDefinition { FilterPosition = 3, Wavelength = 550, Bandwidth = 20, Description = "green", TimeStamp = new DateTime(2024, 1, 1) },
                }
            });
            var step = new LuminometricMeasurementStep();
            step.Filters.Add(new LuminoFilter { FilterPosition = 1, Wavelength = 460 });
            step.Filters.Add(new LuminoFilter { FilterPosition = 3, Wavelength = 550 });
            Measure(step, rig);
            Assert.Equal(MeasureMethod.LuminometricUsingLuminoOptics, rig.Reader.CurrentMethod);
            // Results carry 0 excitation and the filter wavelength as emission, and the value
            // follows that emission wavelength.
            AssertPerWell(step, rig, new[] { 0, 0 }, new[] { 460, 550 }, new[] { 460, 550 });
        }

        [Fact]
        public void LuminescenceWithoutFiltersUsesTheFastMethodAtItsWavelengths()
        {
            var step = new LuminometricMeasurementStep();
            // A wavelength of 0 is accepted and, per Expected, gives the bare well value.
            step.Wavelengths.Add(new SingleWavelength { Wavelength = 0 });
            step.Wavelengths.Add(new SingleWavelength { Wavelength = 520 });
            var rig = Measure(step);
            Assert.Equal(MeasureMethod.LuminometricUsingFluoroEmissionOptics, rig.Reader.CurrentMethod);
            // With a wavelength list and no filters, the method switches to the fluorometric
            // emission optics.
            AssertPerWell(step, rig, new[] { 0, 0 }, new[] { 0, 520 }, new[] { 0, 520 });
        }

        [Fact]
        public void LuminescenceSpectrumGivesEachWellAtEachStep()
        {
            var step = new LuminometricSpectrumMeasurementStep { StartWavelength = 500, EndWavelength = 520, StepSize = 10 };
            AssertPerWell(step, Measure(step), new[] { 0, 0, 0 }, new[] { 500, 510, 520 }, new[] { 500, 510, 520 });
        }

        [Fact]
        public void TrfAtPairsGivesEachWellPerPair()
        {
            var step = new TRFMultiWLMeasurementStep();
            step.Wavelengths.Add(new ExEmWavelength { ExcitationWavelength = 320, EmissionWavelength = 615, Delay = 400, Integration = 1000 });
            step.Wavelengths.Add(new ExEmWavelength { ExcitationWavelength = 340, EmissionWavelength = 665, Delay = 100, Integration = 400 });
            var rig = Measure(step);
            Assert.Equal(MeasureMethod.TRF_AbovePlate, rig.Reader.CurrentMethod);
            // Delay and integration differ per pair but do not enter the values, which follow the
            // excitation wavelength.
            AssertPerWell(step, rig, new[] { 320, 340 }, new[] { 615, 665 }, new[] { 320, 340 });
        }

        [Fact]
        public void TrfSpectrumGivesEachWellAtEachStep()
        {
            var step = new TRFSpectrumMeasurementStep { FixedWavelengthType = WavelengthType.Emission, FixedWavelength = 615, StartWavelength = 320, EndWavelength = 340, StepSize = 10, Delay = 400, Integration = 1000 };
            // With the emission fixed at 615, the excitation scans 320 to 340 and carries the
            // value.
            AssertPerWell(step, Measure(step), new[] { 320, 330, 340 }, new[] { 615, 615, 615 }, new[] { 320, 330, 340 });
        }

        /// <summary>
        /// Kinetic loop, well loop, and both, run by the instrument: every result carries its
        /// kinetic round, and the notifications (K kinetic / W well loop change, iteration / well
        /// loop iteration) follow the blocks and rounds, closed with -1 at the end.
        /// </summary>
        [Theory]
        [InlineData(2, 0, "K0/ K1/ K-1/-1")]
        [InlineData(0, 2, "W0/0 W0/1 W0/-1")]
        [InlineData(2, 2, "W0/0 K0/0 K1/0 W0/1 K0/1 K1/1 K-1/-1 W0/-1")]
        public void LoopsRunByTheInstrumentGiveIterationsAndNotifications(int rounds, int blockSize, string notifications)
        {
            // Three wells in one row, so blocks of 2 split them into {(0,0), (1,0)} and {(2,0)}.
            var wells = new[] { new Point2D(0, 0), new Point2D(1, 0), new Point2D(2, 0) };
            var rig = PlateIn(ReaderRig.Plate96(wells));
            var step = new PhotometricMultiWavelengthMeasurementStep();
            step.Wavelengths.Add(new SingleWavelength { Wavelength = 405 });
            // Zero rounds or a zero block size means that loop step is passed as null, not as a
            // loop of count 0.
            var kinetic = rounds > 0 ? new KineticLoopStep { LoopCount = rounds, IterationInterval = TimeSpan.FromSeconds(1) } : null;
            var executable = rig.Creator.CreateExecutableLoopStep(step, 0, kinetic, blockSize > 0 ? new WellLoopStep { WellCount = blockSize } : null);
            var notes = new List<string>();
            executable.StepIterationChanged += (s, e) =>
                notes.Add((e.IsKineticIterationChanged ? "K" : string.Empty) + (e.IsWellLoopIterationChanged ? "W" : string.Empty) + e.Iteration + "/" + e.WellLoopIteration);
            rig.Run(executable);

            Assert.Empty(rig.StepErrors);
            var blocks = wells.Select((w, i) => (w, block: blockSize > 0 ? i / blockSize : 0));
            // Blocks, then rounds, then wells of the block: with 2 rounds and blocks of 2 this
            // gives (0,0)k0, (1,0)k0, (0,0)k1, (1,0)k1, (2,0)k0, (2,0)k1; Math.Max turns an
            // unlooped run into a single round 0.
            var expected = blocks.GroupBy(b => b.block).SelectMany(g => Enumerable.Range(0, Math.Max(1, rounds)).SelectMany(k => g.Select(b => (b.w, k)))).ToList();
            Assert.Equal(expected.Select(e => (e.w.X, e.w.Y, e.k)), rig.Results.Select(m => (m.WellX, m.WellY, m.Iteration)));
            // Values include the 1 % rise per kinetic round and are rounded to five places on both
            // sides before the sequences are compared.
            Assert.Equal(expected.Select(e => Math.Round(Expected(e.w, 405, e.k), 5)), rig.Results.Select(m => Math.Round(m.MeasurementValue, 5)));
            // The notification strings are compared whole, so any extra, missing or reordered
            // event fails.
            Assert.Equal(notifications, string.Join(" ", notes));
        }

        [Theory]
        [InlineData(StepType.Absorbance)]
        [InlineData(StepType.FluorescenceMultiWavelength)]
        [InlineData(StepType.Luminescence)]
        [InlineData(StepType.TimeResolvedFluorescence)]
        public void TooLongWavelengthListIsRefusedBeforeAnythingIsSent(StepType type)
        {
            // Ninety wavelengths from 300 to 389 for each family; TRF gets only the first 50 pairs
            // and must still be refused.
            var many = Enumerable.Range(0, 90).Select(i => 300 + i).ToList();
            var pairs = many.Select(w => new ExEmWavelength { ExcitationWavelength = w, EmissionWavelength = w + 100, Delay = 10, Integration = 10 }).ToList();
            IProtocolStep step = type switch
            {
                StepType.Absorbance => new PhotometricMultiWavelengthMeasurementStep { Wavelengths = many.Select(w => new SingleWavelength { Wavelength = w }).ToList() },
                StepType.FluorescenceMultiWavelength => new FluorometricMultiWLMeasurementStep { Wavelengths = pairs },
                StepType.Luminescence => new LuminometricMeasurementStep { Wavelengths = many.Select(w => new SingleWavelength { Wavelength = w }).ToList() },
                _ => new TRFMultiWLMeasurementStep { Wavelengths = pairs.Take(50).ToList() },
            };
            var rig = PlateIn();
            var sent = rig.Reader.Sent.Count;
            Assert.Throws<ArgumentOutOfRangeException>(() => rig.Run(rig.Creator.CreateExecutableStep(step, 0)));
            // The sent count taken before must be unchanged, showing that the refusal comes before
            // any line reaches the reader.
            Assert.Equal(sent, rig.Reader.Sent.Count);
        }

        // ---- Loops, statuses and command details ----

        /// <summary>
        /// A step run again after its last well block was partial (3 wells in blocks of 2) counts
        /// its well loop from iteration 0 again.
        /// </summary>
        [Fact]
        public void WellLoopRunAgainAfterAPartialBlockStartsAtIterationZero()
        {
            var rig = PlateIn(ReaderRig.Plate96(new Point2D(0, 0), new Point2D(1, 0), new Point2D(2, 0)));
            var step = new PhotometricMultiWavelengthMeasurementStep();
            step.Wavelengths.Add(new SingleWavelength { Wavelength = 405 });
            var executable = rig.Creator.CreateExecutableLoopStep(step, 0, null, new WellLoopStep { WellCount = 2 });
            var notes = new List<int?>();
            executable.StepIterationChanged += (s, e) => notes.Add(e.WellLoopIteration);
            rig.Run(executable);
            // The same executable runs twice; the second run must count 0, 1, -1 again rather than
            // continue on from the partial block.
            rig.Run(executable);
            Assert.Equal(new int?[] { 0, 1, -1, 0, 1, -1 }, notes);
        }

        /// <summary>
        /// An error status ends the step with its error and no result; a warning status is no
        /// error and the results stand.
        /// </summary>
        [Theory]
        [InlineData(5u, true)]
        [InlineData(105u, false)]
        public void MeasureStatusDecidesBetweenStepErrorAndResults(uint status, bool isError)
        {
            var step = new PhotometricMultiWavelengthMeasurementStep();
            step.Wavelengths.Add(new SingleWavelength { Wavelength = 405 });
            var rig = PlateIn();
            var executable = rig.Creator.CreateExecutableStep(step, 0);
            // FailNext makes the reader answer the next MEA with this status; 5 is below 100 and
            // so an error, 105 is a warning.
            rig.Reader.FailNext("MEA", status);
            rig.Run(executable);
            Assert.Equal(isError ? new[] { (int)status } : new int[0], rig.StepErrors.Select(e => e.StatusCode));
            Assert.Equal(isError ? 0 : Wells.Length, rig.Results.Count);
            // IsExecuted is true in both cases, so an error status still ends the step as
            // executed.
            Assert.True(executable.IsExecuted);
        }

        /// <summary>
        /// The chosen points of a multipoint grid each give a result of their well, at their
        /// offset from the well centre (6.4 mm over 2 points: 320 units apart, +-1600 um).
        /// Absorbance and fluorescence place the points each through their own code.
        /// </summary>
        [Theory]
        [InlineData(StepType.Absorbance)]
        [InlineData(StepType.FluorescenceMultiWavelength)]
        public void MultipointGivesEachChosenPointOfTheWell(StepType type)
        {
            var layout = ReaderRig.Plate96(new Point2D(2, 1));
            // One well at (2, 1) with a grid of 2 points across its diameter.
            layout.PlateDimensions.WellDiameterPointCount = 2;
            var rig = PlateIn(layout);
            // The unset entry at [1, 1] is the point at (+1600, +1600), so three results come
            // back, first row first.
            var grid = new bool[,] { { true, true }, { true, false } };
            MeasurementStep step;
            if (type == StepType.Absorbance)
            {
                step = new PhotometricMultiWavelengthMeasurementStep { Wavelengths = { new SingleWavelength { Wavelength = 500 } } };
            }
            else
            {
                step = new FluorometricMultiWLMeasurementStep { Wavelengths = { new ExEmWavelength { ExcitationWavelength = 500, EmissionWavelength = 600 } } };
            }

            step.IsMultipoint = true;
            step.WellPointGrids.Add(grid);
            Measure(step, rig);
            // The exact PLA line sent for this layout is pinned, so any change to its fields fails
            // here.
            Assert.Contains("PLA 1438 1124 11338 7424 12 8 2 2 320 0", rig.Reader.Sent);
            Assert.Equal(new[] { (-1600, -1600), (1600, -1600), (-1600, 1600) }, rig.Results.Select(m => (m.WellPointX, m.WellPointY)));
            // Every point returns the same well value, because Expected depends only on the well
            // and the wavelength.
            Assert.All(rig.Results, m => Assert.Equal((2, 1, Expected(new Point2D(2, 1), 500)), (m.WellX, m.WellY, Math.Round(m.MeasurementValue, 5))));
        }

        [Fact]
        public void WithoutInstrumentLoopsResultsCarryTheHostIterationAndNoNotification()
        {
            var step = new PhotometricMultiWavelengthMeasurementStep { Wavelengths = { new SingleWavelength { Wavelength = 405 } } };
            var rig = PlateIn();
            // The third argument is a host iteration that every result must carry; without
            // instrument loops no notification is raised and no "SET 3 1" line is sent.
            var executable = rig.Creator.CreateExecutableStep(step, 0, 3);
            var notes = 0;
            executable.StepIterationChanged += (s, e) => notes++;
            rig.Run(executable);
            Assert.Equal(Enumerable.Repeat(3, Wells.Length), rig.Results.Select(m => m.Iteration));
            Assert.Equal(0, notes);
            Assert.DoesNotContain("SET 3 1", rig.Reader.Sent);
        }

        [Fact]
        public void EmptySelectionOnANewPlateIsRefusedAndMeasuresNoWell()
        {
            var step = new PhotometricMultiWavelengthMeasurementStep { Wavelengths = { new SingleWavelength { Wavelength = 405 } } };
            var rig = Measure(step);
            // Clearing the first run's results keeps them out of the check after the layout
            // changes.
            rig.Results.Clear();
            // The new layout selects no wells; the step must then fail with the simulator's
            // not-ready status instead of measuring the old wells.
            rig.Creator.SetLayout(ReaderRig.Plate96());

            rig.Run(rig.Creator.CreateExecutableStep(step, 0));

            Assert.Empty(rig.Results);
            Assert.Equal((int)Simulator.SimulatedReader.ErrorNotReady, Assert.Single(rig.StepErrors).StatusCode);
        }

        [Fact]
        public void UnsetDynamicRangeSendsNoPmtLineAndTheNextStepRuns()
        {
            var step = new FluorometricMultiWLMeasurementStep { DynamicRange = DynamicRangeType.NotSet, Wavelengths = { new ExEmWavelength { ExcitationWavelength = 485, EmissionWavelength = 535 } } };
            var rig = Measure(step);

            rig.Run(rig.Creator.CreateExecutableStep(new ProtocolStep(StepType.PlateOut), 0));

            Assert.Equal(Wells.Length, rig.Results.Count);
            // An empty string in Sent would mean a blank command went out where the PMT line was
            // left out.
            Assert.DoesNotContain(string.Empty, rig.Reader.Sent);
            // The following plate-out step still runs, and its POU is the last line sent.
            Assert.Equal("POU", rig.Reader.Sent.Last());
        }

        /// <summary>
        /// A fixed dynamic range switches the expanded range off and sets its PMT level, the
        /// bandwidths go out as 1 normal / 2 reduced, and the settle delay of the plate follows
        /// the measurement; each family builds these itself.
        /// </summary>
        [Theory]
        [InlineData(StepType.FluorescenceMultiWavelength, "BWS 2 1", "SET 9 0", "PMT 3")]
        [InlineData(StepType.TimeResolvedFluorescence, "BWS 1 2", "SET 9 0", "PMT 1")]
        [InlineData(StepType.Luminescence, "SET 9 0", "PMT 2", "FIL 0")]
        [InlineData(StepType.LuminescenceSpectrum, "SET 9 0", "PMT 4", "FIL 500-520 10")]
        public void FixedRangeBandwidthAndSettleDelayGoWithTheMeasurement(StepType type, string first, string second, string third)
        {
            // Each family gets a fixed dynamic range and, where it has one, a reduced bandwidth,
            // because each builds these lines itself.
            IProtocolStep step = type switch
            {
                StepType.FluorescenceMultiWavelength => new FluorometricMultiWLMeasurementStep { ExcitationBandwidth = BandwidthSelection.Reduced, DynamicRange = DynamicRangeType.MedLowRange, Wavelengths = { new ExEmWavelength { ExcitationWavelength = 485, EmissionWavelength = 535 } } },
                StepType.TimeResolvedFluorescence => new TRFMultiWLMeasurementStep { EmissionBandwidth = BandwidthSelection.Reduced, DynamicRange = DynamicRangeType.HighRange, Wavelengths = { new ExEmWavelength { ExcitationWavelength = 320, EmissionWavelength = 615, Delay = 400, Integration = 1000 } } },
                StepType.Luminescence => new LuminometricMeasurementStep { Normal = true, LuminoModuleDynamicRange = LuminometricDynamicRangeType.MedRange },
                _ => new LuminometricSpectrumMeasurementStep { DynamicRange = DynamicRangeType.LowRange, StartWavelength = 500, EndWavelength = 520, StepSize = 10 },
            };
            var layout = ReaderRig.Plate96(Wells);
            // The plate's 250 ms settle delay must reappear as "SET 1 4 100 25" after MEA.
            layout.PlateDimensions.SettleDelay = TimeSpan.FromMilliseconds(250);
            var rig = PlateIn(layout);
            // Move parameters are set with a zero delay beforehand, so the 25 sent after MEA
            // matches the plate's 250 ms and not this zero.
            rig.Creator.SetPlateMoveParameters(4, true, TimeSpan.Zero);
            var sent = rig.Reader.Sent.Count;
            Measure(step, rig);
            // Only lines sent after plate-in and this setup are searched.
            var lines = rig.Reader.Sent.Skip(sent).ToList();
            // IndexOf gives -1 for a missing line, which fails the All check, and the indexes must
            // rise in the listed order; the sent lines form the failure message.
            var order = new[] { first, second, third, "MEA", "SET 1 4 100 25" }.Select(l => lines.IndexOf(l)).ToList();
            Assert.True(order.All(i => i >= 0) && order.SequenceEqual(order.OrderBy(i => i)), string.Join(" | ", lines));
            // The luminescence spectrum from 500 to 520 in steps of 10 gives three results per
            // well; the other families give one.
            Assert.Equal(Wells.Length * (type == StepType.LuminescenceSpectrum ? 3 : 1), rig.Results.Count);
        }
    }
}
