/*
 * Converts values for instrument commands: millimetres times 100, revolutions per minute to hertz,
 * and time spans to centiseconds. The checked casts throw OverflowException on out-of-range
 * results instead of wrapping.
 */
namespace Brimerel.MIP.Platform.Common
{
    using System;

    /// <summary>
    /// Unit conversions shared by the drivers.
    /// </summary>
    public static class CommonHelpers
    {
        public static uint ConvertMmToInstrumentUnits(decimal mm)
        {
            return checked((uint)(mm * 100m));
        }

        public static double RPMToHz(int rpm)
        {
            return rpm / 60.0;
        }

        public static int ToCentiSeconds(this TimeSpan time, int resolution = 1)
        {
            // Rounds to a whole multiple of resolution. For example, 1.234 s with resolution 5
            // gives 24.68 steps, which rounds to 25, so the result is 125.
            double steps = Math.Round(time.TotalMilliseconds / 10.0 / resolution, MidpointRounding.AwayFromZero);
            return checked((int)steps * resolution);
        }
    }
}
