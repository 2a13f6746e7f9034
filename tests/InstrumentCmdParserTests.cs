/*
 * Pins the text protocol of InstrumentCmdParser, used here as P, with fixed examples. Reply lines
 * are sorted into command type, intermediate or END status, and error or warning. Commands are
 * checked for their unit scaling and length or range limits. Version, temperature, wait and
 * measure-point replies and masks are read or built. Each test calls one static P method with out
 * parameters and compares the outputs as a whole, so a change to any output of a case shows in a
 * single assertion.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument.Tests
{
    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Xunit;

    using P = Brimerel.MIP.Reader.VarioskanFlash.Instrument.InstrumentCmdParser;

    public class InstrumentCmdParserTests
    {
        // ---- Reply classification (ParseResponse) ----

        private record Reply(CommandType Type, bool InfoOnly, bool HasData, bool Executing, bool Executed,
                             bool Error, bool Warning, uint Status);

        /// <summary>
        /// Runs ParseResponse on one reply line and packs its eight outputs in parameter order; the
        /// field order of Reply must follow the out parameters, or the assertions compare the wrong
        /// flags.
        /// </summary>
        private static Reply Classify(string line)
        {
            P.ParseResponse(line, out var type, out var info, out var data, out var executing, out var executed,
                            out var error, out var warning, out var status);
            return new Reply(type, info, data, executing, executed, error, warning, status);
        }

        [Fact]
        public void BareEchoMeansAcceptedAndRunning()
        {
            // A line that is only the three-letter code is read as the command echo: PlateIn,
            // executing, not yet executed, no data, no error or warning, and status 0.
            Assert.Equal(new Reply(CommandType.PlateIn, false, false, true, false, false, false, 0), Classify("PIN"));
        }

        /// <summary>
        /// Whether a non-END line carries data depends on the command: MEA has data, TEM has data
        /// and is info-only, SHA has neither, and all three still count as executing.
        /// </summary>
        [Theory]
        [InlineData("MEA 0 0 1.5 100 1 1 0 405", CommandType.Measure, true, false)]
        [InlineData("TEM 370 372 374 250", CommandType.SetTemperature, true, true)]
        [InlineData("SHA 1 2", CommandType.Shake, false, false)]
        public void IntermediateLineCarriesDataByCommandType(string line, CommandType type, bool hasData, bool infoOnly)
        {
            Assert.Equal(new Reply(type, infoOnly, hasData, true, false, false, false, 0), Classify(line));
        }

        [Theory]
        [InlineData("0", false, false)]
        [InlineData("1", true, false)]
        [InlineData("99", true, false)]
        [InlineData("100", false, true)]
        [InlineData("255", false, true)]
        public void EndLineFinishesWithErrorBelow100AndWarningFrom100(string status, bool error, bool warning)
        {
            // The number after END is returned unchanged as the status; 0 is plain success, 1 to
            // 99 set the error flag and 100 and above the warning flag, as the boundary cases
            // 99/100 trace.
            var reply = Classify("MEA END " + status);
            Assert.Equal(new Reply(CommandType.Measure, false, false, false, true, error, warning, uint.Parse(status)), reply);
        }

        [Fact]
        public void UnknownCommandCodeThrows()
        {
            // A code outside the known set makes ParseResponse throw NotImplementedException
            // rather than return a default type.
            Assert.Throws<NotImplementedException>(() => Classify("XYZ END 0"));
        }

        // ---- Command strings with format rules ----

        [Theory]
        [InlineData(new uint[] { 405, 620 }, 11u, true, "FIL 405 620")]
        [InlineData(new uint[] { 405, 620 }, 10u, false, "")]
        [InlineData(new uint[0], 100u, false, "")]
        public void WavelengthListMustFitMaxLengthAndNotBeEmpty(uint[] wavelengths, uint maxLength, bool ok, string expected)
        {
            // The values are joined after "FIL " with spaces; "FIL 405 620" is 11 characters, so a
            // limit of 11 passes and 10 is refused with an empty command, an empty list is refused
            // whatever the limit, and the type is SelectFilters either way.
            Assert.Equal(ok, P.ParseCmdSelectPhotometricWavelengths(wavelengths, maxLength, out var type, out var cmd));
            Assert.Equal(expected, cmd);
            Assert.Equal(CommandType.SelectFilters, type);
        }

        [Theory]
        [InlineData("settle", 250, "SET 1 4 100 25")]   // centiseconds
        [InlineData("settle", 19, "SET 1 4 100 1")]     // truncated, not rounded
        [InlineData("none", 0, "SET 1 4 100 0")]
        [InlineData("move", 1500, "SET 1 7 100 150")]   // caller's acceleration, speed fixed at 100
        public void SettleDelayIsSentInCentiseconds(string form, double milliseconds, string expected)
        {
            var delay = TimeSpan.FromMilliseconds(milliseconds);
            string cmd;
            CommandType type;
            // The form only picks which P method builds the command; all three must agree on the
            // SET 1 layout and the SetParameters type, with 250 ms giving 25 and 19 ms giving 1
            // (divided by 10, fraction dropped).
            if (form == "settle") P.ParseCmdSetSettleDelay(delay, out type, out cmd);
            else if (form == "none") P.ParseCmdDoNotUseSettleDelay(out type, out cmd);
            else P.SetPlateMoveParameters(7, delay, out type, out cmd);
            Assert.Equal(expected, cmd);
            Assert.Equal(CommandType.SetParameters, type);
        }

        [Theory]
        [InlineData(37.5, 500, "TEM 375 50")]     // tenths of a degree, centiseconds
        [InlineData(37.25, 1000, "TEM 372 100")]  // half rounds to even
        public void TemperatureSetPointInTenthsAndIntervalInCentiseconds(double celsius, double intervalMs, string expected)
        {
            // 37.5 °C gives 375 and 500 ms gives 50; 37.25 gives 372.5 tenths, which becomes 372,
            // the even neighbour.
            P.ParseCmdSetTemperature(celsius, TimeSpan.FromMilliseconds(intervalMs), out _, out var cmd);
            Assert.Equal(expected, cmd);
        }

        [Theory]
        [InlineData(2024, true, "TIM 05.03.2024 07:08:09")]
        [InlineData(1999, false, "")]
        public void DateTimeIsWrittenDayFirstWithSecondsAndYearsBefore2000Rejected(int year, bool ok, string expected)
        {
            // Fields are zero-padded day.month.year with seconds, so 5 March 2024 07:08:09 gives
            // "TIM 05.03.2024 07:08:09"; a year before 2000 returns false with an empty command
            // while the type is still SetTime.
            Assert.Equal(ok, P.ParseCmdSetDateTime(new DateTime(year, 3, 5, 7, 8, 9), out var type, out var cmd));
            Assert.Equal(expected, cmd);
            Assert.Equal(CommandType.SetTime, type);
        }

        [Fact]
        public void TimerStartCarriesTimeAndWaitOnlyTheTimer()
        {
            P.ParseCmdStartTimer(1, 500, out var startType, out var start);
            P.ParseCmdWaitTimer(1, out var waitType, out var wait);
            // Starting and waiting share the WAI code and the WaitTimer type; only the start form
            // carries the value after the timer number.
            Assert.Equal(("WAI 1 500", "WAI 1"), (start, wait));
            Assert.Equal(CommandType.WaitTimer, startType);
            Assert.Equal(CommandType.WaitTimer, waitType);
        }

        [Fact]
        public void RemainingWaitRepliesAreInCentiseconds()
        {
            // The last number of the single-wait reply, 150, is read as 1.5 s; in the timer form
            // the timer number 2 comes before its remaining 250, read as 2.5 s.
            Assert.Equal(TimeSpan.FromSeconds(1.5), P.GetRemainingWaitTime("WAI 0 150"));
            P.GetRemainingTimerWaitTime("WAI 0 2 250", out var timer, out var wait);
            Assert.Equal((2u, TimeSpan.FromSeconds(2.5)), (timer, wait));
        }

        // ---- Version reply (ParseResponseGetVersion) ----

        [Theory]
        [InlineData("VER Varioskan Flash 2.4.5 1234567", "Varioskan Flash", 2u, 4u, 5u, "1234567")]
        [InlineData("VER Varioskan Flash 2.4.5", "Varioskan Flash", 2u, 4u, 5u, "")]
        [InlineData("VER Varioskan Flash V-2.4.5 1234567", "Varioskan Flash", 2u, 4u, 5u, "1234567")]
        [InlineData("VER", "", 0u, 0u, 0u, "")]
        public void VersionReplyReadsFromTheEnd(string reply, string name, uint major, uint minor, uint build, string serial)
        {
            // The last token is taken as the serial only when it is not version-shaped, the
            // version token is split into major, minor and build with a "V-" prefix dropped, and
            // the words before it form the name; a bare VER gives empty strings and zeros.
            P.ParseResponseGetVersion(reply, out var n, out var ma, out var mi, out var b, out var s);
            Assert.Equal((name, major, minor, build, serial), (n, ma, mi, b, s));
        }

        [Fact]
        public void VersionShapeIgnoresTextUpToTheLastDash()
        {
            // IsInstrumentVersionString: only the text after the last '-' is judged, so "1.0-A"
            // ("A") is not version-shaped and must be taken as the serial number.
            P.ParseResponseGetVersion("VER Varioskan Flash 2.4.5 1.0-A", out var n, out var ma, out var mi, out var b, out var s);
            // Because "1.0-A" is taken as the serial, 2.4.5 remains the version and the name keeps
            // both of its words.
            Assert.Equal(("Varioskan Flash", 2u, 4u, 5u, "1.0-A"), (n, ma, mi, b, s));
        }

        // ---- Temperature reply (ParseTemperature) ----

        [Theory]
        [InlineData("TEM 370 372 374 999", 37.2)]    // internal temperature is not averaged
        [InlineData("TEM 370 374 <MIN 250", 37.2)]
        [InlineData("TEM >MAX 380 <MIN 250", 38.0)]
        [InlineData("TEM <MIN >MAX <MIN 250", double.NaN)]
        public void AverageLeavesOutOutOfRangeReadingsAndIsNaNWhenNoneUsable(string reply, double expected)
        {
            // The fourth number is left out (999 changes nothing) and <MIN or >MAX tokens are
            // skipped, so 370 and 374 average to 37.2 and a lone 380 gives 38.0, with NaN when no
            // reading is usable.
            Assert.Equal(expected, P.ParseTemperature(reply), 3);
        }

        // ---- Filter definition (ParseCmdDefineFilter) ----

        [Theory]
        [InlineData(0u, 10, false)]
        [InlineData(9u, 10, false)]
        [InlineData(1u, 314, false)]
        [InlineData(8u, 313, true)]
        public void DefineFilterRejectsPositionOutside1To8AndDescriptionOver313(uint position, int descriptionLength, bool ok)
        {
            // The position must be 1 to 8 and the description at most 313 characters; a refused
            // definition leaves the command empty, and the type is LogFilter either way.
            var accepted = P.ParseCmdDefineFilter(position, 450, 10, new string('x', descriptionLength),
                                                  new DateTime(2024, 1, 2), out var type, out var cmd);
            Assert.Equal(ok, accepted);
            Assert.Equal(ok, cmd.Length > 0);
            Assert.Equal(CommandType.LogFilter, type);
        }

        [Fact]
        public void DefineFilterSendsDescriptionAsOneTokenAndTimestampWithSeconds()
        {
            P.ParseCmdDefineFilter(1, 450, 10, "Blue filter", new DateTime(2024, 1, 2, 3, 4, 5), out _, out var cmd);
            // The space in the description is replaced by & so it stays one token, and the
            // timestamp is written day first with seconds.
            Assert.Equal("LFI 1 450 10 Blue&filter 02.01.2024 03:04:05", cmd);
        }

        // ---- Measure-point mask for a partial plate (ParseCmdSelectMeasurePoints) ----

        // Wells A1 (column 0, row 0) and B3 (column 2, row 1) of a 12x8 plate, one point per well:
        // 12 points a row = 3 hex digits, first point in the high bit -> "800" then "200", six empty rows.
        private static readonly Point2D[] A1B3 = { new Point2D(0, 0), new Point2D(2, 1) };
        private static readonly bool[,] OnePoint = { { true } };

        [Fact]
        public void PartialPlateMaskIsRowByRowHighBitFirst()
        {
            // 8 rows of 3 hex digits make a 24-digit mask, which fits after the "SEL 1 " prefix
            // within 100 characters, so exactly one line results.
            var lines = P.ParseCmdSelectMeasurePoints(OnePoint, A1B3, 12, 8, 100, out var type).ToList();
            Assert.Equal(new[] { "SEL 1 800200" + new string('0', 18) }, lines);
            Assert.Equal(CommandType.SelectMeasurePoints, type);
        }

        [Fact]
        public void LongMaskIsSplitFirstLineFlagged1RestFlagged0()
        {
            // 16 characters per line leave 10 hex digits after the 6-character "SEL n " prefix.
            var lines = P.ParseCmdSelectMeasurePoints(OnePoint, A1B3, 12, 8, 16, out _).ToList();
            // The 24 digits are split as 10, 10 and 4; only the first line carries flag 1 and
            // every continuation line carries 0.
            Assert.Equal(new[] { "SEL 1 8002000000", "SEL 0 0000000000", "SEL 0 0000" }, lines);
        }

        [Fact]
        public void NoWellsGiveNoLines()
        {
            // An empty well list yields an empty sequence rather than a mask of zeros.
            Assert.Empty(P.ParseCmdSelectMeasurePoints(OnePoint, new Point2D[0], 12, 8, 100, out _));
        }
    }
}
