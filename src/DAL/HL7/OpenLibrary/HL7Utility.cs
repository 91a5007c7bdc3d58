using System;
using System.Globalization;

namespace veldania.med.vbecs.DAL.HL7.OpenLibrary
{
    /// <summary>
    /// OBX-11 observation result status (HL7 table 0085); each value is its code.
    /// </summary>
    public enum ObservationResultStatus
    {
        ObservationComplete = 'F'
    }

    public static class HL7Utility
    {
        public static ObservationResultStatus GetObservationResultStatusEnumFromChar(char code)
        {
            return (ObservationResultStatus)code;
        }
    }

    public static class HL7DateFormat
    {
        private const string HL7_DATE_TIME = "yyyyMMddHHmmss";

        public static string ConvertDateTimeToHL7(DateTime dateTime)
        {
            return dateTime.ToString(HL7_DATE_TIME);
        }

        /// <summary>
        /// Reads an HL7 date-time given to the day, minute or second.
        /// </summary>
        public static DateTime ConvertHL7DateTimeToDateTime(string hl7DateTime)
        {
            return DateTime.ParseExact(hl7DateTime, new[] { HL7_DATE_TIME, "yyyyMMddHHmm", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }
}
