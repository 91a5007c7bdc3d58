using System;
using System.Data;
using System.Data.SqlClient;

namespace veldania.med.vbecs.Common
{
    public static class VbecsDateTime
    {
        /// <summary>
        /// The HL7 date-time text of a division's local time, ending with that division's UTC
        /// offset on that date, e.g. 20261213140000-0500.
        /// </summary>
        public static string AddDivisionTimeZoneForHL7Messages(DateTime dateTime, string divisionCode)
        {
            SqlParameter[] parms = { new SqlParameter("@DivisionCode", SqlDbType.VarChar) { Value = divisionCode } };
            var timeZoneId = StoredProcedure.GetDataTable("spGetDivisionTimeZone", parms).Rows[0]["TimeZoneId"].ToString();
            var offset = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId).GetUtcOffset(dateTime);
            return dateTime.ToString("yyyyMMddHHmmss") + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hhmm");
        }
    }
}
