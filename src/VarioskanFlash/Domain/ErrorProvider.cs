namespace Brimerel.MIP.Reader.VarioskanFlash.Domain
{
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>Message texts of the reader's status codes.</summary>
    /// <remarks>
    /// A command ends with "END &lt;code&gt;": 0 is success, 1..99 are errors and 100..255 warnings
    /// (as InstrumentCmdParser reads them).
    /// </remarks>
    public class ErrorProvider
    {
        /// <summary>Texts of the known codes.</summary>
        private static readonly Dictionary<int, string> Messages = new Dictionary<int, string>
        {
            { 0, "No error." },

            // Command line
            { 1, "Unknown command." },
            { 2, "Invalid parameter value." },
            { 3, "Wrong number of parameters." },
            { 4, "Command not allowed in the current state of the instrument." },
            { 5, "Command line too long." },

            // Plate carrier
            { 10, "Plate carrier movement failed." },
            { 11, "No plate in the instrument." },
            { 12, "The plate carrier is already out." },
            { 13, "The plate is too high." },

            // Dispensers
            { 20, "Dispenser not installed." },
            { 21, "Dispenser not primed." },
            { 22, "Syringe drive failure." },
            { 23, "Dispense volume out of range." },

            // Optics
            { 30, "Flash lamp failure." },
            { 31, "Filter or grating positioning failed." },
            { 32, "Luminometric module not installed." },
            { 33, "Luminometric module not calibrated." },

            // Temperature, timers, firmware
            { 40, "Incubator temperature out of range." },
            { 41, "Temperature sensor failure." },
            { 50, "Invalid timer." },
            { 99, "Internal instrument error." },

            // Warnings
            { 100, "Measurement stopped before its end." },
            { 101, "Incubator set temperature not yet reached." },
            { 102, "Flash lamp intensity low." },
            { 103, "Dispenser tip priming recommended." },
            { 104, "Measurement signal saturated." },
        };

        /// <summary>
        /// Message for a status code. With prefix it starts with the instrument (type identifier and
        /// serial number), the kind and the code, for example
        /// "VarioskanFlash SN 3001-123: Error 20: Dispenser not installed."; without it is the text
        /// alone. An unknown code gives "Unknown instrument error." or "Unknown instrument warning.".
        /// </summary>
        public string GetErrorMessage(int errorCode, bool isError, bool isWarning, string instrumentIdentifier, string serialNumber, bool prefix)
        {
            string text;
            if (!Messages.TryGetValue(errorCode, out text))
            {
                text = isWarning || (!isError && errorCode >= 100) ? "Unknown instrument warning." : "Unknown instrument error.";
            }

            if (!prefix)
            {
                return text;
            }

            string kind = isError ? "Error" : (isWarning ? "Warning" : "Status");
            var instrument = new List<string>();
            if (!string.IsNullOrWhiteSpace(instrumentIdentifier))
            {
                instrument.Add(instrumentIdentifier.Trim());
            }

            if (!string.IsNullOrWhiteSpace(serialNumber))
            {
                instrument.Add("SN " + serialNumber.Trim());
            }

            string code = string.Format(CultureInfo.InvariantCulture, "{0} {1}: {2}", kind, errorCode, text);
            return instrument.Count > 0 ? string.Join(" ", instrument) + ": " + code : code;
        }
    }
}
