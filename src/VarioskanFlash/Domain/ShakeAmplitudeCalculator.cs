namespace Brimerel.MIP.Reader.VarioskanFlash.Domain
{
    using System;
    using Brimerel.MIP.Reader.Domain;

    /// <summary>Orbital shake amplitude for a plate format, speed and force.</summary>
    /// <remarks>
    /// The amplitude is the orbit diameter in 0.1 mm, as the SHA command takes it. The force sets
    /// the peak acceleration of the liquid: Low 2 m/s², Medium 4 m/s², High 8 m/s². An orbit of
    /// diameter A at f Hz accelerates by 2π²f²A, so A = a / (2π²f²). The result is capped by the
    /// well size of the format (10 mm up to 24 wells, 3 mm up to 96, 1.5 mm up to 384, 0.8 mm
    /// above) and is at least 0.1 mm.
    /// </remarks>
    public static class ShakeAmplitudeCalculator
    {
        /// <summary>Slowest shake speed in rpm.</summary>
        public const int MinimumRpm = 60;

        /// <summary>Fastest shake speed in rpm.</summary>
        public const int MaximumRpm = 1200;

        /// <summary>
        /// The amplitude in 0.1 mm, or null when the combination has none: no wells, a speed
        /// outside 60..1200 rpm or an unknown force. For example, 96 wells at 600 rpm with Medium
        /// force give 20 (2 mm).
        /// </summary>
        public static int? GetShakeAmplitude(int numberOfWells, int rpm, ShakingForce force)
        {
            if (numberOfWells <= 0 || rpm < MinimumRpm || rpm > MaximumRpm)
            {
                return null;
            }

            double acceleration;
            switch (force)
            {
                case ShakingForce.Low:
                    acceleration = 2.0;
                    break;
                case ShakingForce.Medium:
                    acceleration = 4.0;
                    break;
                case ShakingForce.High:
                    acceleration = 8.0;
                    break;
                default:
                    return null;
            }

            double hz = rpm / 60.0;
            double diameterMetres = acceleration / (2.0 * Math.PI * Math.PI * hz * hz);
            int amplitude = (int)Math.Round(diameterMetres * 10000.0, MidpointRounding.AwayFromZero);
            int maximum = GetMaximumAmplitude(numberOfWells);
            if (amplitude > maximum)
            {
                amplitude = maximum;
            }

            return amplitude < 1 ? 1 : amplitude;
        }

        /// <summary>Largest amplitude in 0.1 mm the wells of a plate format allow.</summary>
        private static int GetMaximumAmplitude(int numberOfWells)
        {
            if (numberOfWells <= 24)
            {
                return 100;
            }

            if (numberOfWells <= 96)
            {
                return 30;
            }

            if (numberOfWells <= 384)
            {
                return 15;
            }

            return 8;
        }
    }
}
