/*
 * Provides the multi-wavelength variant of the TRF measurement step, where each wavelength entry
 * of the domain step yields one timing pair and one excitation/emission pair. The base class sends
 * the timing command first and then the wavelength command built here, so both lists describe the
 * same entries in the same order.
 */
using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    public class ExecutableTRFMultiWLMeasurementStep : ExecutableTRFMeasurementBase
    {
        /// <summary>
        /// Produces one (Delay, Integration) pair per entry returned by GetWavelengths, in that
        /// order. A step with no entries gives an empty timing list.
        /// </summary>
        protected override IEnumerable<Tuple<uint, uint>> Timings
        {
            get
            {
                var curstep = DomainStep as TRFMultiWLMeasurementStep;
                var timings = new List<Tuple<uint, uint>>();
                foreach (var wl in curstep.GetWavelengths())
                {
                    timings.Add(new Tuple<uint, uint>((uint)wl.Delay, (uint)wl.Integration));
                }
                return timings;
            }
        }

        /// <summary>
        /// Built from a second GetWavelengths call. Its i-th pair lines up with the i-th timing
        /// only as long as that call yields the same sequence each time.
        /// </summary>
        protected IEnumerable<Tuple<uint, uint>> Wavelengths
        {
            get
            {
                var curstep = DomainStep as TRFMultiWLMeasurementStep;
                var wavelengths = new List<Tuple<uint, uint>>();
                foreach (var wl in curstep.GetWavelengths())
                {
                    wavelengths.Add(new Tuple<uint, uint>((uint)wl.ExcitationWavelength, (uint)wl.EmissionWavelength));
                }
                return wavelengths;
            }
        }

        protected override ICommandInformation CreateSelectWavelengthsCmd()
        {
            CommandType commandType;
            string commandString;

            // The parser returns false when the encoded wavelength list would not fit in
            // SingleCmdMaxLength. That case throws, so a partial wavelength list is never built.
            if (!InstrumentCmdParser.ParseCmdSelectFluorometricWavelengths(Wavelengths, SingleCmdMaxLength,
                                                                           out commandType, out commandString))
            {
                throw new ArgumentOutOfRangeException(String.Format("Command exceeds single command maximum length {0}. Too many wavelengths.", SingleCmdMaxLength));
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
        public ExecutableTRFMultiWLMeasurementStep(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters)
        {
        }
        #endregion Constructor
    }
}
