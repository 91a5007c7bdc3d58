namespace veldania.med.vbecs.Common
{
    public static class Utility
    {
        /// <summary>
        /// The code stored in TaskStatusCode for a task status.
        /// </summary>
        public static char GetTaskStatusCodeFromEnum(TaskStatus taskStatus)
        {
            return (char)taskStatus;
        }

        /// <summary>
        /// The BPX-2 text for a dispense status, from HL7 table 0510: TX transfused, DS dispensed
        /// to the patient's location.
        /// </summary>
        public static string GetHL7BPDispenseStatusStringFromEnum(HL7BPDispenseStatus dispenseStatus)
        {
            switch (dispenseStatus)
            {
                case HL7BPDispenseStatus.Completed:
                    return "TX";
                case HL7BPDispenseStatus.InProgress:
                    return "DS";
                default:
                    return string.Empty;
            }
        }
    }

    public static class StDbNullConvert
    {
        /// <summary>
        /// Null for a database null, else the value's text.
        /// </summary>
        public static string ToString(object value)
        {
            return value == null || value == System.DBNull.Value ? null : value.ToString();
        }
    }

    public class DataAccessLayerException : System.Exception
    {
        public DataAccessLayerException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
