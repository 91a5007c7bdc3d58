using System;
using System.Data;
using System.Data.SqlClient;
using veldania.med.vbecs.Common;

namespace veldania.med.vbecs.DAL.HL7AL
{
    /// <summary>
    /// Reads the record locks that users' sessions hold. This process holds none, so any lock
    /// found is another session's.
    /// </summary>
    public static class LockManager
    {
        /// <summary>
        /// True when the unit (by GUID, or any unit with that ID in the division) or the ordered
        /// unit is locked in the division.
        /// </summary>
        public static bool IsPendingBloodUnitTestLocked(Guid bloodUnitGuid, string bloodUnitId, Guid orderedUnitGuid, string divisionCode)
        {
            SqlParameter[] parms = { new SqlParameter("@BloodUnitGuid", SqlDbType.UniqueIdentifier) { Value = bloodUnitGuid },
                                     new SqlParameter("@BloodUnitId", SqlDbType.VarChar) { Value = bloodUnitId },
                                     new SqlParameter("@OrderedUnitGuid", SqlDbType.UniqueIdentifier) { Value = orderedUnitGuid },
                                     new SqlParameter("@DivisionCode", SqlDbType.VarChar) { Value = divisionCode } };
            return StoredProcedure.GetDataTable("spHL7GetBloodUnitLocks", parms).Rows.Count > 0;
        }

        /// <summary>
        /// True when the specimen or one of the ordered tests (a comma-separated list of GUIDs) is
        /// locked in the division.
        /// </summary>
        public static bool IsPendingSpecimenTestLocked(Guid patientSpecimenGuid, string orderedTestGuids, string divisionCode)
        {
            SqlParameter[] parms = { new SqlParameter("@PatientSpecimenGuid", SqlDbType.UniqueIdentifier) { Value = patientSpecimenGuid },
                                     new SqlParameter("@OrderedTestGuids", SqlDbType.VarChar) { Value = orderedTestGuids },
                                     new SqlParameter("@DivisionCode", SqlDbType.VarChar) { Value = divisionCode } };
            return StoredProcedure.GetDataTable("spHL7GetSpecimenLocks", parms).Rows.Count > 0;
        }
    }
}
