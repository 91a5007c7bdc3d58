/*
 * Integration tests that drive PendingResultsController.ProcessTestResults with generated
 * instrument messages. They check what lands in PendingBloodUnitTest, PendingSpecimenTest and
 * OrderedTest. Each test starts from the wiped database, then this constructor seeds one
 * technician, four orderable tests and a mapping from instrument test names to blood test type
 * IDs. Helpers seed units and orders, build ORU text with fields at their HL7 positions, and read
 * saved rows back as sorted "typeId result" strings. The cases cover crossmatch, unit typing,
 * specimen tests, validation errors, duplicates, record locks and a rollback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using veldania.med.vbecs.Common;
using veldania.med.vbecs.DAL.HL7.OpenLibrary.Messages;
using veldania.med.vbecs.DAL.HL7AL;
using Xunit;

namespace veldania.med.vbecs.Tests
{
    public class PendingResultsControllerTests : DatabaseTest
    {
        private const string Division = "500";
        /// <summary>
        /// At least nine characters and seeded in VbecsUser, so messages using it pass the
        /// technician checks that the theory below exercises.
        /// </summary>
        private const string Tech = "TECHNICIAN1";

        public PendingResultsControllerTests()
        {
            // The technician gets a mail address; the locked-unit test expects a failed mail to
            // that address in the log.
            Database.Execute("INSERT INTO VbecsUser VALUES (@p0, 'tech1@localhost', TRUE)", Tech);
            Database.Execute("INSERT INTO OrderableTest VALUES (1, 'Crossmatch'), (3, 'Type and Screen'), (10, 'Unit ABO/Rh'), (11, 'Unit DAT')");
            // The columns are panel, instrument test name, orderable test ID, blood test type ID
            // and an optional second type. ABORhInterp splits into 204 for the group and 205 for
            // the Rh, and DAT adds 302 for its sign. AntiD1, AntiD2 and AntiD all map to 403,
            // where the merged result goes.
            Database.Execute(@"INSERT INTO BloodTestTypeMapping VALUES
                ('XM', 'IS', 1, 101, NULL), ('XM', 'AHG', 1, 102, NULL), ('XM', 'ISInterp', 1, 103, NULL),
                ('XM', 'AHGInterp', 1, 104, NULL), ('XM', 'XMInterp', 1, 105, NULL),
                ('ABORh', 'AntiA', 10, 201, NULL), ('ABORh', 'AntiB', 10, 202, NULL), ('ABORh', 'ABORhInterp', 10, 204, 205),
                ('DAT', 'DAT', 11, 301, 302),
                ('TAS', 'AntiA', 3, 401, NULL), ('TAS', 'AntiD1', 3, 403, NULL), ('TAS', 'AntiD2', 3, 403, NULL),
                ('TAS', 'AntiD', 3, 403, NULL), ('TAS', 'ABS', 3, 404, NULL)");
        }

        /// <summary>
        /// The unit is created in the test division with a fresh GUID; messages find it by the
        /// eye-readable ID they carry in OBR-3.
        /// </summary>
        private static Guid SeedUnit(string unitId)
        {
            var unitGuid = Guid.NewGuid();
            Database.Execute("INSERT INTO BloodUnit (BloodUnitGuid, EyeReadableUnitId, DivisionCode) VALUES (@p0, @p1, @p2)", unitGuid, unitId, Division);
            return unitGuid;
        }

        /// <summary>
        /// Reuses the specimen row for a UID if one exists, so repeated calls put several orders on
        /// one specimen. Each call adds a new ordered test with status code P, which tests later
        /// compare against R.
        /// </summary>
        private static Guid SeedOrder(string specimenUid, int orderableTestId)
        {
            var specimenGuid = Database.Query("SELECT PatientSpecimenGuid FROM PatientSpecimen WHERE SpecimenUid = @p0", specimenUid)
                .Rows.Cast<System.Data.DataRow>().Select(r => (Guid)r[0]).FirstOrDefault();
            // FirstOrDefault yields Guid.Empty when no specimen row matched.
            if (specimenGuid == Guid.Empty)
            {
                specimenGuid = Guid.NewGuid();
                Database.Execute("INSERT INTO PatientSpecimen VALUES (@p0, @p1, @p2)", specimenGuid, specimenUid, Division);
            }
            var orderedTestGuid = Guid.NewGuid();
            Database.Execute("INSERT INTO OrderedTest (OrderedTestGuid, PatientSpecimenGuid, OrderableTestId, TaskStatusCode, DivisionCode) VALUES (@p0, @p1, @p2, 'P', @p3)",
                             orderedTestGuid, specimenGuid, orderableTestId, Division);
            return orderedTestGuid;
        }

        /// <summary>
        /// An instrument message; each OBX is "type|result", or "type|result|status|tech".
        /// </summary>
        private static HL7AIOruMessage Message(string unitId, string specimenUid, string panel, params string[] obxs)
        {
            // With 21 slots, OBR-20 is the last index. Unset slots are null, and string.Join
            // writes them as empty fields.
            var obr = new string[21];
            obr[0] = "OBR";
            obr[3] = unitId;
            obr[4] = panel;
            obr[7] = specimenUid;
            obr[13] = "instrument comment";
            obr[20] = "ECHO";
            // MSH-6 carries the division, which the parser reads as the receiving facility. The
            // encoding characters make '^' the component separator.
            var text = $"MSH|^~\\&|ECHO|LAB|VBECS|{Division}|20261213120000||ORU^R01|1|P|2.5\r" + string.Join("|", obr) + "\r";
            foreach (var obx in obxs)
            {
                // The defaults are appended before splitting. "AntiA|4" becomes [AntiA, 4, F,
                // TECHNICIAN1]. "AntiA|4|P|X" keeps P and X at indexes 2 and 3, and the appended
                // defaults fall at 4 and 5, which are unused.
                var parts = (obx + "|F|" + Tech).Split('|');
                var fields = new string[17];
                fields[0] = "OBX";
                // OBX-3 is sent as name^name, and the parser keeps only the first component.
                fields[3] = parts[0] + "^" + parts[0];
                fields[5] = parts[1];
                fields[11] = parts[2];
                fields[14] = "20261213113000";
                fields[16] = parts[3];
                text += string.Join("|", fields) + "\r";
            }
            return new HL7AIOruMessage(text);
        }

        private static List<string> UnitRows()
        {
            // Rows are sorted by type ID so the assertions can compare exact ordered lists.
            return Database.Query("SELECT BloodTestTypeId, TestResultId FROM PendingBloodUnitTest ORDER BY BloodTestTypeId")
                .Rows.Cast<System.Data.DataRow>().Select(r => r[0] + " " + r[1]).ToList();
        }

        private static List<string> SpecimenRows()
        {
            return Database.Query("SELECT BloodTestTypeId, TestResultId FROM PendingSpecimenTest ORDER BY BloodTestTypeId")
                .Rows.Cast<System.Data.DataRow>().Select(r => r[0] + " " + r[1]).ToList();
        }

        private static string TaskStatus(Guid orderedTestGuid)
        {
            return Database.Query("SELECT TaskStatusCode FROM OrderedTest WHERE OrderedTestGuid = @p0", orderedTestGuid).Rows[0][0].ToString();
        }

        [Fact]
        public void Crossmatch_CombinesInterpretationsFillsInISAndResultsTheOrder()
        {
            var unitGuid = SeedUnit("W0001");
            var orderedTestGuid = SeedOrder("S0001", 1);
            // Linking the unit to the order makes every saved row carry both GUIDs, as the count
            // below checks.
            Database.Execute("INSERT INTO OrderedUnit (OrderedUnitGuid, BloodUnitGuid, OrderedTestGuid) VALUES (@p0, @p1, @p2)", Guid.NewGuid(), unitGuid, orderedTestGuid);

            // The message has no IS or XMInterp entry, yet five rows are expected. IS (101) is
            // filled in as X and the crossmatch interpretation (105) comes out I. Interpretations
            // are stored as one letter: Comp becomes C and Incompatible becomes I.
            var errors = PendingResultsController.ProcessTestResults(
                Message("W0001", "S0001", "XM", "AHG|0", "ISInterp|Comp", "AHGInterp|Incompatible"), BloodTestPanelName.CrossMatch);

            Assert.Empty(errors);
            Assert.Equal(new[] { "101 X", "102 0", "103 C", "104 I", "105 I" }, UnitRows());
            Assert.Equal(5, Database.Count("SELECT COUNT(*) FROM PendingBloodUnitTest WHERE BloodUnitGuid = @p0 AND OrderedTestGuid = @p1 AND TestTechId = @p2",
                                           unitGuid, orderedTestGuid, Tech));
            // Saving pending results also moves the order's task status from P to R.
            Assert.Equal("R", TaskStatus(orderedTestGuid));
        }

        [Fact]
        public void UnitTyping_SplitsABORhInterpretationIntoABOAndRhRows()
        {
            var unitGuid = SeedUnit("W0002");

            // OBR-3 and OBR-7 both hold the unit ID and no order is seeded. The identifier
            // therefore resolves to the unit, and rows get a null OrderedTestGuid.
            var errors = PendingResultsController.ProcessTestResults(
                Message("W0002", "W0002", "ABORh", "AntiA|4", "AntiB|0", "ABORhInterp|A Pos"), BloodTestPanelName.ABORh);

            Assert.Empty(errors);
            // The interpretation "A Pos" splits into 204 with A and 205 with P.
            Assert.Equal(new[] { "201 4", "202 0", "204 A", "205 P" }, UnitRows());
            Assert.Equal(4, Database.Count("SELECT COUNT(*) FROM PendingBloodUnitTest WHERE BloodUnitGuid = @p0 AND OrderedTestGuid IS NULL", unitGuid));
        }

        [Fact]
        public void UnitDat_AddsTheMappedAntigenSignRow()
        {
            SeedUnit("W0003");

            var errors = PendingResultsController.ProcessTestResults(Message("W0003", "W0003", "DAT", "DAT|2"), BloodTestPanelName.DAT);

            Assert.Empty(errors);
            // The DAT result 2 adds a second row, 302, with sign P.
            Assert.Equal(new[] { "301 2", "302 P" }, UnitRows());
        }

        [Fact]
        public void Specimen_MergesAntiD1AndAntiD2AndResultsTheOrder()
        {
            var orderedTestGuid = SeedOrder("S0004", 3);

            var errors = PendingResultsController.ProcessTestResults(
                Message("S0004", "S0004", "TAS", "AntiA|4", "AntiD1|3", "AntiD2|2", "ABS|0"), BloodTestPanelName.TAS);

            Assert.Empty(errors);
            // AntiD1 3 and AntiD2 2 collapse into one 403 row holding 3. The test below rejects
            // AntiD1 0 against AntiD2 3.
            Assert.Equal(new[] { "401 4", "403 3", "404 0" }, SpecimenRows());
            Assert.Equal(3, Database.Count("SELECT COUNT(*) FROM PendingSpecimenTest WHERE OrderedTestGuid = @p0", orderedTestGuid));
            Assert.Equal("R", TaskStatus(orderedTestGuid));
        }

        [Fact]
        public void Specimen_ResultsEachOrderThatGetsPendingResults()
        {
            // Two antigen orders on one specimen, one already resulted. Both results are saved,
            // and the pending order is expected to become R.
            Database.Execute("INSERT INTO OrderableTest VALUES (20, 'Antigen K'), (21, 'Antigen E')");
            Database.Execute("INSERT INTO BloodTestTypeMapping VALUES ('AntigenTyping', 'AntiK', 20, 501, NULL), ('AntigenTyping', 'AntiE', 21, 502, NULL)");
            var resultedOrder = SeedOrder("S0006", 20);
            var pendingOrder = SeedOrder("S0006", 21);
            Database.Execute("UPDATE OrderedTest SET TaskStatusCode = 'R' WHERE OrderedTestGuid = @p0", resultedOrder);

            var errors = PendingResultsController.ProcessTestResults(
                Message("S0006", "S0006", "AntigenTyping", "AntiK|0", "AntiE|3"), BloodTestPanelName.AntigenTyping);

            Assert.Empty(errors);
            Assert.Equal(new[] { "501 0", "502 3" }, SpecimenRows());
            Assert.Equal("R", TaskStatus(pendingOrder));
        }

        [Fact]
        public void Specimen_RulesRejectTheMessageAndSaveNothing()
        {
            SeedOrder("S0005", 3);
            var disagreeing = PendingResultsController.ProcessTestResults(
                Message("S0005", "S0005", "TAS", "AntiD1|0", "AntiD2|3"), BloodTestPanelName.TAS);
            // A second Type and Screen order on the same specimen makes the test ambiguous, which
            // produces the single error checked below.
            SeedOrder("S0005", 3);
            var ambiguous = PendingResultsController.ProcessTestResults(Message("S0005", "S0005", "TAS", "AntiA|4"), BloodTestPanelName.TAS);

            Assert.Contains(disagreeing, e => e.StartsWith("Not supported AntiD1 test result 0 is not equal to AntiD2 test result ID: 3"));
            Assert.Equal(new[] { "Multiple Tests Exist for Specimen UID: S0005 and Test Name: Type and Screen." }, ambiguous);
            // The disagreeing AntiD message was rejected earlier, so no specimen rows exist at
            // all.
            Assert.Empty(SpecimenRows());
        }

        /// <summary>
        /// Each case pairs an expected error with OBX entries that trigger it, sent as an ABORh
        /// unit message. The texts, spelling and double space included, must match the controller's
        /// output exactly.
        /// </summary>
        [Theory]
        [InlineData("Duplcate Tests in Message OBX.3.", "AntiA|4", "AntiA|3")]
        [InlineData("Invalid Observation Result Status OBX.11.", "AntiA|4|P|" + Tech)]
        [InlineData("Not supported test result ID:  on Test: ABORh For Blood Test AntiA.", "AntiA|Pos")]
        [InlineData("Tech ID: TECH1 is required to be at least 9 long.", "AntiA|4|F|TECH1")]
        [InlineData("Invalid User ID: NOSUCHUSER on Test: AntiA.", "AntiA|4|F|NOSUCHUSER")]
        public void MessageErrors_AreReturnedAndNothingIsSaved(string expectedError, params string[] obxs)
        {
            SeedUnit("W0006");

            var errors = PendingResultsController.ProcessTestResults(Message("W0006", "W0006", "ABORh", obxs), BloodTestPanelName.ABORh);

            Assert.Contains(expectedError, errors);
            Assert.Empty(UnitRows());
        }

        [Fact]
        public void UnknownIdentifier_IsReportedOnce()
        {
            // An identifier matching neither a unit nor a specimen gives exactly one error.
            var errors = PendingResultsController.ProcessTestResults(Message("X0007", "X0007", "ABORh", "AntiA|4"), BloodTestPanelName.ABORh);

            Assert.Equal(new[] { "No Blood Unit Or Specimen Available for Identifier: X0007." }, errors);
        }

        [Fact]
        public void SameTestAlreadyPending_IsRejected()
        {
            SeedUnit("W0008");
            var message = Message("W0008", "W0008", "ABORh", "AntiA|4");
            Assert.Empty(PendingResultsController.ProcessTestResults(message, BloodTestPanelName.ABORh));

            // The same message sent again is rejected, and only the row from the first call
            // remains.
            var errors = PendingResultsController.ProcessTestResults(message, BloodTestPanelName.ABORh);

            Assert.Equal(new[] { "There is already a pending blood unit test for Blood Unit ID: W0008." }, errors);
            Assert.Single(UnitRows());
        }

        [Fact]
        public void LockedUnit_IsRejectedAndTheFailedMailIsLogged()
        {
            var unitGuid = SeedUnit("W0009");
            // A lock row on the unit's GUID in the division makes the unit count as locked by
            // another session.
            Database.Execute("INSERT INTO VbecsLock VALUES (@p0, @p1)", unitGuid, Division);
            var log = new StringWriter();
            var standardError = Console.Error;
            // Console.Error is swapped to capture the log. The finally block restores it even if
            // processing throws, so later tests write to the real stream.
            Console.SetError(log);
            List<string> errors;
            try
            {
                errors = PendingResultsController.ProcessTestResults(Message("W0009", "W0009", "ABORh", "AntiA|4"), BloodTestPanelName.ABORh);
            }
            finally
            {
                Console.SetError(standardError);
            }

            var lockError = "Blood unit W0009 is locked by another user. Its pending test results were not saved.";
            Assert.Equal(new[] { lockError }, errors);
            // The mail to the technician is expected to fail, and that failure is logged with the
            // lock text.
            Assert.Contains("Error trying to email <tech1@localhost> : " + lockError, log.ToString());
            Assert.Empty(UnitRows());
        }

        [Fact]
        public void LockedOrderedTest_IsRejected()
        {
            var orderedTestGuid = SeedOrder("S0011", 3);
            // Locking the ordered test, not the specimen, still refuses the message with the
            // specimen lock text.
            Database.Execute("INSERT INTO VbecsLock VALUES (@p0, @p1)", orderedTestGuid, Division);

            var errors = PendingResultsController.ProcessTestResults(Message("S0011", "S0011", "TAS", "AntiA|4", "ABS|0"), BloodTestPanelName.TAS);

            Assert.Equal(new[] { "Specimen S0011 is locked by another user. Its pending test results were not saved." }, errors);
            Assert.Empty(SpecimenRows());
        }

        [Fact]
        public void StaleOrderRowVersion_RollsBackTheWholeSave()
        {
            var orderedTestGuid = SeedOrder("S0010", 3);
            // Another user changes the order after it was read: its row version changes as soon
            // as the first pending row is written.
            Database.Execute("CREATE TRIGGER StaleOrderedTest BEFORE INSERT ON PendingSpecimenTest FOR EACH ROW UPDATE OrderedTest SET RowVersion = RANDOM_BYTES(8)");

            // The trigger outlives DatabaseTest's deletes, so the finally block drops it even when
            // the assertion fails.
            try
            {
                Assert.Throws<DataAccessLayerException>(() => PendingResultsController.ProcessTestResults(
                    Message("S0010", "S0010", "TAS", "AntiA|4", "ABS|0"), BloodTestPanelName.TAS));
            }
            finally
            {
                Database.Execute("DROP TRIGGER StaleOrderedTest");
            }

            // No rows and status still P show that the failure rolled back the pending rows and
            // the order update together.
            Assert.Empty(SpecimenRows());
            Assert.Equal("P", TaskStatus(orderedTestGuid));
        }
    }
}
