/*
 * Turns an HL7 auto-instrument result message into pending-test rows and queues them for one
 * transactional database write. ProcessTestResults checks the OBX segments and uses database
 * lookups to decide whether the OBR identifiers name a blood unit, a crossmatch or a patient
 * specimen order. It then builds PendingBloodUnitTest or PendingSpecimenTest objects, one per
 * non-comment OBX. ProcessPendingTestResults resolves technicians, maps test names to type IDs,
 * translates raw result text through the static lookup tables, fills DataTables shaped by the
 * Get...SprocTable methods, and checks for existing pending tests and locks. Problems are
 * collected as strings, and only an empty error list lets the caller run the queued procedure and
 * table pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using veldania.med.vbecs.DAL.HL7.OpenLibrary;
using veldania.med.vbecs.DAL.HL7.OpenLibrary.Messages;
using veldania.med.vbecs.Common;
using veldania.med.vbecs.Common.Log;
using veldania.med.vbecs.Common.StrRes.ValidMsg;

namespace veldania.med.vbecs.DAL.HL7AL
{
    /// <summary>
    /// Every field and method of this class is static. Callers pass DataTables, test lists and
    /// error lists by ref to be filled, so no per-message state is kept here apart from the lazily
    /// built lookup tables.
    /// </summary>
    public class PendingResultsController
    {
        private static readonly ILogger _eventsLogger = LogManager.Instance().LoggerLocator.GetLogger("SystemEvents");
        /// <summary>
        /// Backing fields for the lookup properties below. Each stays null until its property is
        /// first read, then holds the same table for the life of the process.
        /// </summary>
        private static Hashtable _testResultLookup;
        private static Hashtable _interpLookup;
        private static Hashtable _antigenLookup;
        private static Hashtable _xminterpLookup;
        private static Hashtable _xminterpcombinedLookup;
        /// <summary>
        /// GetUserRecord rejects shorter tech IDs before any query. For example, an 8-character ID
        /// adds a validation error and returns null.
        /// </summary>
        private static readonly int MIN_USER_ID_LENGTH = 9;

        /// <summary>
        /// Maps raw reaction text to the stored result code. Grades 0 to 4 and X map to themselves,
        /// and an empty string maps to X, so a blank OBX result is stored as X. Any other text,
        /// such as "5" or a lowercase "x", is not a key, and ResultLookup reports it as
        /// unsupported.
        /// </summary>
        private static Hashtable TestResultLookup
        {
            get
            {
                if (_testResultLookup == null)
                {
                    _testResultLookup = new Hashtable();
                    _testResultLookup.Add(string.Empty, "X");
                    _testResultLookup.Add("X", "X");
                    _testResultLookup.Add("1", "1");
                    _testResultLookup.Add("2", "2");
                    _testResultLookup.Add("3", "3");
                    _testResultLookup.Add("4", "4");
                    _testResultLookup.Add("0", "0");
                }
                return _testResultLookup;
            }
        }

        /// <summary>
        /// Normalises interpretation text to one-letter or ABO codes. "Pos" and "Positive" become
        /// P, "Neg" and "Negative" become N, A, B, AB and O pass through, and empty becomes X. Keys
        /// are matched case-sensitively, so "positive" is not found.
        /// </summary>
        private static Hashtable InterpLookup
        {
            get
            {
                if (_interpLookup == null)
                {
                    _interpLookup = new Hashtable();
                    _interpLookup.Add(string.Empty, "X");
                    _interpLookup.Add("X", "X");
                    _interpLookup.Add("P", "P");
                    _interpLookup.Add("Pos", "P");
                    _interpLookup.Add("Positive", "P");
                    _interpLookup.Add("A", "A");
                    _interpLookup.Add("B", "B");
                    _interpLookup.Add("AB", "AB");
                    _interpLookup.Add("O", "O");
                    _interpLookup.Add("N", "N");
                    _interpLookup.Add("Neg", "N");
                    _interpLookup.Add("Negative", "N");
                }
                return _interpLookup;
            }
        }

        /// <summary>
        /// Reduces a graded reaction to antigen presence: any grade from 1 to 4 becomes P, and 0
        /// becomes N. Unlike TestResultLookup, it has no key for X or the empty string, so
        /// AntigenLookup rejects those results.
        /// </summary>
        private static Hashtable AntigenLookUp
        {
            get
            {
                if (_antigenLookup == null)
                {
                    _antigenLookup = new Hashtable();
                    _antigenLookup.Add("1", "P");
                    _antigenLookup.Add("2", "P");
                    _antigenLookup.Add("3", "P");
                    _antigenLookup.Add("4", "P");
                    _antigenLookup.Add("0", "N");
                }

                return _antigenLookup;
            }
        }

        /// <summary>
        /// Normalises a single crossmatch interpretation. C, "Comp" and "Compatible" become C; I,
        /// "Incomp" and "Incompatible" become I; empty and X become X.
        /// </summary>
        private static Hashtable XMInterpLookup
        {
            get
            {
                if (_xminterpLookup == null)
                {
                    _xminterpLookup = new Hashtable();
                    _xminterpLookup.Add(string.Empty, "X");
                    _xminterpLookup.Add("X", "X");
                    _xminterpLookup.Add("C", "C");
                    _xminterpLookup.Add("Comp", "C");
                    _xminterpLookup.Add("Compatible", "C");
                    _xminterpLookup.Add("I", "I");
                    _xminterpLookup.Add("Incomp", "I");
                    _xminterpLookup.Add("Incompatible", "I");
                }
                return _xminterpLookup;
            }
        }

        private static Hashtable XMInterpCombinedLookup
        {
            get
            {
                if (_xminterpcombinedLookup == null)
                {
                    _xminterpcombinedLookup = new Hashtable();
                    _xminterpcombinedLookup.Add(string.Empty, "X");
                    _xminterpcombinedLookup.Add("X", "X");
                    _xminterpcombinedLookup.Add("CC", "C");
                    _xminterpcombinedLookup.Add("CI", "I");
                    _xminterpcombinedLookup.Add("IC", "I");
                    _xminterpcombinedLookup.Add("II", "I");
                }
                return _xminterpcombinedLookup;
            }
        }

        #region Database Methods
        /// <summary>
        /// Sends the status enum as its int value to spHL7GetPendingBloodUnitTest. Any failure of
        /// the call is rethrown as DataAccessLayerException with all four inputs in the message.
        /// The first result table is returned to PendingBloodUnitTestExists.
        /// </summary>
        public static DataTable GetPendingBloodUnitTest(string unitId, string divisionCode, PendingTestStatus pendingTestStatusId, int bloodTestTypeId)
        {
            DataSet dataSet;
            SqlParameter[] parms = new SqlParameter[4]{new SqlParameter("@BloodUnitId", SqlDbType.VarChar),
                                                        new SqlParameter("@DivisionCode", SqlDbType.VarChar),
                                                        new SqlParameter("@PendingTestStatusId", SqlDbType.Int),
                                                        new SqlParameter("@BloodTestTypeId", SqlDbType.Int)};
            parms[0].Value = unitId;
            parms[1].Value = divisionCode;
            parms[2].Value = (int)pendingTestStatusId;
            parms[3].Value = bloodTestTypeId;
            try
            {
                dataSet = StoredProcedure.GetData("spHL7GetPendingBloodUnitTest", parms);
            }
            catch (Exception exc)
            {
                throw new DataAccessLayerException(
                    $"Internal error: can't get pending blood unit test data from VBECS DB for UnitId: {unitId}, DivsionCode: {divisionCode}, PendingTestStatusId {pendingTestStatusId.ToString()} and BloodTestTypId: {bloodTestTypeId}", exc);
            }
            return dataSet.Tables[0];
        }

        /// <summary>
        /// Specimen counterpart of GetPendingBloodUnitTest, called by PendingSpecimenTestExists. It
        /// has the same parameter handling and wraps failures the same way.
        /// </summary>
        public static DataTable GetPendingSpecimenTest(string specimenUid, string divisionCode, PendingTestStatus pendingTestStatusId, int bloodTestTypeId)
        {
            DataSet dataSet;
            SqlParameter[] parms = new SqlParameter[4]{new SqlParameter("@SpecimenUid", SqlDbType.VarChar),
                                                        new SqlParameter("@DivisionCode", SqlDbType.VarChar),
                                                        new SqlParameter("@PendingTestStatusId", SqlDbType.Int),
                                                        new SqlParameter("@BloodTestTypeId", SqlDbType.Int)};
            parms[0].Value = specimenUid;
            parms[1].Value = divisionCode;
            parms[2].Value = (int)pendingTestStatusId;
            parms[3].Value = bloodTestTypeId;
            try
            {
                dataSet = StoredProcedure.GetData("spHL7GetPendingSpecimenTest", parms);
            }
            catch (Exception exc)
            {
                throw new DataAccessLayerException(
                    $"Internal error: Internal error: can't get pending specimen test data from VBECS DB for SpecimenUid: {specimenUid}, DivsionCode: {divisionCode}, PendingTestStatusId {pendingTestStatusId} and BloodTestTypId: {bloodTestTypeId}", exc);
            }
            return dataSet.Tables[0];
        }

        /// <summary>
        /// ProcessTestResults uses the row count of this result to decide that the unit exists.
        /// GetPendingBloodUnitTests reads BloodUnitGuid from its first row.
        /// </summary>
        public static DataTable GetBloodUnit(string unitId, string divisionCode)
        {
            DataSet dataSet;
            SqlParameter[] parms = new SqlParameter[2] { new SqlParameter("@unitId", SqlDbType.VarChar),
                                                          new SqlParameter("@divisioncode", SqlDbType.VarChar) };
            parms[0].Value = unitId;
            parms[1].Value = divisionCode;

            try
            {
                dataSet = StoredProcedure.GetData("dbo.spGetBloodUnitsByUnitId", parms);
            }
            catch (Exception exc)
            {
                throw new DataAccessLayerException(
                    $"Internal error: can't get blood unit data from VBECS DB for UnitId: {unitId}, DivsionCode: {divisionCode}.", exc);
            }
            return dataSet.Tables[0];
        }

        /// <summary>
        /// Looks up ordered tests by specimen UID, panel name and division. An empty or null blood
        /// test name is sent as a database null rather than an empty string. ProcessTestResults
        /// calls it with string.Empty for the panel-level check, while GetPendingSpecimenTests
        /// passes each OBX test name.
        /// </summary>
        public static DataTable GetSpecimen(string specimenUid, string testPanelName, string bloodTestName, string divisionCode)
        {
            DataSet dataSet;
            SqlParameter[] parms = new SqlParameter[4] { new SqlParameter("@SpecimenUid", SqlDbType.VarChar),
                                                          new SqlParameter("@TestPanelName", SqlDbType.VarChar),
                                                          new SqlParameter("@BloodTestName", SqlDbType.VarChar),
                                                          new SqlParameter("@divisioncode", SqlDbType.VarChar)};
            parms[0].Value = specimenUid;
            parms[1].Value = testPanelName;
            parms[2].Value = string.IsNullOrEmpty(bloodTestName) ? null : bloodTestName;
            parms[3].Value = divisionCode;

            try
            {
                dataSet = StoredProcedure.GetData("spHL7GetOrderedTestBySpecimenUIDAndTestName", parms);
            }
            catch (Exception exc)
            {
                throw new DataAccessLayerException(
                    $"Internal error: can't get specimen data from VBECS DB for UpecimenUid: {specimenUid}, TestPanelName: {testPanelName}.", exc);
            }
            // Unlike the other readers, this returns an empty DataTable when no table came back.
            // Callers can therefore test Rows.Count without a null check.
            return dataSet != null && dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable();
        }

        /// <summary>
        /// In the crossmatch path, ProcessTestResults replaces the unit table with this result.
        /// GetPendingBloodUnitTests then reads the ordered-test columns (OrderableTestId,
        /// OrderedTestGuid, OrderedUnitGuid, OrderedComponentGuid, PatientSpecimenGuid, RowVersion)
        /// from these rows.
        /// </summary>
        public static DataTable HL7GetXMBySpecimenUIDAndUnitID(string specimenUid, string bloodUnitId, string divisionCode)
        {
            DataSet dataSet;
            SqlParameter[] parms = new SqlParameter[3]{new SqlParameter("@SpecimenUid", SqlDbType.VarChar),
                                                        new SqlParameter("@eyeReadableUnitId", SqlDbType.VarChar),
                                                        new SqlParameter("@divisioncode", SqlDbType.VarChar)};
            parms[0].Value = specimenUid;
            parms[1].Value = bloodUnitId;
            parms[2].Value = divisionCode;
            try
            {
                dataSet = StoredProcedure.GetData("spHL7GetXMBySpecimenUIDAndUnitID", parms);
            }
            catch (Exception exc)
            {
                throw new DataAccessLayerException(
                    $"Internal error: can't get XM data from VBECS DB for UpecimenUid: {specimenUid}, BloodUnitId: {bloodUnitId}, DivisionCode {divisionCode}.", exc);
            }
            return dataSet.Tables[0];
        }

        /// <summary>
        /// Returns the first matching user row or null. A too-short ID adds an error and returns
        /// null without a query. No match returns null with no error added here, because
        /// ProcessPendingTestResults reports it. More than one match adds an error but still
        /// returns the first row.
        /// </summary>
        public static DataRow GetUserRecord(string userId, ref List<string> validationErrors)
        {
            if (userId.Length < MIN_USER_ID_LENGTH)
            {
                validationErrors.Add($"Tech ID: {userId} is required to be at least {MIN_USER_ID_LENGTH} long.");
                return null;
            }

            SqlParameter[] parms = new SqlParameter[2] { new SqlParameter("@vbecsuserid", SqlDbType.VarChar),
                                                          new SqlParameter("@searchallusers", SqlDbType.Bit)};
            parms[0].Value = userId;
            // @searchallusers is always sent as true.
            parms[1].Value = true;
            DataTable dataTable;

            try
            {
                dataTable = StoredProcedure.GetDataTable("spHL7GetVbecsUserWithVariableLengthID", parms);
            }
            catch (Exception exc)
            {
                throw new DataAccessLayerException(
                    $"Internal error: can't get user data from VBECS DB for UserId: {userId}, SearchAllUsers: {1}.", exc);
            }

            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                return null;
            }

            if (dataTable.Rows.Count > 1)
            {
                validationErrors.Add($"Tech ID: {userId} is insufficiently unique.");
            }
            return dataTable.Rows[0];
        }

        /// <summary>
        /// Resolves the panel name and OBX test name to BloodTestTypeId and an optional
        /// AntigenTestTypeId. Both outs start at 0, and false is returned with an error when no row
        /// comes back or either value is not an integer. An empty or null AntigenTestTypeId leaves
        /// mappedTypeId at 0 and still returns true, and callers read 0 as no mapped type.
        /// </summary>
        public static bool GetTestTypeMapping(string testName, string testType, int orderableTestId, out int testTypeId, out int mappedTypeId, ref List<string> validationErrors)
        {
            testTypeId = 0;
            mappedTypeId = 0;
            SqlParameter[] parms = { new SqlParameter("@BloodTestPanelName", SqlDbType.VarChar),
                                      new SqlParameter("@BloodTestName", SqlDbType.VarChar),
                                      new SqlParameter("@OrderableTestId", SqlDbType.Int) };
            parms[0].Value = testName;
            parms[1].Value = testType;
            // A zero orderable test ID is sent as DBNull. This covers blood unit tests outside
            // crossmatch and the crossmatch Interp tests that XMInterpISHandling resets to 0.
            parms[2].Value = orderableTestId != 0 ? (object)orderableTestId : DBNull.Value;
            DataTable dataTable;
            try
            {
                dataTable = StoredProcedure.GetDataTable("spHL7GetBloodTestTypeMapping", parms);
            }
            catch (Exception exc)
            {
                throw new DataAccessLayerException(
                    $"Internal error: can't get test type mapping from VBECS DBfor TestName: {testName}, TestType: {testType} and orderableTestId {orderableTestId}.", exc);
            }
            if (dataTable == null || dataTable.Rows.Count == 0 || dataTable.Rows[0].ItemArray.Length == 0)
            {
                validationErrors.Add($"PendingResultController.GetTestTypeMapping: Failed to find TestTypeId for TestName: {testName} and TestType {testType}.");
                return false;
            }

            // ToString keeps this working whether the column arrives as an int or as text. For
            // example, "12" parses to 12, while a DBNull gives an empty string that fails to
            // parse.
            if (!int.TryParse(dataTable.Rows[0]["BloodTestTypeId"].ToString(), out testTypeId))
            {
                validationErrors.Add($"PendingResultController.GetTestTypeMapping: Cannot convert TestTypeId {dataTable.Rows[0]["BloodTestTypeId"]} to type int.");
                return false;
            }
            if (dataTable.Rows[0].ItemArray.Length < 1)
            {
                validationErrors.Add($"PendingResultController.GetTestTypeMapping: mapped type ID doesn't exist for test type id {testTypeId}.");
                return false;
            }

            // DBNull.ToString() is empty, so a database null takes this same path as a missing
            // value and leaves mappedTypeId at 0.
            if (dataTable.Rows[0]["AntigenTestTypeId"] != null && !string.IsNullOrEmpty(dataTable.Rows[0]["AntigenTestTypeId"].ToString()))
            {
                if (!int.TryParse(dataTable.Rows[0]["AntigenTestTypeId"].ToString(), out mappedTypeId))
                {
                    validationErrors.Add($"PendingResultController.GetTestTypeMapping: Cannot convert MappedTypeId {dataTable.Rows[0]["AntigenTestTypeId"]} to type int.");
                    return false;
                }
            }

            return true;
        }
        #endregion

        #region Interpreters
        /// <summary>
        /// Queues at most one task-status row per ordered test. If the table already holds a row
        /// with this OrderedTestGuid, it returns false without an error, so the repeated calls from
        /// the interpreters and from ProcessPendingTestResults never duplicate a row. The queued
        /// row marks the task Resulted and carries the test's RowVersion and technician. It returns
        /// true only when the row count grew by one.
        /// </summary>
        public static bool AddUpdateOrderedTestTaskStatus(ref DataTable updateTaskStatus, PendingTest pendingTest, ref List<string> errorList)
        {
            // Search for an existing row for this ordered test
            if (updateTaskStatus.Select("orderedtestguid='" + pendingTest.OrderedTestGuid + "'").Length > 0)
            {
                return false;
            }

            // The new row is attached only by Rows.Add, so returning early on an empty GUID leaves
            // the table unchanged.
            var dr = updateTaskStatus.NewRow();

            if (pendingTest.OrderedTestGuid == Guid.Empty)
            {
                errorList.Add($"PendingResultController.AddUpdateOrderedTestTaskStatus: OrderedTestGuid is null.");
                return false;
            }
            else
            {
                dr["OrderedTestGuid"] = pendingTest.OrderedTestGuid;
            }
            dr["TaskStatusCode"] = Utility.GetTaskStatusCodeFromEnum(TaskStatus.Resulted);
            dr["RowVersion"] = pendingTest.RowVersion;
            // LastUpdateFunctionId is an int column in GetOrderTaskStatusSprocTable, and every row
            // from this class gets the HL7Task function.
            dr["LastUpdateFunctionId"] = UpdateFunction.HL7Task;
            dr["LastUpdateUser"] = pendingTest.TestTechId;
            int recordCount = updateTaskStatus.Rows.Count;
            updateTaskStatus.Rows.Add(dr);
            return updateTaskStatus.Rows.Count == recordCount + 1;
        }

        /// <summary>
        /// Empty GUIDs become database nulls. The pending status is always written as Pending for
        /// specimen rows, whatever the test carries.
        /// </summary>
        public static bool AddPendingSpecimenRow(ref DataTable pendingResultTable, PendingSpecimenTest pendingTest)
        {
            // The column names must match GetInsertPendingPatientSpecimenTestSprocTable, because
            // the DataRow indexer throws for an unknown column. TaskStatusCode and RowVersion are
            // not part of a specimen pending row; they travel only in the task-status table.
            var dr = pendingResultTable.NewRow();

            if (pendingTest.OrderedTestGuid == Guid.Empty)
            {
                dr["OrderedTestGuid"] = DBNull.Value;
            }
            else
            {
                dr["OrderedTestGuid"] = pendingTest.OrderedTestGuid;
            }

            if (pendingTest.PatientSpecimenGuid == Guid.Empty)
            {
                dr["PatientSpecimenGuid"] = DBNull.Value;
            }
            else
            {
                dr["PatientSpecimenGuid"] = pendingTest.PatientSpecimenGuid;
            }

            dr["BloodTestTypeId"] = pendingTest.BloodTestTypeId;
            dr["TestDate"] = pendingTest.TestDate;
            dr["TestTechId"] = pendingTest.TestTechId;
            dr["TestResultId"] = pendingTest.TestResultId;
            dr["AutoInstrumentName"] = pendingTest.AutoInstrumentName;
            dr["AutoInstrumentComments"] = pendingTest.AutoInstrumentComments;
            dr["DivisionCode"] = pendingTest.DivisionCode;
            dr["PendingTestStatusId"] = (int)PendingTestStatus.Pending;
            // GetPendingSpecimenTests sets ResultSetGuid to the OrderedTestGuid, so the tests of
            // one order share a result set. Unlike the GUID columns above, an empty value here is
            // written as Guid.Empty, not DBNull.
            dr["SpecimenResultSetGuid"] = pendingTest.ResultSetGuid;
            dr["LastUpdateUser"] = pendingTest.LastUpdateUser;
            dr["LastUpdateFunctionId"] = UpdateFunction.HL7Task;
            var recordCount = pendingResultTable.Rows.Count;
            pendingResultTable.Rows.Add(dr);
            return pendingResultTable.Rows.Count == recordCount + 1;
        }

        /// <summary>
        /// Unit counterpart of AddPendingSpecimenRow. Every GUID column, including
        /// UnitResultSetGuid, becomes DBNull when empty. PendingTestStatusId is taken from the
        /// test, and GetPendingBloodUnitTests sets it to Pending. The return value has the same
        /// meaning as in the specimen version.
        /// </summary>
        public static bool AddPendingUnitRow(ref DataTable pendingResultTable, PendingBloodUnitTest pendingTest)
        {
            var dr = pendingResultTable.NewRow();

            if (pendingTest.BloodUnitTestGuid == Guid.Empty)
            {
                dr["BloodUnitTestGuid"] = DBNull.Value;
            }
            else
            {
                dr["BloodUnitTestGuid"] = pendingTest.BloodUnitTestGuid;
            }

            if (pendingTest.BloodUnitGuid == Guid.Empty)
            {
                dr["BloodUnitGuid"] = DBNull.Value;
            }
            else
            {
                dr["BloodUnitGuid"] = pendingTest.BloodUnitGuid;
            }

            if (pendingTest.OrderedUnitGuid == Guid.Empty)
            {
                dr["OrderedUnitGuid"] = DBNull.Value;
            }
            else
            {
                dr["OrderedUnitGuid"] = pendingTest.OrderedUnitGuid;
            }

            dr["BloodTestTypeId"] = pendingTest.BloodTestTypeId;
            dr["BloodUnitId"] = pendingTest.BloodUnitId;
            dr["TestDate"] = pendingTest.TestDate;
            dr["TestTechId"] = pendingTest.TestTechId;
            dr["TestResultId"] = pendingTest.TestResultId;
            dr["AutoInstrumentComments"] = pendingTest.AutoInstrumentComments;

            if (pendingTest.OrderedTestGuid == Guid.Empty)
            {
                dr["OrderedTestGuid"] = DBNull.Value;
            }
            else
            {
                dr["OrderedTestGuid"] = pendingTest.OrderedTestGuid;
            }

            if (pendingTest.OrderedComponentGuid == Guid.Empty)
            {
                dr["OrderedComponentGuid"] = DBNull.Value;
            }
            else
            {
                dr["OrderedComponentGuid"] = pendingTest.OrderedComponentGuid;
            }

            dr["AutoInstrumentName"] = pendingTest.AutoInstrumentName;
            dr["DivisionCode"] = pendingTest.DivisionCode;
            dr["PendingTestStatusId"] = pendingTest.PendingTestStatusId;

            if (pendingTest.ResultSetGuid == Guid.Empty)
            {
                dr["UnitResultSetGuid"] = DBNull.Value;
            }
            else
            {
                dr["UnitResultSetGuid"] = pendingTest.ResultSetGuid;
            }

            dr["LastUpdateUser"] = pendingTest.LastUpdateUser;
            dr["LastUpdateFunctionId"] = UpdateFunction.HL7Task;
            var recordCount = pendingResultTable.Rows.Count;
            pendingResultTable.Rows.Add(dr);
            return pendingResultTable.Rows.Count == recordCount + 1;
        }

        /// <summary>
        /// Used when a result's mapping has an AntigenTestTypeId (DAT panels). It queues an extra
        /// row: a copy of the test moved to the mapped type, with the result reduced by
        /// AntigenLookUp. A grade "3" adds a P row, "0" adds an N row, and "X" is rejected. The
        /// caller's object is not changed, so ProcessPendingTestResults still queues the graded row
        /// for the original type afterwards.
        /// </summary>
        public static bool AntigenProcessing(int mappedTypeId, PendingTest pendingTest, string comment, ref DataTable pendingDataTable, ref DataTable updateOrderTable, ref List<string> errorList)
        {
            // PendingBlood Unit or PendingSpecimen
            PendingTest newPendTest;

            if (pendingTest is PendingBloodUnitTest)
            {
                // The copy constructor is chosen by runtime type so the new row keeps every unit
                // or specimen field. Changing the copy's type ID and comment does not alter the
                // caller's test.
                newPendTest = new PendingBloodUnitTest((PendingBloodUnitTest)pendingTest);
            }
            else
            {
                newPendTest = new PendingSpecimenTest((PendingSpecimenTest)pendingTest);
            }

            newPendTest.BloodTestTypeId = mappedTypeId;

            if (string.IsNullOrEmpty(comment))
            {
                newPendTest.AutoInstrumentComments = string.Empty;
            }
            else
            {
                newPendTest.AutoInstrumentComments = comment;
            }

            // AntigenLookup adds its own error on a miss. The null it returns makes this method
            // add a second error and return false, so the caller skips the original test as well.
            newPendTest.TestResultId = AntigenLookup(newPendTest, ref errorList);
            if (string.IsNullOrEmpty(newPendTest.TestResultId))
            {
                errorList.Add($"Not supported antigen test result ID: {newPendTest.TestResultId} on Test: {newPendTest.OrderableTestName} For Blood Test {newPendTest.BloodTestTypeName}.");
                return false;
            }

            if (pendingTest is PendingBloodUnitTest)
            {
                AddPendingUnitRow(ref pendingDataTable, (PendingBloodUnitTest)newPendTest);
            }
            else
            {
                AddPendingSpecimenRow(ref pendingDataTable, (PendingSpecimenTest)newPendTest);
                // TaskStatusCode is the string read from the specimen query, and it is compared
                // with the string form of the Resulted code. Already resulted orders get no status
                // row.
                if (pendingTest.TaskStatusCode != Utility.GetTaskStatusCodeFromEnum(TaskStatus.Resulted).ToString())
                {
                    AddUpdateOrderedTestTaskStatus(ref updateOrderTable, newPendTest, ref errorList);
                }
            }
            return true;
        }

        /// <summary>
        /// Splits a combined ABO/Rh interpretation on whitespace into exactly two tokens. The first
        /// token goes into a copied row under the current type, mapped by InterpLookup. The second
        /// is handed back in testResultText for the caller to store under the mapped type. For
        /// example, "O Neg" queues O now, and the original test later becomes N. "AB" alone, or "A
        /// Pos" with two spaces (which gives an empty middle token), fails the count check.
        /// </summary>
        public static bool AboRhIterpProcessing(int testTypeId, string testComment, PendingTest pendingTest, out string testResultText, ref DataTable pendingDataTable, ref DataTable updateOrderTable, ref List<string> errorList)
        {
            testResultText = string.Empty;
            var array = pendingTest.TestResultText.Split();
            // Split() with no arguments splits on any whitespace and keeps empty entries, so the
            // count check also rejects repeated separators.
            if (array.Count() != 2)
            {
                errorList.Add($"Not supported ABORh intrepritaion invalid count: {pendingTest.TestResultId} on Test: {pendingTest.OrderableTestName} For Blood Test {pendingTest.BloodTestTypeName}.");
                return false;
            }

            // PendingBloodUnit or PendingSpecimen
            PendingTest newPendTest;
            if (pendingTest is PendingBloodUnitTest)
            {
                newPendTest = new PendingBloodUnitTest((PendingBloodUnitTest)pendingTest);
            }
            else
            {
                newPendTest = new PendingSpecimenTest((PendingSpecimenTest)pendingTest);
            }

            newPendTest.TestResultText = array[0];
            testResultText = array[1];
            if (string.IsNullOrEmpty(testComment))
            {
                newPendTest.AutoInstrumentComments = string.Empty;
            }
            else
            {
                newPendTest.AutoInstrumentComments = testComment;
            }

            newPendTest.TestResultId = InterpResultLookup(newPendTest, ref errorList);
            if (string.IsNullOrEmpty(newPendTest.TestResultId))
            {
                errorList.Add($"Not supported ABORh intrepritaion result ID: {newPendTest.TestResultId} on Test: {newPendTest.OrderableTestName} For Blood Test {newPendTest.BloodTestTypeName}.");
                return false;
            }

            if (pendingTest is PendingBloodUnitTest)
            {
                AddPendingUnitRow(ref pendingDataTable, (PendingBloodUnitTest)newPendTest);
            }
            else
            {
                AddPendingSpecimenRow(ref pendingDataTable, (PendingSpecimenTest)newPendTest);
                if (pendingTest.TaskStatusCode != Utility.GetTaskStatusCodeFromEnum(TaskStatus.Resulted).ToString())
                {
                    AddUpdateOrderedTestTaskStatus(ref updateOrderTable, newPendTest, ref errorList);
                }
            }
            return true;
        }

        /// <summary>
        /// Works only when exactly two tests have names containing "AntiD". Both results must be
        /// TestResultLookup keys and must agree after the AntigenLookUp reduction: "2" and "4" both
        /// give P and merge, while "2" and "0" add an error and leave the list unchanged. On
        /// success both tests are removed, and the first one, renamed "AntiD", is added back at the
        /// end.
        /// </summary>
        public static void AntiD1AntiD2Compare(ref List<PendingTest> pendingTests, ref List<string> errorList)
        {
            var antiDTests = pendingTests.FindAll(x => x.BloodTestTypeName.Contains("AntiD"));
            if (antiDTests.Any() && antiDTests.Count == 2)
            {
                // The casts require specimen tests. ProcessPendingTestResults calls this method
                // only for the TAS and PatientABORh panels, which come from the specimen branch.
                var antiD1Test = (PendingSpecimenTest)antiDTests[0];
                var antiD2Test = (PendingSpecimenTest)antiDTests[1];
                if (!TestResultLookup.Contains(antiD1Test.TestResultText))
                {
                    errorList.Add($"Not supported AntiD1 test result ID: {antiD1Test.TestResultId} on Test: {antiD1Test.OrderableTestName} For Blood Test {antiD1Test.BloodTestTypeName}.");
                    return;
                }
                if (!TestResultLookup.Contains(antiD2Test.TestResultText))
                {
                    errorList.Add($"Not supported AntiD2 test result ID: {antiD2Test.TestResultId} on Test: {antiD2Test.OrderableTestName} For Blood Test {antiD2Test.BloodTestTypeName}.");
                    return;
                }
                // The AntigenLookUp indexer returns null for keys it lacks, such as X or the empty
                // string. Two X results therefore compare equal and merge, while X against "0" is
                // reported as a mismatch.
                if (AntigenLookUp[antiD1Test.TestResultText] != AntigenLookUp[antiD2Test.TestResultText])
                {
                    errorList.Add($"Not supported AntiD1 test result {antiD1Test.TestResultText} is not equal to AntiD2 test result ID: {antiD2Test.TestResultText} on Test: {antiD2Test.OrderableTestName} For Blood Test {antiD2Test.BloodTestTypeName}.");
                    return;
                }

                // Removal is by name containment, so only tests named with AntiD1 or AntiD2 leave
                // the list before the renamed first test is added.
                pendingTests.RemoveAll(x => x.BloodTestTypeName.Contains("AntiD1"));
                pendingTests.RemoveAll(x => x.BloodTestTypeName.Contains("AntiD2"));
                antiD1Test.BloodTestTypeName = "AntiD";
                pendingTests.Add(antiD1Test);
            }
        }

        /// <summary>
        /// Crossmatch-only preparation of the test list. With two Interp tests, each is normalised
        /// and the pair is combined into a new "XMInterp" test; for example, "Comp" and
        /// "Incompatible" give "CI", which becomes I. With one Interp test, only that test is
        /// normalised. Finally a placeholder "IS" test with result X is appended when no test is
        /// named exactly "IS".
        /// </summary>
        public static void XMInterpISHandling(ref List<PendingTest> pendingTests, ref List<string> errorList)
        {
            // the interp handling is for CrossMatch
            var interpTests = pendingTests.FindAll(x => x.BloodTestTypeName.Contains("Interp"));
            if (interpTests.Any() && interpTests.Count == 2)
            {
                var interp1 = (PendingBloodUnitTest)interpTests[0];
                var interp2 = (PendingBloodUnitTest)interpTests[1];
                if (!XMInterpLookup.Contains(interp1.TestResultText))
                {
                    errorList.Add($"Not supported Interp: {interp1.TestResultText} on Test: {interp1.OrderableTestName} For Blood Test {interp1.BloodTestTypeName}.");
                    return;
                }
                if (!XMInterpLookup.Contains(interp2.TestResultText))
                {
                    errorList.Add($"Not supported Interp: {interp2.TestResultText} on Test: {interp2.OrderableTestName} For Blood Test {interp2.BloodTestTypeName}.");
                    return;
                }
                var lookupKey = (string)XMInterpLookup[interp1.TestResultText] + (string)XMInterpLookup[interp2.TestResultText];
                if (!XMInterpCombinedLookup.Contains(lookupKey))
                {
                    errorList.Add($"Not supported Interp: {interp1.TestResultText} on Test: {interp1.OrderableTestName} For Blood Test {interp1.BloodTestTypeName}.");
                    return;
                }

                // The combined test is copied before interp1 has its OrderableTestId reset.
                // XMInterp therefore keeps the orderable test ID for its type mapping, while the
                // two source tests are mapped with DBNull.
                var newTest = new PendingBloodUnitTest(interp1);
                newTest.BloodTestTypeName = "XMInterp";
                newTest.TestResultText = (string)XMInterpCombinedLookup[lookupKey];
                newTest.TestResultId = (string)XMInterpCombinedLookup[lookupKey];
                pendingTests.Add(newTest);
                // These IDs are what get stored, because ProcessPendingTestResults skips
                // InterpResultLookup for crossmatch Interp tests and writes TestResultId as set
                // here.
                interp1.TestResultId = (string)XMInterpLookup[interp1.TestResultText];
                interp1.OrderableTestId = 0;
                interp2.TestResultId = (string)XMInterpLookup[interp2.TestResultText];
                interp2.OrderableTestId = 0;
            }
            else if (interpTests.Any() && interpTests.Count == 1)
            {
                var interp1 = interpTests[0];
                if (!XMInterpLookup.Contains(interp1.TestResultText))
                {
                    errorList.Add($"Not supported Interp: {interp1.TestResultText} on Test: {interp1.OrderableTestName} For Blood Test {interp1.BloodTestTypeName}.");
                    return;
                }
                interp1.TestResultId = (string)XMInterpLookup[interp1.TestResultText];
            }

            // Fill in IS
            if (pendingTests.Any())
            {
                if (pendingTests.Exists(x => x.BloodTestTypeName == "IS") == false)
                {
                    // Copies every field of the first test in the list, including its technician,
                    // date and unit GUIDs. The casts rely on the crossmatch path holding only
                    // PendingBloodUnitTest objects.
                    var newTest = new PendingBloodUnitTest((PendingBloodUnitTest)pendingTests[0]);
                    newTest.BloodTestTypeName = "IS";
                    newTest.TestResultText = "X";
                    newTest.TestResultId = "X";
                    pendingTests.Add(newTest);
                }
            }
        }

        /// <summary>
        /// The four lookups below share one pattern: they return the mapped code, or add an error
        /// and return null. Callers treat a null or empty result as a reason to skip that test, and
        /// the added error blocks the write.
        /// </summary>
        public static string ResultLookup(PendingTest pendingTest, ref List<string> errorList)
        {
            if (!TestResultLookup.Contains(pendingTest.TestResultText))
            {
                errorList.Add($"Not supported test result ID: {pendingTest.TestResultId} on Test: {pendingTest.OrderableTestName} For Blood Test {pendingTest.BloodTestTypeName}.");
                return null;
            }
            return TestResultLookup[pendingTest.TestResultText].ToString();
        }

        public static string AntigenLookup(PendingTest pendingTest, ref List<string> errorList)
        {
            if (!AntigenLookUp.Contains(pendingTest.TestResultText))
            {
                errorList.Add($"Not supported test result ID: {pendingTest.TestResultText} on Test: {pendingTest.OrderableTestName} For Blood Test {pendingTest.BloodTestTypeName}.");
                return null;
            }
            return AntigenLookUp[pendingTest.TestResultText].ToString();
        }

        public static string XMInterpResultLookup(PendingTest pendingTest, ref List<string> errorList)
        {
            if (!XMInterpLookup.Contains(pendingTest.TestResultText))
            {
                errorList.Add($"Not supported test interpritation ID: {pendingTest.TestResultText} on Test: {pendingTest.OrderableTestName} For Blood Test {pendingTest.BloodTestTypeName}.");
                return null;
            }
            return XMInterpLookup[pendingTest.TestResultText].ToString();
        }

        public static string InterpResultLookup(PendingTest pendingTest, ref List<string> errorList)
        {
            if (!InterpLookup.Contains(pendingTest.TestResultText))
            {
                errorList.Add($"Not supported test interpritation ID: {pendingTest.TestResultText} on Test: {pendingTest.OrderableTestName} For Blood Test {pendingTest.BloodTestTypeName}.");
                return null;
            }
            return InterpLookup[pendingTest.TestResultText].ToString();
        }

        /// <summary>
        /// True when at least one row with Pending status already exists for this specimen and
        /// blood test type. ProcessPendingTestResults uses this to refuse duplicate pending
        /// results.
        /// </summary>
        public static bool PendingSpecimenTestExists(string specimenUID, string divisionCode, int bloodTestType)
        {
            var pendingSpecimenTestTable = GetPendingSpecimenTest(specimenUID, divisionCode, PendingTestStatus.Pending, bloodTestType);
            return pendingSpecimenTestTable != null && pendingSpecimenTestTable.Rows.Count > 0;
        }

        /// <summary>
        /// Unit counterpart of PendingSpecimenTestExists. A query failure surfaces as
        /// DataAccessLayerException from GetPendingBloodUnitTest.
        /// </summary>
        public static bool PendingBloodUnitTestExists(string unitId, string divisionCode, int bloodTestType)
        {
            var pendingUnitTestTable = GetPendingBloodUnitTest(unitId, divisionCode, PendingTestStatus.Pending, bloodTestType);
            return pendingUnitTestTable != null && pendingUnitTestTable.Rows.Count > 0;
        }

        /// <summary>
        /// Entry point for one message; an empty returned list means the rows were written. The OBX
        /// checks below only record errors, which later block the write. Routing: crossmatch needs
        /// the unit and crossmatch rows; a unit with a specimen order or without one goes down the
        /// unit path; a specimen order alone goes down the specimen path; anything else is reported
        /// as not found.
        /// </summary>
        public static List<string> ProcessTestResults(HL7AIOruMessage message, BloodTestPanelName bloodTestPanelName)
        {
            var isCrossMatch = false;
            var errorList = new List<string>();
            var bloodUnitData = GetBloodUnit(message.Obr.UnitId, message.Msh.ReceivingFacility);
            var unitExists = bloodUnitData != null && bloodUnitData.Rows.Count > 0;

            // GroupBy plus Skip(1) yields a value only for a test type that appears more than
            // once. For example, two OBX segments with the same OBX.3 add one error.
            if (message.ObxSegments.GroupBy(s => s.TestTypeId).SelectMany(grp => grp.Skip(1)).Any())
            {
                errorList.Add($"Duplcate Tests in Message OBX.3.");
            }
            // If an Observation Result Status is not 'F' (Final), add an error 
            if (message.ObxSegments.Where(x => HL7Utility.GetObservationResultStatusEnumFromChar(x.SpecimenActionCode) != ObservationResultStatus.ObservationComplete).Any())
            {
                errorList.Add($"Invalid Observation Result Status OBX.11.");
            }

            // check to see if this is a cross match
            var sprocArray = new ArrayList();
            // sprocArray and dtArray are parallel: the procedure at each index runs with the table
            // at the same index. ProcessPendingTestResults appends the pairs, and
            // TransactionalGetValue runs them in one transaction.
            var dtArray = new ArrayList();

            // For crossmatch, both the unit and a crossmatch row for the specimen and unit must
            // exist. Afterwards bloodUnitData holds the crossmatch rows and isCrossMatch is true.
            if (bloodTestPanelName == BloodTestPanelName.CrossMatch)
            {
                if (!unitExists)
                {
                    errorList.Add($"No Crossmatch Blood Unit  Available for Identifier: {message.Obr.UnitId}.");
                    return errorList;
                }

                bloodUnitData = HL7GetXMBySpecimenUIDAndUnitID(message.Obr.SpecimenUid, message.Obr.UnitId, message.Msh.ReceivingFacility);
                isCrossMatch = bloodUnitData.Rows.Count > 0;

                if (!isCrossMatch)
                {
                    errorList.Add($"No Crossmatch Specimen Available for Identifier: {message.Obr.SpecimenUid}.");
                    return errorList;
                }
            }
            else if (unitExists && bloodTestPanelName != BloodTestPanelName.ABORh && bloodTestPanelName != BloodTestPanelName.DAT && bloodTestPanelName != BloodTestPanelName.AntibodyID)
            {
                // Outside crossmatch, an existing unit accepts only the ABORh, DAT and AntibodyID
                // panels. Any other panel stops processing here.
                errorList.Add($"Invalid Test: {bloodTestPanelName} For Blood Unit Identifier: {message.Obr.UnitId}.");
                return errorList;
            }

            // check to see if the OBR.7 is a Specimen UID
            DataTable specimenTable = null;
            // Outside crossmatch, isCrossMatch is reused to mean that an ordered test was found
            // for the specimen UID and panel name. That flag routes to the specimen branch below.
            if (!isCrossMatch)
            {
                // Look for Specimen
                specimenTable = GetSpecimen(message.Obr.SpecimenUid, message.Obr.TestName, string.Empty, message.Msh.ReceivingFacility);
                isCrossMatch = specimenTable != null && specimenTable.Rows.Count > 0;
            }
            #region Data Process

            // Reached for a crossmatch, and also for an allowed unit panel whose OBR identifiers
            // match both a unit and a specimen order. In both cases the results are processed as
            // unit tests.
            if (unitExists && isCrossMatch)
            {
                string comment;
                var pendingBloodUnitTestList = GetPendingBloodUnitTests(message, ref bloodUnitData, out comment, bloodTestPanelName, ref errorList);
                // The cast succeeds because GetPendingBloodUnitTests builds a List<PendingTest>.
                // Errors from building the list and from processing are merged before the write
                // decision.
                errorList.AddRange(ProcessPendingTestResults((List<PendingTest>)pendingBloodUnitTestList, comment, ref sprocArray, ref dtArray, bloodTestPanelName));

                if (errorList.Count == 0)
                {
                    try
                    {
                        // All queued procedure and table pairs run in one transaction. Any failure
                        // is rethrown as DataAccessLayerException naming the branch.
                        new StoredProcedure().TransactionalGetValue(sprocArray, dtArray);
                    }
                    catch (Exception exc)
                    {
                        throw new DataAccessLayerException("Internal error: Crossmatch Insert Failed.", exc);
                    }
                }
                return errorList;
            }
            // A unit with no matching specimen order: the same processing as the crossmatch
            // branch, reported under its own error text.
            if (!isCrossMatch && unitExists)
            {
                string comment;
                var pendingBloodUnitList = GetPendingBloodUnitTests(message, ref bloodUnitData, out comment, bloodTestPanelName, ref errorList);
                errorList.AddRange(ProcessPendingTestResults((List<PendingTest>)pendingBloodUnitList, comment, ref sprocArray, ref dtArray, bloodTestPanelName));

                if (errorList.Count == 0)
                {
                    try
                    {
                        new StoredProcedure().TransactionalGetValue(sprocArray, dtArray);
                    }
                    catch (Exception exc)
                    {
                        throw new DataAccessLayerException("Internal error: Blood Unit Insert Failed.", exc);
                    }
                }
                return errorList;
            }
            // Reached only when a specimen order was found and no unit matched the OBR unit ID.
            if (isCrossMatch)
            {
                // Specimen
                if (specimenTable == null)
                {
                    errorList.Add("No specimen data for specimen results found");
                    return errorList;
                }

                // The ABORh panel is accepted only for blood units, so it is refused for a
                // specimen.
                if (bloodTestPanelName == BloodTestPanelName.ABORh)
                {
                    errorList.Add($"Invalid Test: {bloodTestPanelName} For Specimen Identifier: {message.Obr.SpecimenUid}.");
                    return errorList;
                }

                // More than one ordered test for the specimen and panel is allowed only for DAT
                // and AntigenTyping. For those, GetPendingSpecimenTests narrows each OBX to a
                // single order by its test name.
                if (specimenTable.Rows.Count > 1 && bloodTestPanelName != BloodTestPanelName.DAT && bloodTestPanelName != BloodTestPanelName.AntigenTyping)
                {
                    var orderableTestName = specimenTable.Rows[0]["OrderableTestName"] == DBNull.Value ? string.Empty : specimenTable.Rows[0]["OrderableTestName"].ToString();
                    errorList.Add($"Multiple Tests Exist for Specimen UID: {message.Obr.SpecimenUid} and Test Name: {orderableTestName}.");
                    return errorList;
                }

                string comment;
                var patientSpecimenList = GetPendingSpecimenTests(message, out comment, bloodTestPanelName, ref errorList);
                // Unlike the unit branches, building the specimen list stops here on any error,
                // including the earlier OBX.3 and OBX.11 errors, before any mapping or lookup
                // work.
                if (errorList.Count > 0)
                {
                    return errorList;
                }
                errorList.AddRange(ProcessPendingTestResults((List<PendingTest>)patientSpecimenList, comment, ref sprocArray, ref dtArray, bloodTestPanelName));

                if (errorList.Count == 0)
                {
                    try
                    {
                        new StoredProcedure().TransactionalGetValue(sprocArray, dtArray);
                    }
                    catch (Exception exc)
                    {
                        throw new DataAccessLayerException("Internal error: Patient Specimen Insert Failed.", exc);
                    }
                }
                return errorList;
            }
            // Neither a unit nor a specimen order matched. The message names a single identifier
            // when OBR gave the same value for both.
            if (message.Obr.UnitId == message.Obr.SpecimenUid)
            {
                errorList.Add($"No Blood Unit Or Specimen Available for Identifier: {message.Obr.UnitId}.");
            }
            else
            {
                errorList.Add($"No Blood Unit Or Specimen Available for Specimen UID: {message.Obr.SpecimenUid} and Blood Unit ID: {message.Obr.UnitId}.");
            }

            return errorList;

            #endregion
        }

        /// <summary>
        /// Builds one PendingBloodUnitTest per OBX whose test type does not contain "Comment". All
        /// tests share a fresh ResultSetGuid and the OBR-level fields. Callers pass a table with at
        /// least one row. With more than one row, BloodUnitGuid stays empty and is later written as
        /// DBNull.
        /// </summary>
        public static IList<PendingTest> GetPendingBloodUnitTests(HL7AIOruMessage message, ref DataTable bloodUnitTable, out string comment, BloodTestPanelName bloodTestPanelName, ref List<string> validationErrors)
        {
            var resultSetGuid = Guid.NewGuid();
            comment = message.Obr.TestComment;
            var bloodUnitGuid = bloodUnitTable.Rows.Count > 1 ? Guid.Empty : (Guid)bloodUnitTable.Rows[0]["BloodUnitGuid"];
            int orderTestId = 0;
            Guid orderedTestGuid = Guid.Empty;
            Guid orderedUnitGuid = Guid.Empty;
            Guid orderedComponentGuid = Guid.Empty;
            var patientSpecimenGuid = Guid.Empty;
            Guid bloodUnitStatusGuid = Guid.Empty;
            // Outside crossmatch, the ordered-test fields stay empty and RowVersion stays this
            // one-byte array. Only crossmatch reads them from the first table row.
            byte[] rowVersion = new byte[1];

            if (bloodTestPanelName == BloodTestPanelName.CrossMatch)
            {
                if (bloodUnitTable.Rows.Count > 1)
                {
                    bool testFound = bloodUnitTable.Select("orderedtestguid<>'" + DBNull.Value + "'").Length > 0;
                    bool repeatTestFound = bloodUnitTable.Select("orderedcomponentguid<>'" + DBNull.Value + "'").Length > 0;
                    if (testFound && repeatTestFound)
                    {
                        // This error does not stop building the list, but it blocks the
                        // transactional write in ProcessTestResults.
                        validationErrors.Add($"Test and Repeat Test Found For BloodUnitId: {message.Obr.UnitId} and SpecimenUid: {message.Obr.SpecimenUid}.");
                    }
                }

                orderTestId = (bloodUnitTable.Rows[0]["OrderableTestId"] == DBNull.Value) ? 0 : (int)bloodUnitTable.Rows[0]["OrderableTestId"];
                orderedTestGuid = (bloodUnitTable.Rows[0]["OrderedTestGuid"] == DBNull.Value) ? Guid.Empty : (Guid)bloodUnitTable.Rows[0]["OrderedTestGuid"];
                // OrderedUnitGuid is taken only when exactly one crossmatch row exists; with
                // several rows it stays empty. The other ordered fields always come from the first
                // row.
                orderedUnitGuid = (bloodUnitTable.Rows.Count == 1) ? bloodUnitTable.Rows[0]["OrderedUnitGuid"] == DBNull.Value ? Guid.Empty : (Guid)bloodUnitTable.Rows[0]["OrderedUnitGuid"] : Guid.Empty;
                orderedComponentGuid = (bloodUnitTable.Rows[0]["OrderedComponentGuid"] == DBNull.Value) ? Guid.Empty : (Guid)bloodUnitTable.Rows[0]["OrderedComponentGuid"];
                patientSpecimenGuid = (bloodUnitTable.Rows[0]["PatientSpecimenGuid"] == DBNull.Value) ? Guid.Empty : (Guid)bloodUnitTable.Rows[0]["PatientSpecimenGuid"];
                rowVersion = (bloodUnitTable.Rows[0]["RowVersion"] == DBNull.Value) ? null : (byte[])bloodUnitTable.Rows[0]["RowVersion"];
            }
            var pendingTestsList = new List<PendingTest>();
            foreach (var obx in message.ObxSegments)
            {
                PendingBloodUnitTest pendingTest = new PendingBloodUnitTest();

                if (!obx.TestTypeId.Contains("Comment"))
                {
                    pendingTest.BloodUnitGuid = bloodUnitGuid;
                    pendingTest.OrderedTestGuid = orderedTestGuid;
                    pendingTest.OrderedUnitGuid = orderedUnitGuid;
                    pendingTest.OrderedComponentGuid = orderedComponentGuid;
                    pendingTest.PatientSpecimenGuid = patientSpecimenGuid;
                    pendingTest.OrderableTestId = orderTestId;
                    pendingTest.BloodUnitStatusGuid = bloodUnitStatusGuid;
                    pendingTest.AutoInstrumentComments = comment;
                    pendingTest.OrderableTestName = message.Obr.TestName;
                    pendingTest.TestTechId = obx.TestTechId;
                    pendingTest.BloodTestTypeName = obx.TestTypeId;
                    pendingTest.TestDate = obx.TestDateTime;
                    pendingTest.TestResultText = obx.TestResultId;
                    pendingTest.DivisionCode = message.Msh.ReceivingFacility;
                    // Every built test starts as Pending. AddPendingUnitRow copies this value into
                    // the pending row.
                    pendingTest.PendingTestStatusId = (byte)PendingTestStatus.Pending;
                    pendingTest.AutoInstrumentName = message.Obr.InstrumentName;
                    pendingTest.RowVersion = rowVersion;
                    pendingTest.BloodUnitId = message.Obr.UnitId;
                    pendingTest.ResultSetGuid = resultSetGuid;
                    pendingTestsList.Add(pendingTest);
                }
            }

            return pendingTestsList;
        }

        /// <summary>
        /// Builds one PendingSpecimenTest per non-comment OBX by querying GetSpecimen with that
        /// OBX's test name. Exactly one row supplies the order GUIDs, RowVersion, orderable test ID
        /// and task status, and ResultSetGuid is set to the OrderedTestGuid. Several rows or none
        /// add an error and return at once with only the tests built so far. A null ObxSegments
        /// gives an empty list.
        /// </summary>
        public static IList<PendingTest> GetPendingSpecimenTests(HL7AIOruMessage message, out string comment, BloodTestPanelName bloodTestPanelName, ref List<string> validationErrors)
        {
            IList<PendingTest> pendingTestsList = new List<PendingTest>();
            comment = message.Obr.TestComment;
            if (message.ObxSegments == null) return pendingTestsList;
            foreach (var obx in message.ObxSegments)
            {
                PendingSpecimenTest pendingTest = new PendingSpecimenTest();
                if (!obx.TestTypeId.Contains("Comment"))
                {
                    pendingTest.OrderableTestName = message.Obr.TestName;
                    pendingTest.TestTechId = obx.TestTechId;
                    pendingTest.BloodTestTypeName = obx.TestTypeId;
                    pendingTest.TestDate = obx.TestDateTime;
                    pendingTest.TestResultText = obx.TestResultId;
                    pendingTest.DivisionCode = message.Msh.ReceivingFacility;
                    pendingTest.PendingTestStatusId = (byte)PendingTestStatus.Pending;
                    pendingTest.AutoInstrumentName = message.Obr.InstrumentName;
                    pendingTest.SpecimenUid = message.Obr.SpecimenUid;

                    DataTable specimenTable = GetSpecimen(message.Obr.SpecimenUid, message.Obr.TestName, obx.TestTypeId, message.Msh.ReceivingFacility);

                    // matching order was found.
                    if (specimenTable != null && specimenTable.Rows.Count == 1 && specimenTable.Rows[0].ItemArray.Any())
                    {
                        pendingTest.OrderedTestGuid = (Guid)specimenTable.Rows[0]["OrderedTestGuid"];
                        pendingTest.ResultSetGuid = pendingTest.OrderedTestGuid;

                        #region new custom additions
                        pendingTest.PatientSpecimenGuid = (Guid)specimenTable.Rows[0]["PatientSpecimenGuid"];
                        pendingTest.RowVersion = (byte[])specimenTable.Rows[0]["RowVersion"];
                        pendingTest.OrderName = specimenTable.Rows[0]["OrderableTestName"].ToString();
                        int orderTestId = 0;

                        // A non-integer OrderableTestId adds an error, but the test is still added
                        // with OrderableTestId 0. The error then stops ProcessTestResults before
                        // processing.
                        if (!Int32.TryParse(specimenTable.Rows[0]["OrderableTestId"].ToString(), out orderTestId))
                        {
                            validationErrors.Add($"PendingResultController.GetTestTypeMapping: Cannot convert TestTypeId: {specimenTable.Rows[0]["OrderableTestId"]} to type int for test name: {pendingTest.OrderName}.");
                        }
                        else
                        {
                            pendingTest.OrderableTestId = orderTestId;
                        }
                        pendingTest.TaskStatusCode = specimenTable.Rows[0]["TaskStatusCode"].ToString();
                        pendingTestsList.Add(pendingTest);
                        #endregion
                    }
                    else
                    {
                        if (specimenTable.Rows.Count > 1)
                        {
                            var orderableTestName = specimenTable.Rows[0]["OrderableTestName"] == null ? string.Empty : specimenTable.Rows[0]["OrderableTestName"].ToString();
                            validationErrors.Add($"Multiple Tests Exist for Specimen UID: {message.Obr.SpecimenUid} and Test Name: {orderableTestName}.");
                            return pendingTestsList;
                        }
                        if (specimenTable.Rows.Count < 1)
                        {
                            int testTypeId, mappedTypeId;
                            // This mapping call runs only for its side effect: a failed mapping
                            // adds its own error ahead of the not-found error below. Its outputs
                            // are not used.
                            GetTestTypeMapping(pendingTest.OrderableTestName, pendingTest.BloodTestTypeName, pendingTest.OrderableTestId, out testTypeId, out mappedTypeId, ref validationErrors);
                            validationErrors.Add($"No Blood Unit Or Specimen Available for Identifier: {message.Obr.SpecimenUid} and Test Name: {obx.TestTypeId}.");
                            return pendingTestsList;
                        }
                    }
                }
            }
            return pendingTestsList;
        }

        /// <summary>
        /// The core pipeline. The first test's type selects the unit or specimen path.
        /// Panel-specific preprocessing runs first, then a loop resolves each technician, type
        /// mapping and result code into row tables. Duplicate and lock checks follow, and the
        /// procedure and table pairs are appended to the caller's lists only when no error was
        /// recorded.
        /// </summary>
        public static List<string> ProcessPendingTestResults(List<PendingTest> pendingTests, string comment, ref ArrayList sprocArray, ref ArrayList dtArray, BloodTestPanelName bloodTestPanelName)
        {
            var returnErrList = new List<string>();
            var needsProcessing = false;
            // The extra antigen rows from AntigenProcessing are produced only for the DAT panel.
            if (bloodTestPanelName == BloodTestPanelName.DAT)
            {
                needsProcessing = true;
            }
            // An empty list gives a null first element, so it takes the specimen path.
            var isBloodUnitTest = pendingTests.FirstOrDefault() is PendingBloodUnitTest;

            // BLOODUNITTEST or XM = isBloodUnitTest is true
            var insertPendingPatientSpecimenTable = GetInsertPendingPatientSpecimenTestSprocTable();
            var insertPendingBloodUnitTestSprocTable = GetInsertPendingBloodUnitTestSprocTable();
            var orderTaskStatusSprocTable = GetOrderTaskStatusSprocTable();

            // Pre Processing... AntiD1 AntiD2 merge... since they both are reported as AntiD in VBECS DB.
            if (bloodTestPanelName == BloodTestPanelName.TAS || bloodTestPanelName == BloodTestPanelName.PatientABORh)
            {
                AntiD1AntiD2Compare(ref pendingTests, ref returnErrList);
            }
            else if (bloodTestPanelName == BloodTestPanelName.CrossMatch) //crossMatch
            {
                XMInterpISHandling(ref pendingTests, ref returnErrList);
                // The crossmatch order status is queued once here from the first test, because the
                // per-test status step in the loop runs only for specimen tests. Unit tests carry
                // a null TaskStatusCode, which never equals the Resulted code.
                if (pendingTests[0].OrderedTestGuid != Guid.Empty)
                {
                    if (pendingTests[0].TaskStatusCode != Utility.GetTaskStatusCodeFromEnum(TaskStatus.Resulted).ToString())
                    {
                        AddUpdateOrderedTestTaskStatus(ref orderTaskStatusSprocTable, pendingTests[0], ref returnErrList);
                    }
                }
            }

            // cache the user records for lookup
            var userRecord = new Dictionary<string, DataRow>();

            // Holds the UserEmail of the first technician resolved, or null when none resolves. In
            // that case SendLockingConflictEmail sends nothing.
            string emailAddress = null;
          
            // Start Pendng DataTable Loop
            foreach (PendingTest pendingTest in pendingTests)
            {
                int testTypeId = 0, mappedTypeId = 0;
                // Comments are cleared for every test. Only Interp tests other than RhInterp get
                // the OBR comment back below.
                pendingTest.AutoInstrumentComments = string.Empty;
                DataRow technicianRecord = null;

                // userRecord caches technicians by their raw OBX ID, so each distinct ID is
                // queried once. A failed lookup adds an error and skips the test without caching
                // it, so a later test with the same ID queries again.
                if (userRecord.ContainsKey(pendingTest.TestTechId) == false)
                {
                    technicianRecord = GetUserRecord(pendingTest.TestTechId, ref returnErrList);
                    if (technicianRecord == null || StDbNullConvert.ToString(technicianRecord["VbecsUserId"]) == null)
                    {
                        returnErrList.Add($"Invalid User ID: {pendingTest.TestTechId} on Test: {pendingTest.BloodTestTypeName}.");
                        continue;
                    }
                    userRecord.Add(pendingTest.TestTechId, technicianRecord);
                }
                else
                {
                    technicianRecord = userRecord[pendingTest.TestTechId];
                }

                // Override Everything with the VbecsUserId if it exists.
                pendingTest.TestTechId = technicianRecord["VbecsUserId"].ToString();
                pendingTest.LastUpdateUser = technicianRecord["VbecsUserId"].ToString();

                if (emailAddress == null)
                {
                    emailAddress = StDbNullConvert.ToString(technicianRecord["UserEmail"]);
                }

                if (pendingTest.BloodTestTypeName.Contains("Interp") && !pendingTest.BloodTestTypeName.Contains("RhInterp"))
                {
                    pendingTest.AutoInstrumentComments = comment;
                }

                // Specimen tests queue a task-status update unless the order is already Resulted.
                // AddUpdateOrderedTestTaskStatus ignores further tests of the same order.
                if (!isBloodUnitTest)
                {
                    if (pendingTest.TaskStatusCode != Utility.GetTaskStatusCodeFromEnum(TaskStatus.Resulted).ToString())
                    {
                        AddUpdateOrderedTestTaskStatus(ref orderTaskStatusSprocTable, pendingTest, ref returnErrList);
                    }
                }

                // When mapping fails, GetTestTypeMapping has already added an error, and this test
                // produces no row.
                if (GetTestTypeMapping(pendingTest.OrderableTestName, pendingTest.BloodTestTypeName, pendingTest.OrderableTestId, out testTypeId, out mappedTypeId, ref returnErrList))
                {
                    pendingTest.BloodTestTypeId = testTypeId;
                    if (mappedTypeId != 0 && needsProcessing)
                    {
                        if (isBloodUnitTest)
                        {
                            // A new ResultSetGuid is given before the copy is made, so the antigen
                            // row and the graded row of this test share a result set separate from
                            // the message-wide one.
                            pendingTest.ResultSetGuid = Guid.NewGuid();
                            if (!AntigenProcessing(mappedTypeId, pendingTest, comment, ref insertPendingBloodUnitTestSprocTable, ref orderTaskStatusSprocTable, ref returnErrList))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (!AntigenProcessing(mappedTypeId, pendingTest, comment, ref insertPendingPatientSpecimenTable, ref orderTaskStatusSprocTable, ref returnErrList))
                            {
                                continue;
                            }
                        }
                    }
                    else if (mappedTypeId != 0 && pendingTest.BloodTestTypeName == "ABORhInterp")
                    {
                        // ABORhInterp with a mapped type: the ABO token is queued by
                        // AboRhIterpProcessing under testTypeId, and the original test moves to
                        // mappedTypeId with the Rh token. For example, "A Pos" gives an A row now,
                        // and the original becomes P through InterpLookup below.
                        string updatedResultText;

                        if (isBloodUnitTest)
                        {
                            if (!AboRhIterpProcessing(testTypeId, comment, pendingTest, out updatedResultText, ref insertPendingBloodUnitTestSprocTable, ref orderTaskStatusSprocTable, ref returnErrList))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (!AboRhIterpProcessing(testTypeId, comment, pendingTest, out updatedResultText, ref insertPendingPatientSpecimenTable, ref orderTaskStatusSprocTable, ref returnErrList))
                            {
                                continue;
                            }
                        }
                        pendingTest.BloodTestTypeId = mappedTypeId;
                        pendingTest.TestResultText = updatedResultText;
                    }

                    // Crossmatch Interp tests keep the IDs set by XMInterpISHandling. Other Interp
                    // tests map through InterpLookup, and everything else maps through
                    // TestResultLookup. A failed lookup skips only this test's row, but its error
                    // blocks the write.
                    if (pendingTest.BloodTestTypeName.Contains("Interp"))
                    {
                        if (bloodTestPanelName != BloodTestPanelName.CrossMatch) //crossMatch
                        {
                            pendingTest.TestResultId = InterpResultLookup(pendingTest, ref returnErrList);
                            // A null comment passed into ProcessPendingTestResults would reach the
                            // Interp test here. It is replaced with an empty string before the row
                            // is written.
                            if (pendingTest.AutoInstrumentComments == null)
                            {
                                pendingTest.AutoInstrumentComments = string.Empty;
                            }
                            if (string.IsNullOrEmpty(pendingTest.TestResultId))
                            {
                                continue;
                            }
                        }
                    }
                    else //Test Result
                    {
                        pendingTest.TestResultId = ResultLookup(pendingTest, ref returnErrList);
                        if (string.IsNullOrEmpty(pendingTest.TestResultId))
                        {
                            continue;
                        }
                    }

                    // isBloodUnitTest is BLOODUNITTEST or XM
                    if (isBloodUnitTest)
                    {
                        // The cast relies on isBloodUnitTest, which checks only the first test.
                        // The unit path must hold unit tests only.
                        AddPendingUnitRow(ref insertPendingBloodUnitTestSprocTable, (PendingBloodUnitTest)pendingTest);
                    }
                    else
                    {
                        AddPendingSpecimenRow(ref insertPendingPatientSpecimenTable, (PendingSpecimenTest)pendingTest);
                    }
                }
            } // End Loop

            if (isBloodUnitTest)
            {
                // All unit tests share the BloodUnitId and DivisionCode taken from the message, so
                // the first test's values are used for the duplicate and lock checks.
                var pendingTest = pendingTests.Any() ? pendingTests.First() as PendingBloodUnitTest : new PendingBloodUnitTest();
                if (pendingTest == null)
                {
                    returnErrList.Add("There are no results to process for Blood Unit");
                    return returnErrList;
                }

                // duplciate test checks;
                foreach (DataRow dr in insertPendingBloodUnitTestSprocTable.Rows)
                {
                    if (dr == null || dr["BloodTestTypeId"] == null)
                    {
                        returnErrList.Add($"There are no results to process for Blood Unit: {pendingTest.BloodUnitId}.");
                        break;
                    }
                    // Each queued row's type ID is checked against existing Pending tests for the
                    // unit. The first match adds one error and ends the loop.
                    if (PendingBloodUnitTestExists(pendingTest.BloodUnitId, pendingTest.DivisionCode, Convert.ToInt16(dr["BloodTestTypeId"])))
                    {
                        if (bloodTestPanelName == BloodTestPanelName.CrossMatch)
                        {
                            returnErrList.Add($"There is already a pending crossmatch test for Blood Unit ID: {pendingTest.BloodUnitId}.");
                            break;
                        }
                        else
                        {
                            returnErrList.Add($"There is already a pending blood unit test for Blood Unit ID: {pendingTest.BloodUnitId}.");
                            break;
                        }
                    }
                }

                // The lock check runs only when no error has been recorded so far. A lock adds the
                // localized message as an error and emails it to the first resolved technician.
                if (returnErrList.Count == 0 && LockManager.IsPendingBloodUnitTestLocked(pendingTest.BloodUnitGuid, pendingTest.BloodUnitId, pendingTest.OrderedUnitGuid,
                                                             pendingTest.DivisionCode) == true)
                {
                    var errorMsg = string.Format(Locking.PendingBloodUnitTestExists(pendingTest.BloodUnitId).ResString, pendingTest.BloodUnitId);
                    returnErrList.Add(errorMsg);
                    SendLockingConflictEmail(emailAddress, errorMsg);
                }
            }
            else
            {
                // patientSpecimenGuids collects the queued OrderedTestGuid values as a
                // comma-separated list, for example "g1,g2". A DBNull value adds an empty entry
                // because string concatenation calls ToString.
                var patientSpecimenGuids = string.Empty;
                var suffix = string.Empty;
                var pendingTest = pendingTests.Any() ? pendingTests.First() as PendingSpecimenTest : new PendingSpecimenTest();
                if (pendingTest == null)
                {
                    returnErrList.Add("There are no results to process for Specimen");
                    return returnErrList;
                }

                // duplicate test checks;
                foreach (DataRow dr in insertPendingPatientSpecimenTable.Rows)
                {
                    if (dr == null || dr["BloodTestTypeId"] == null)
                    {
                        returnErrList.Add($"There are not specimen test rows to process for Specimen UID: {pendingTest.SpecimenUid} and Test Name: {pendingTest.OrderName}.");
                        break;
                    }

                    // Uses the first test's SpecimenUid and division for every row. All specimen
                    // tests carry the OBR specimen UID and the MSH division.
                    if (PendingSpecimenTestExists(pendingTest.SpecimenUid, pendingTest.DivisionCode, Convert.ToInt16(dr["BloodTestTypeId"])))
                    {
                        returnErrList.Add($"There is already a pending specimen test for Specimen UID: {pendingTest.SpecimenUid} and Test Name: {pendingTest.OrderName}.");
                        break;
                    }

                    // this updates the comma delimited list of guids to look for locks on.
                    patientSpecimenGuids += suffix + dr["OrderedTestGuid"];
                    suffix = ",";
                }

                if (returnErrList.Count == 0 && LockManager.IsPendingSpecimenTestLocked(pendingTest.PatientSpecimenGuid,
                                                              patientSpecimenGuids, pendingTest.DivisionCode) == true)
                {
                    var errorMsg = string.Format(Locking.PendingSpecimenTestExists(pendingTest.SpecimenUid).ResString, pendingTest.SpecimenUid);
                    returnErrList.Add(errorMsg);
                    SendLockingConflictEmail(emailAddress, errorMsg);
                }
            }

            // committing data changes
            if (returnErrList.Count == 0)
            {
                // isBloodUnitTest is BLOODUNITTEST or XM
                if (isBloodUnitTest)
                {
                    // Pending Blood Test
                    sprocArray.Add("dbo.spHL7InsertPendingBloodUnitTest");
                    // Pairs are appended in a fixed order, so within the transaction the
                    // pending-row insert runs before any task-status update.
                    dtArray.Add(insertPendingBloodUnitTestSprocTable);

                    // Only need to worry about updating the ordered test if in CrossMatch.
                    if (bloodTestPanelName == BloodTestPanelName.CrossMatch && orderTaskStatusSprocTable.Rows.Count > 0)
                    {
                        // The unit path adds the status update only for crossmatch with queued
                        // rows. The table is added before the procedure name, but both still land
                        // at the same index.
                        dtArray.Add(orderTaskStatusSprocTable);
                        sprocArray.Add("dbo.spUpdateOrderedTestTaskStatus");
                    }
                }
                else
                {
                    //Pending Specimen Test
                    sprocArray.Add("dbo.spHL7InsertPendingSpecimenTest");
                    // The specimen path always queues the status procedure, even when the status
                    // table holds no rows because every order was already Resulted.
                    sprocArray.Add("dbo.spUpdateOrderedTestTaskStatus");
                    dtArray.Add(insertPendingPatientSpecimenTable);
                    dtArray.Add(orderTaskStatusSprocTable);
                }
            }
            return returnErrList;
        }

        /// <summary>
        /// Send email regarding locking conflicts to the technician user.
        /// (There's no mechanism for the GUI to present locking errors when they occur here in the background.)
        /// </summary>
        /// <param name="emailAddress">The email address of the user to send to.</param>
        /// <param name="messageBody">The body of the message to inform user.</param>
        private static void SendLockingConflictEmail(string emailAddress, string messageBody)
        {
            // With no resolved technician email there is no recipient, so the conflict is reported
            // only through the returned error list.
            if (emailAddress == null)
                return;

            try
            {
                HL7MailMessage hl7Message = new HL7MailMessage();

                string from = "Auto_Instrument.HL7.Parser@DNS        ";

                hl7Message.SendMessage(emailAddress, from, "Pending Results Controller Error", messageBody, "DNS        ");
            }
            catch
            {
                // Any failure while sending is logged at Info level on the SystemEvents logger and
                // not rethrown. The lock conflict is still returned as an error by the caller.
                _eventsLogger.Info(string.Format("Error trying to email <{0}> : {1}", emailAddress, messageBody));
            }
        }

        /// <summary>
        /// Column names and types must match what AddPendingUnitRow writes, because the DataRow
        /// indexer throws for unknown columns. The table is handed whole to
        /// dbo.spHL7InsertPendingBloodUnitTest.
        /// </summary>
        public static DataTable GetInsertPendingBloodUnitTestSprocTable()
        {
            var dataTable = new DataTable("PendingBloodUnitTest")
            {
                Columns =
                {
                    {"BloodUnitTestGuid", typeof (Guid)},
                    {"BloodUnitGuid", typeof (Guid)},
                    {"BloodTestTypeId", typeof (int)},
                    {"BloodUnitId", typeof (string)},
                    {"TestDate", typeof (DateTime)},
                    {"TestTechId", typeof (string)},
                    {"TestResultId", typeof (string)},
                    {"AutoInstrumentComments", typeof (string)},
                    {"OrderedTestGuid", typeof (Guid)},
                    {"OrderedComponentGuid", typeof (Guid)},
                    {"AutoInstrumentName", typeof (string)},
                    {"DivisionCode", typeof (string)},
                    {"PendingTestStatusId", typeof (int)},
                    {"UnitResultSetGuid", typeof (Guid)},
                    {"OrderedUnitGuid", typeof (Guid)},
                    {"LastUpdateUser", typeof(string)},
                    {"LastUpdateFunctionId", typeof(int)}
                }
            };
            return dataTable;
        }

        /// <summary>
        /// Schema written by AddPendingSpecimenRow and passed to
        /// dbo.spHL7InsertPendingSpecimenTest. It has no RowVersion or TaskStatusCode column.
        /// </summary>
        public static DataTable GetInsertPendingPatientSpecimenTestSprocTable()
        {
            var dataTable = new DataTable("PendingSpecimenTest")
            {
                Columns =
                {
                    {"OrderedTestGuid", typeof (Guid)},
                    {"PatientSpecimenGuid", typeof (Guid)},
                    {"BloodTestTypeId", typeof (int)},
                    {"TestDate", typeof (DateTime)},
                    {"TestTechId", typeof (string)},
                    {"TestResultId", typeof (string)},
                    {"AutoInstrumentName", typeof (string)},
                    {"AutoInstrumentComments", typeof (string)},
                    {"DivisionCode", typeof (string)},
                    {"PendingTestStatusId", typeof (int)},
                    {"SpecimenResultSetGuid", typeof (Guid)},
                    {"LastUpdateUser", typeof(string)},
                    {"LastUpdateFunctionId", typeof(int)}
                }
            };
            return dataTable;
        }

        /// <summary>
        /// Rows come only from AddUpdateOrderedTestTaskStatus and go to
        /// dbo.spUpdateOrderedTestTaskStatus. RowVersion carries the order's row version as read in
        /// the specimen or crossmatch query.
        /// </summary>
        public static DataTable GetOrderTaskStatusSprocTable()
        {
            var dataTable = new DataTable("PendingSpecimenTest")
            {
                Columns =
                {
                    {"OrderedTestGuid", typeof (Guid)},
                    {"RowVersion", typeof (byte[])},
                    {"TaskStatusCode", typeof (string)},
                    {"LastUpdateUser", typeof(string)},
                    {"LastUpdateFunctionId", typeof(int)}
                }
            };
            return dataTable;
        }
        #endregion

        #region Helper Classes for pending tests
        /// <summary>
        /// Adds the unit identifiers to PendingTest. The copy constructor copies the base fields
        /// through the base constructor and then these, and the interpreters rely on it to build
        /// their extra rows.
        /// </summary>
        public class PendingBloodUnitTest : PendingTest
        {
            public PendingBloodUnitTest(PendingBloodUnitTest pendingTest)
                : base(pendingTest)
            {
                PendingBloodUnitTestId = pendingTest.PendingBloodUnitTestId;
                BloodUnitTestGuid = pendingTest.BloodUnitTestGuid;
                BloodUnitGuid = pendingTest.BloodUnitGuid;
                BloodUnitId = pendingTest.BloodUnitId;
                OrderedComponentGuid = pendingTest.OrderedComponentGuid;
                OrderedUnitGuid = pendingTest.OrderedUnitGuid;
                BloodUnitStatusGuid = pendingTest.BloodUnitStatusGuid;
            }

            public PendingBloodUnitTest()
                : base()
            {
                this.PendingBloodUnitTestId = 0;
                this.BloodUnitTestGuid = Guid.Empty;
                this.BloodUnitGuid = Guid.Empty;
                this.BloodUnitId = string.Empty;
                this.OrderedComponentGuid = Guid.Empty;
                this.OrderedUnitGuid = Guid.Empty;
                this.BloodUnitStatusGuid = Guid.Empty;
            }

            public int PendingBloodUnitTestId { get; set; }
            public Guid BloodUnitTestGuid { get; set; }
            public Guid BloodUnitGuid { get; set; }
            public string BloodUnitId { get; set; }
            public Guid OrderedComponentGuid { get; set; }
            public Guid OrderedUnitGuid { get; set; }
            public Guid BloodUnitStatusGuid { get; set; }
        }

        /// <summary>
        /// Adds the specimen UID and order name to PendingTest. The copy constructor is used by
        /// AntigenProcessing and AboRhIterpProcessing for specimen rows.
        /// </summary>
        public class PendingSpecimenTest : PendingTest
        {
            public PendingSpecimenTest()
                : base()
            {
                this.SpecimenTestGuid = Guid.Empty;
                this.OrderName = string.Empty;
                this.SpecimenUid = string.Empty;
            }

            public PendingSpecimenTest(PendingSpecimenTest pendingTest)
                : base(pendingTest)
            {
                this.SpecimenTestGuid = pendingTest.SpecimenTestGuid;
                this.OrderName = pendingTest.OrderName;
                this.SpecimenUid = pendingTest.SpecimenUid;
            }
            public Guid SpecimenTestGuid { get; set; }
            public string OrderName { get; set; }
            public string SpecimenUid { get; set; }
        }

        /// <summary>
        /// Carries one result through the pipeline. The raw OBX text sits in TestResultText, and
        /// the mapped code set by the lookups sits in TestResultId. The copy constructor copies
        /// RowVersion by reference.
        /// </summary>
        public class PendingTest
        {
            public PendingTest()
            {
                this.BloodTestTypeId = 0;
                this.BloodTestTypeName = string.Empty;
                this.TestTechId = string.Empty;
                this.TestResultId = string.Empty;
                this.TestTechUserName = string.Empty;
                this.TestResultText = string.Empty;
                this.AutoInstrumentComments = string.Empty;
                this.AutoInstrumentName = string.Empty;
                this.DivisionCode = string.Empty;
                this.PendingTestStatusId = 0;
                this.ResultSetGuid = Guid.Empty;
                this.OrderableTestId = 0;
                this.OrderableTestName = string.Empty;
                this.RowVersion = null;
                this.LastUpdateUser = string.Empty;
                this.OrderedTestGuid = Guid.Empty;
                this.PatientSpecimenGuid = Guid.Empty;
            }

            public PendingTest(PendingTest pendingTest)
            {
                this.BloodTestTypeId = pendingTest.BloodTestTypeId;
                this.BloodTestTypeName = pendingTest.BloodTestTypeName;
                this.TestTechId = pendingTest.TestTechId;
                this.TestDate = pendingTest.TestDate;
                this.TestResultId = pendingTest.TestResultId;
                this.TestTechUserName = pendingTest.TestTechUserName;
                this.TestResultText = pendingTest.TestResultText;
                this.AutoInstrumentComments = pendingTest.AutoInstrumentComments;
                this.AutoInstrumentName = pendingTest.AutoInstrumentName;
                this.DivisionCode = pendingTest.DivisionCode;
                this.PendingTestStatusId = pendingTest.PendingTestStatusId;
                this.ResultSetGuid = pendingTest.ResultSetGuid;
                this.OrderableTestId = pendingTest.OrderableTestId;
                this.OrderableTestName = pendingTest.OrderableTestName;
                this.RowVersion = pendingTest.RowVersion;
                this.LastUpdateUser = pendingTest.LastUpdateUser;
                this.OrderedTestGuid = pendingTest.OrderedTestGuid;
                this.PatientSpecimenGuid = pendingTest.PatientSpecimenGuid;
            }
            public int BloodTestTypeId { get; set; }
            public string BloodTestTypeName { get; set; }
            public DateTime TestDate { get; set; }
            public string TestTechId { get; set; }
            public string TestResultId { get; set; }
            public string TestTechUserName { get; set; }
            public string TestResultText { get; set; }
            public string AutoInstrumentComments { get; set; }
            public string AutoInstrumentName { get; set; }
            public string DivisionCode { get; set; }
            /// <summary>
            /// AddPendingUnitRow writes this value, while AddPendingSpecimenRow ignores it and
            /// always writes Pending.
            /// </summary>
            public byte PendingTestStatusId { get; set; }
            public Guid ResultSetGuid { get; set; }

            #region Custom Additions to properties
            public int OrderableTestId { get; set; }
            public string OrderableTestName { get; set; }
            public byte[] RowVersion { get; set; }
            public string LastUpdateUser { get; set; }
            public Guid OrderedTestGuid { get; set; }
            public Guid PatientSpecimenGuid { get; set; }
            /// <summary>
            /// Neither constructor sets TaskStatusCode, so it starts null and is not carried by
            /// copies. Only GetPendingSpecimenTests fills it. Unit tests therefore compare null
            /// against the Resulted code, which is never equal.
            /// </summary>
            public string TaskStatusCode { get; set; }
            #endregion
        }
        #endregion
    }
}
