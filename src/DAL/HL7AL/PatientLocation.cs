/*
 * Reads a patient's current location through spGetCurrentPatientLocation, using only the first
 * returned row. When no row comes back, every property stays at its default: InPatientIndicator is
 * false and all strings are null. Columns holding database nulls also become null through
 * StDbNullConvert, so callers must handle null names and codes either way.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using veldania.med.vbecs.Common;

namespace veldania.med.vbecs.DAL.HL7AL
{
    /// <summary>
    /// Where a patient is now. A patient with no location gets an empty outpatient one.
    /// </summary>
    public class PatientLocation
    {
        public static PatientLocation GetCurrentPatientLocation(Guid patientGuid)
        {
            SqlParameter[] parms = { new SqlParameter("@PatientGuid", SqlDbType.UniqueIdentifier) { Value = patientGuid } };
            var table = StoredProcedure.GetDataTable("spGetCurrentPatientLocation", parms);
            // A patient without a location row is treated as an outpatient rather than as an
            // error.
            if (table.Rows.Count == 0)
            {
                return new PatientLocation();
            }
            var row = table.Rows[0];
            return new PatientLocation
            {
                InPatientIndicator = Convert.ToBoolean(row["InPatientIndicator"]),
                Name = StDbNullConvert.ToString(row["LocationName"]),
                RoomBed = StDbNullConvert.ToString(row["RoomBed"]),
                Ien = StDbNullConvert.ToString(row["LocationIen"]),
                DivisionCode = StDbNullConvert.ToString(row["DivisionCode"]),
                DivisionName = StDbNullConvert.ToString(row["DivisionName"])
            };
        }

        /// <summary>
        /// Private setters fix the values once GetCurrentPatientLocation has built the object.
        /// </summary>
        public bool InPatientIndicator { get; private set; }
        public string Name { get; private set; }
        public string RoomBed { get; private set; }
        public string Ien { get; private set; }
        public string DivisionCode { get; private set; }
        public string DivisionName { get; private set; }
    }
}
