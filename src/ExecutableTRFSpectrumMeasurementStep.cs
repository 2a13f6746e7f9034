/*
 * Provides the spectrum variant of the TRF measurement step: one wavelength is held fixed while
 * the other is scanned from a start to an end wavelength in fixed steps. A single timing pair
 * covers the whole scan. The type of the fixed wavelength decides whether an emission spectrum or
 * an excitation spectrum command is built.
 */
using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    public class ExecutableTRFSpectrumMeasurementStep : ExecutableTRFMeasurementBase
    {
        /// <summary>
        /// Each of the four wavelength properties reads the step setting's Value and casts it to
        /// uint every time it is read, so changes to the domain step show up on the next read.
        /// </summary>
        protected uint FixedWavelength
        {
            get { return (uint)(DomainStep as TRFSpectrumMeasurementStep).FixedWavelength.Value; }
        }

        protected uint StartWavelength
        {
            get { return (uint)(DomainStep as TRFSpectrumMeasurementStep).StartWavelength.Value; }
        }

        protected uint EndWavelength
        {
            get { return (uint)(DomainStep as TRFSpectrumMeasurementStep).EndWavelength.Value; }
        }

        protected uint StepSize
        {
            get { return (uint)(DomainStep as TRFSpectrumMeasurementStep).StepSize.Value; }
        }

        /// <summary>
        /// Always a one-element list, because one delay and one integration apply to every point of
        /// the spectrum.
        /// </summary>
        protected override IEnumerable<Tuple<uint, uint>> Timings
        {
            get
            {
                var curstep = DomainStep as TRFSpectrumMeasurementStep;
                var timings = new List<Tuple<uint, uint>>();
                timings.Add(new Tuple<uint, uint>((uint)curstep.Delay.Value, (uint)curstep.Integration.Value));
                return timings;
            }
        }

        protected override ICommandInformation CreateSelectWavelengthsCmd()
        {
            CommandType commandType;
            string commandString;
            // The fixed wavelength is the first parser argument for an emission spectrum (fixed
            // excitation) and the last for an excitation spectrum (fixed emission). The two
            // argument orders are not interchangeable.
            switch (((TRFSpectrumMeasurementStep)DomainStep).FixedWavelengthType)
            {
                // A fixed excitation wavelength means the emission side is scanned. For example,
                // fixed 340 with start 600, end 630 and step 10 reaches the parser as 340, 600,
                // 630, 10.
                case WavelengthType.Excitation:
                    InstrumentCmdParser.ParseCmdSelectFluorometricEmissionSpectrum(FixedWavelength, StartWavelength, EndWavelength, StepSize, out commandType, out commandString);
                    break;
                case WavelengthType.Emission:
                    // A fixed emission wavelength means excitation is scanned, so the same values
                    // would reach the parser as 600, 630, 10, 340.
                    InstrumentCmdParser.ParseCmdSelectFluorometricExcitationSpectrum(StartWavelength, EndWavelength, StepSize, FixedWavelength, out commandType, out commandString);
                    break;
                // Any other WavelengthType throws, so no wavelength command is built without a
                // defined scan direction.
                default:
                    throw new ArgumentOutOfRangeException("Unknown spectrum type");
            }
            return new CommandInformation
                   {
                       CommandType = commandType,
                       CommandString = commandString
                   };
        }

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public ExecutableTRFSpectrumMeasurementStep(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters)
        {
        }
        #endregion Constructor
    }
}
