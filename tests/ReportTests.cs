/*
 * Runs ExportReportProcedure against the simulated reader and checks each report chapter. It
 * checks the commands the export sent and the section data the driver built from the answers,
 * looked up by the resource strings the driver uses as keys. Export runs one export and returns
 * the reports of the last procedure event; Chapter asks for one chapter and also requires no error
 * and the right type. The backup chapter alone sends nothing, and several chapters asked together
 * share one REP request and come back in the asked order.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Instrument.Resources;
    using Brimerel.MIP.Reader.VarioskanFlash.Simulator;
    using Xunit;
    using Motor = Brimerel.MIP.Reader.VarioskanFlash.Instrument.InstrumentCmdParser.ActualMotorPosSteps;

    /// <summary>
    /// The report export (ExportInstrumentReport) against the simulated reader: each chapter
    /// built from what the reader answered, the chapters in the asked order.
    /// </summary>
    public class ReportTests
    {
        // Factory values the simulated reader holds (stubs/SimulatedReader.Reports.cs).
        private static readonly string FactoryDate = new DateTime(2024, 1, 15, 9, 30, 0).ToString();

        [Fact]
        public void BackupReportAloneCompletesAtOnceWithTheInstrumentFromTheHandshake()
        {
            var rig = new ReaderRig();
            // Counted after the handshake, to show the backup chapter sends no command.
            var sent = rig.Reader.Sent.Count;

            var reports = Export(rig, ReportType.BackupReport);

            Assert.Equal(sent, rig.Reader.Sent.Count);
            var settings = rig.Reader.Settings;
            var version = settings.FirmwareVersion.Split('.');
            var preface = Assert.Single(reports).Sections.Single().Data;
            Assert.Equal(settings.InstrumentName, preface[Vario_Instrument.REP_PrefaceInstrumentName]);
            Assert.Equal(settings.SerialNumber, preface[Vario_Instrument.REP_PrefaceSerialNumber]);
            // The minor part is padded to two digits, so firmware "1.2.3" is shown as "1.02.3".
            Assert.Equal($"{version[0]}.{int.Parse(version[1]):D2}.{version[2]}", preface[Vario_Instrument.REP_PrefaceSWVersion]);
        }

        [Fact]
        public void GeneralChapterListsTheInstalledMethodsPmtVoltagesAndDispensers()
        {
            var rig = new ReaderRig();

            var general = Chapter(rig, ReportType.General);

            var methods = rig.Reader.Settings.MeasureMethods;
            // Chapters request their data with REP; this list is the General chapter's.
            Assert.Contains("REP 5 1 27", rig.Reader.Sent);
            Assert.Equal(
                methods.Select(m => Vario_Instrument.ResourceManager.GetString(m.ToString())),
                general.Sections[0].Data.Keys.Skip(1));
            var pmt = general.Sections.Single(s => s.SubHeader == Vario_Instrument.REP_GeneralDefaultPMTVoltagesHeader);
            // The PMT table is keyed by each method's numeric value.
            Assert.Equal(methods.Select(m => (short)m), pmt.TableDatas.Keys);
            // Both sides are sorted, because dispenser sections need not follow the reader's
            // order.
            Assert.Equal(
                rig.Reader.Settings.Dispensers.Select(d => d.ToString()).OrderBy(d => d),
                general.Sections.Where(s => s.Data != null && s.Data.ContainsKey(Vario_Instrument.REP_GeneralDispenserNumber))
                    .Select(s => s.Data[Vario_Instrument.REP_GeneralDispenserNumber]).OrderBy(d => d));
        }

        [Fact]
        public void StartupChapterHoldsTheChecksTheReaderRanAtTheHandshake()
        {
            // No module and no dispensers, so their checks are left out of the chapter.
            var rig = new ReaderRig(new SimulatorSettings { LuminoModuleInstalled = false, Dispensers = new List<uint>() });

            var checks = Chapter(rig, ReportType.StartupInitialization).Sections.Single().Data;

            // Items 1..30 less the absent lumino module (24, 25, 30) and dispensers (26), plus the tick count.
            Assert.Equal(27, checks.Count);
            Assert.DoesNotContain(Vario_Instrument.Dispensers, checks.Keys);
            Assert.DoesNotContain(Vario_Instrument.LuminoModuleReferenceLed, checks.Keys);
            Assert.Equal("OK", checks[Vario_Instrument.ExcitationBeamWidthSelector]);
            // The tick count is a value, not a pass mark, so it is the one key excluded.
            Assert.All(checks.Where(c => c.Key != Vario_Instrument.CurrentTickCount), c => Assert.Equal("OK", c.Value));
        }

        [Fact]
        public void ErrorLogChapterListsTheReadersErrorsNewestFirst()
        {
            var rig = new ReaderRig();
            // Lower bound for the logged error dates.
            var before = DateTime.Now.AddMinutes(-1);
            // Each export below asks for the motor chapter, so its REP fails and the reader logs
            // the error.
            rig.Reader.FailNext("REP", SimulatedReader.ErrorBadParameter);
            Export(rig, ReportType.BackupReport, ReportType.ActualMotorPosSteps);
            rig.Reader.FailNext("REP", SimulatedReader.ErrorNotReady);
            Export(rig, ReportType.BackupReport, ReportType.ActualMotorPosSteps);

            var log = Chapter(rig, ReportType.InstrumentErrorLog).Sections.Single().ErrorLogDatas.Values.ToList();

            Assert.Contains("LOG", rig.Reader.Sent);
            // NotReady was logged last and so comes first.
            Assert.Equal(new[] { SimulatedReader.ErrorNotReady, SimulatedReader.ErrorBadParameter }, log.Select(e => e.Id));
            Assert.All(log, e => Assert.InRange(e.ErrorDate, before, DateTime.Now));
            Assert.All(log, e => Assert.False(string.IsNullOrEmpty(e.Description)));
        }

        [Fact]
        public void FailedReportRequestEndsTheExportWithTheReadersError()
        {
            var rig = new ReaderRig();
            rig.Reader.FailNext("REP", SimulatedReader.ErrorBadParameter);

            Export(rig, ReportType.BackupReport, ReportType.General);

            // The last procedure event is the export's done event.
            var done = rig.Procedures.Last();
            Assert.True(done.IsDone && done.IsError);
            Assert.Equal((int)SimulatedReader.ErrorBadParameter, done.StatusCode);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FactoryCalibrationChapterHoldsTheCalibrationDataAndTheLuminoVoltagesWithTheModule(bool lumino)
        {
            var rig = new ReaderRig(new SimulatorSettings { LuminoModuleInstalled = lumino });

            var sections = Chapter(rig, ReportType.MeasurementParams).Sections;

            // The report items this chapter asks for, all in one request.
            Assert.Contains("REP 21 38 25 29 30 37", rig.Reader.Sent);
            var factory = sections.Single(s => s.SubHeader == Vario_Instrument.REP_MeasurementParamsFactoryCalibrationDataHeader).Data;
            Assert.Equal(FactoryDate, factory[Vario_Instrument.REP_MeasurementParamsFactoryCalibrationDateTime]);
            Assert.Equal("612", factory[Vario_Instrument.REP_MeasurementParamsPMTVoltageEmission405]);
            Assert.Equal("655", factory[Vario_Instrument.REP_MeasurementParamsPMTVoltageEmission695]);
            // Of the eight A/D converter step types the reader sends, five are reported.
            Assert.Equal(5, sections.Single(s => s.SubHeader == Vario_Instrument.REP_MeasurementParamsADConverterSDmVHeader).Data.Count);
            var luminoSection = sections.SingleOrDefault(s => s.SubHeader == Vario_Instrument.REP_MeasurementParamsDynRangeVoltagesLumiSens);
            // The LumiSens voltage section and its calibration date appear only when the module is
            // installed.
            Assert.Equal(lumino, luminoSection != null);
            Assert.Equal(lumino, factory.ContainsKey(Vario_Instrument.REP_MeasurementParamsDynRangeVoltagesLumiSensCalibrationDate));
        }

        [Fact]
        public void StepperChapterHoldsThePositionsTheReaderReports()
        {
            var rig = new ReaderRig();
            // Moves one motor so the chapter can show a non-zero position.
            rig.Run(new PositionStepperProcedure { Stepper = (int)Motor.EmissionGrating1_MotorPosStep, Pos = 150 });

            var motors = Chapter(rig, ReportType.ActualMotorPosSteps).Sections.Single().Data;

            Assert.Equal("150", motors[Label(Motor.EmissionGrating1_MotorPosStep)]);
            // Motors that were never moved report 0.
            Assert.Equal("0", motors[Label(Motor.XMotor)]);
            // DropShieldPos is not among the listed motors.
            Assert.DoesNotContain(Label(Motor.DropShieldPos), motors.Keys);
        }

        [Fact]
        public void MechanicalChapterHoldsTheHeaterTemperaturesAndTheDefaultPlate()
        {
            var rig = new ReaderRig();

            var sections = Chapter(rig, ReportType.MechanicalElectronicsParams).Sections;

            var sent = rig.Reader.Sent;
            // The REP for this chapter is sent immediately after TEM.
            Assert.Equal(sent.IndexOf("TEM") + 1, sent.IndexOf("REP 9 10 11 12 26 7 6"));
            // No set point: the reader's tray is at 25.0 degrees, the ceilings 0.1 above and below.
            var data = sections.Where(s => s.Data != null).SelectMany(s => s.Data).GroupBy(d => d.Key).ToDictionary(g => g.Key, g => g.First().Value);
            // data keeps the first value of each key because sections can repeat one; expected
            // temperatures are formatted with float.ToString, so both sides use the current
            // culture.
            Assert.Equal(25f.ToString(), data[Vario_Instrument.REP_MechAndElectParamsHeatingElementsTrayTemperature]);
            Assert.Equal(25.1f.ToString(), data[Vario_Instrument.REP_MechAndElectParamsHeatingElementsLeftCeilingTemperature]);
            Assert.Equal(24.9f.ToString(), data[Vario_Instrument.REP_MechAndElectParamsHeatingElementsRightCeilingTemperature]);
            Assert.Equal(FactoryDate, data[Vario_Instrument.REP_MechAndElectParamsHeatingElementsTrayLastChanged]);
            // The default plate's first-well X, in the same float format.
            Assert.Equal(14.38f.ToString(), data[Vario_Instrument.LeftFirstWellCenterX]);
            Assert.Equal("12", data[Vario_Instrument.ColumnCount]);
            Assert.Equal("8", data[Vario_Instrument.RowCount]);
        }

        [Fact]
        public void OpticalChapterHoldsEveryCurveTheReaderSends()
        {
            var rig = new ReaderRig();

            var graphs = Chapter(rig, ReportType.MeasurementGraphs).Sections.Single().GraphDatas;

            Assert.Contains("REP 22 35 36 17 18", rig.Reader.Sent);
            // 8 grating, 4 excitation spectrum, 4 lamp power and 2 emission response curves, and the PMT gain.
            Assert.Equal(19, graphs.Count);
            var pmt = graphs[Vario_Instrument.REP_PmtGainVsDacValueHeader];
            // The PMT gain curve has five points.
            Assert.Equal(new double[] { 0, 1000, 2000, 3000, 4000 }, pmt.XValues);
            // Rounded to three decimals, so small float errors in the curve do not fail the
            // comparison.
            Assert.Equal(new double[] { 1, 2, 3, 4, 5 }, pmt.YValues.Select(y => Math.Round(y, 3)));
        }

        [Fact]
        public void SeveralChaptersComeInTheAskedOrderFromOneRequest()
        {
            var rig = new ReaderRig();
            var asked = new[] { ReportType.BackupReport, ReportType.MechanicalElectronicsParams, ReportType.General, ReportType.InstrumentErrorLog, ReportType.ActualMotorPosSteps };
            var sent = rig.Reader.Sent.Count;

            var reports = Export(rig, asked);

            Assert.Equal(asked, reports.Select(r => r.ReportType));
            Assert.All(reports, r => Assert.NotEmpty(r.Sections));
            // TEM, then LOG, then one REP joining the mechanical chapter's list (9 10 11 12 26 7
            // 6), the General chapter's (5 1 27) and 23 for the motors; the backup chapter adds
            // nothing.
            Assert.Equal(new[] { "TEM", "LOG", "REP 9 10 11 12 26 7 6 5 1 27 23" }, rig.Reader.Sent.Skip(sent));
        }

        private static List<ReportData> Export(ReaderRig rig, params ReportType[] reports)
        {
            // The reports are read from the last event, so the done event must be the last one
            // raised.
            rig.Run(new ExportReportProcedure(reports));
            var done = rig.Procedures.Last();
            Assert.True(done.IsDone);
            return done.Reports;
        }

        private static ReportData Chapter(ReaderRig rig, ReportType type)
        {
            // Single fails if the export returned any other chapter.
            var report = Assert.Single(Export(rig, type));
            Assert.False(rig.Procedures.Last().IsError);
            Assert.Equal(type, report.ReportType);
            return report;
        }

        private static string Label(Motor motor)
        {
            // Motor labels are resource strings named after the enum members.
            return Vario_Instrument.ResourceManager.GetString(motor.ToString());
        }
    }
}
