/*
 * Loads one interface's settings in the constructor by calling spHL7GetInterfaceControl with the
 * name and copying the first returned row into read-only properties. An unknown name returns no
 * row, so Rows[0] throws. The two facility IDs turn a database null into null. The other text
 * columns go through ToString, so a null there becomes an empty string.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using veldania.med.vbecs.Common;

namespace veldania.med.vbecs.DAL.HL7.OpenLibrary
{
    /// <summary>
    /// The settings of one HL7 interface, read from the InterfaceControl table.
    /// </summary>
    public class HL7Interface
    {
        public HL7Interface(string interfaceName)
        {
            SqlParameter[] parms = { new SqlParameter("@InterfaceName", SqlDbType.VarChar) { Value = interfaceName } };
            // Only the first row is read; any further rows for the same name are ignored.
            var row = StoredProcedure.GetDataTable("spHL7GetInterfaceControl", parms).Rows[0];
            InterfaceName = interfaceName;
            FieldSeparator = row["FieldSeparator"].ToString();
            EncodingCharacters = row["EncodingCharacters"].ToString();
            VbecsApplicationId = row["VbecsApplicationId"].ToString();
            VbecsFacilityId = StDbNullConvert.ToString(row["VbecsFacilityId"]);
            InterfaceApplicationId = row["InterfaceApplicationId"].ToString();
            InterfaceFacilityId = StDbNullConvert.ToString(row["InterfaceFacilityId"]);
            ProcessingId = row["ProcessingId"].ToString();
            VersionId = row["VersionId"].ToString();
            // Convert.ToBoolean maps a nonzero number to true and throws on a database null.
            InterfaceActiveIndicator = Convert.ToBoolean(row["InterfaceActiveIndicator"]);
        }

        public string InterfaceName { get; }
        /// <summary>
        /// HL7MessageLog splits the first segment on this string to take the message type and
        /// control ID from MSH-9 and MSH-10.
        /// </summary>
        public string FieldSeparator { get; }
        /// <summary>
        /// Component, repetition, escape and subcomponent characters, in that order.
        /// </summary>
        public string EncodingCharacters { get; }
        public string VbecsApplicationId { get; }
        public string VbecsFacilityId { get; }
        public string InterfaceApplicationId { get; }
        public string InterfaceFacilityId { get; }
        public string ProcessingId { get; }
        public string VersionId { get; }
        public bool InterfaceActiveIndicator { get; }
    }
}
