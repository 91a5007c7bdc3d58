/*
 * Tests how VbecsBpsMessage builds and stores its messages, working against database rows that the
 * constructor seeds before each test. The seed data is one division, one patient with a location
 * and transfusion requirements, an ordered component for that patient, and an active BCE_COTS
 * interface. SeedIssuedUnit adds a blood unit with a chosen status and links it to the ordered
 * component as both ordered and issued. SavedMessages reads back what was written to MessageLog.
 * The tests check the segment layout and field values, which unit statuses the activation update
 * queues, the inactive-interface and bad-argument paths, the electronic crossmatch text, and the
 * failure path for an unknown patient.
 */
using System;
using System.Linq;
using veldania.med.vbecs.Common;
using veldania.med.vbecs.DAL.HL7.OpenLibrary;
using veldania.med.vbecs.DAL.HL7AL;
using Xunit;

namespace veldania.med.vbecs.Tests
{
    public class VbecsBpsMessageTests : DatabaseTest
    {
        private readonly Guid _patientGuid = Guid.NewGuid();
        private readonly Guid _orderedComponentGuid = Guid.NewGuid();

        public VbecsBpsMessageTests()
        {
            Database.Execute("INSERT INTO VbecsDivision VALUES ('500', 'Main Blood Bank', 'America/New_York')");
            Database.Execute("INSERT INTO Patient VALUES (@p0, '123456789', '1000001', '1000000001V000001', 'DOE', 'JANE', 'Q', '1960-04-01', 'F', 'A', 'Pos', 'Negative')", _patientGuid);
            Database.Execute("INSERT INTO PatientLocation VALUES (@p0, TRUE, '3 WEST', '301-A', '42', '500')", _patientGuid);
            // The third row repeats 'Irradiated' with padding spaces, and the first test expects
            // it trimmed and listed only once in BPO-3.
            Database.Execute("INSERT INTO PatientTransfusionRequirement VALUES (@p0, 'Irradiated'), (@p0, 'CMV Negative'), (@p0, ' Irradiated ')", _patientGuid);
            Database.Execute("INSERT INTO OrderedComponent VALUES (@p0, @p1, 'MED', 2, '4567', '1234', 'SMITH', 'JOHN', 'A')", _orderedComponentGuid, _patientGuid);
            // Messages are built only while this interface is active;
            // InactiveInterface_BuildsAndSavesNothing turns it off again.
            Database.Execute("UPDATE InterfaceControl SET InterfaceActiveIndicator = TRUE WHERE InterfaceName = 'BCE_COTS'");
        }

        /// <summary>
        /// The status code decides whether BceCotsInterfaceActivationUpdate picks the unit up. The
        /// returned guid is passed as the bloodUnitGuid argument.
        /// </summary>
        private Guid SeedIssuedUnit(string unitId, string unitStatusCode)
        {
            var unitGuid = Guid.NewGuid();
            Database.Execute("INSERT INTO BloodUnit VALUES (@p0, @p1, '500', @p2, 'RBC', 'Red Blood Cells', 'E0336', '2027-01-10 23:59:00', 'AB Pos')",
                             unitGuid, unitId, unitStatusCode);
            Database.Execute("INSERT INTO OrderedUnit VALUES (@p0, @p1, NULL, @p2, 'Compatible')", Guid.NewGuid(), unitGuid, _orderedComponentGuid);
            Database.Execute("INSERT INTO IssuedUnit VALUES (@p0, @p1, '3 WEST')", unitGuid, _orderedComponentGuid);
            return unitGuid;
        }

        private static string[] SavedMessages()
        {
            // Ordering by MessageLogId returns the messages in the order they were logged.
            return Database.Query("SELECT MessageText FROM MessageLog ORDER BY MessageLogId").Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToArray();
        }

        [Fact]
        public void ConstructAndSendMessage_SavesOneReadyToSendMessageOfTheUnitAndPatient()
        {
            var unitGuid = SeedIssuedUnit("W000000000001", "S");

            VbecsBpsMessage.ConstructAndSendMessage(unitGuid, _patientGuid, _orderedComponentGuid, "3 WEST", HL7BPDispenseStatus.Completed);

            var row = Database.Query("SELECT * FROM MessageLog").Rows.Cast<System.Data.DataRow>().Single();
            // Segments end in carriage returns, so the trailing one is trimmed first to avoid an
            // empty last element.
            var segments = row["MessageText"].ToString().TrimEnd('\r').Split('\r');
            Assert.Equal(new[] { "MSH", "PID", "PV1", "ORC", "BPO", "BPX", "OBX", "OBX", "OBX", "OBX" }, segments.Select(s => s.Substring(0, 3)));
            // The field separator counts as MSH-1, so msh[9] is MSH-10 (control ID) and msh[6] is
            // MSH-7 (message time).
            var msh = segments[0].Split('|');
            Assert.Equal(new[] { "BPS~O29", msh[9], "BCE_COTS", "0", "1" },
                         new[] { row["MessageType"], row["MessageControlId"], row["InterfaceName"], row["MessageStatusCode"], row["LastUpdateFunctionId"] }.Select(v => v.ToString()));
            // The control ID carries the message time down to the second (MSH-7 without its century), then the fraction.
            Assert.StartsWith("VBECS" + msh[6].Substring(2, 12), msh[9]);
            Assert.Equal("DOE^JANE^Q", segments[1].Split('|')[5]);
            // PV1-3 is built from the location row, with the division code and name joined by '&'
            // in the last component.
            Assert.Equal("3 WEST^301-A^^42^^^^^^500&Main Blood Bank", segments[2].Split('|')[3]);
            Assert.Equal("^Irradiated~CMV Negative", segments[4].Split('|')[3]);
            var bpx = segments[5].Split('|');
            // The expiry '2027-01-10 23:59:00' in the division's America/New_York zone falls in
            // winter, so it is written with the -0500 offset. HL7BPDispenseStatus.Completed gives
            // 'TX' in BPX-2.
            Assert.Equal(new[] { "TX", "W000000000001", "E0336", "ABORH^AB Pos", "20270110235900-0500" }, new[] { bpx[2], bpx[5], bpx[6], bpx[11], bpx[13] });
            // The patient's 'Pos' Rh value comes out uppercased as 'POS'.
            Assert.Equal(new[] { "OBX||CE|CMR||Compatible", "OBX||CE|ASR||Negative", "OBX||CE|ABO||A", "OBX||CE|Rh||POS" }, segments.Skip(6));
        }

        [Fact]
        public void BceCotsInterfaceActivationUpdate_QueuesOneMessagePerIssuedTransfusedOrTransfusingUnit()
        {
            SeedIssuedUnit("W000000000001", "S");
            SeedIssuedUnit("W000000000002", "C");
            SeedIssuedUnit("W000000000003", "I");
            SeedIssuedUnit("W000000000004", "A");

            // The return value is the number of messages this call added.
            var added = VbecsBpsMessage.BceCotsInterfaceActivationUpdate(true);

            Assert.Equal(3, added);
            var dispensed = SavedMessages().Select(m => m.Split('\r')[5].Split('|')).Select(bpx => bpx[5] + " " + bpx[2] + " " + bpx[18]).OrderBy(s => s);
            Assert.Equal(new[] { "W000000000001 TX ", "W000000000002 TX ", "W000000000003 DS 3 WEST" }, dispensed);
        }

        [Fact]
        public void InactiveInterface_BuildsAndSavesNothing()
        {
            var unitGuid = SeedIssuedUnit("W000000000001", "S");
            Database.Execute("UPDATE InterfaceControl SET InterfaceActiveIndicator = FALSE");

            // The last argument selects electronic crossmatch, as in
            // ElectronicCrossmatch_PutsItsTextInTheCrossmatchObservation.
            var table = VbecsBpsMessage.ConstructMessage(unitGuid, _patientGuid, _orderedComponentGuid, "3 WEST", HL7BPDispenseStatus.Completed, false);
            VbecsBpsMessage.ConstructAndSendMessage(unitGuid, _patientGuid, _orderedComponentGuid, "3 WEST", HL7BPDispenseStatus.Completed);

            // A sum of zero means the table has neither columns nor rows.
            Assert.Equal(0, table.Columns.Count + table.Rows.Count);
            Assert.Empty(SavedMessages());
        }

        [Fact]
        public void EmptyGuids_AreNamedInOneArgumentException()
        {
            var error = Assert.Throws<ArgumentException>(() => VbecsBpsMessage.ConstructMessage(Guid.Empty, Guid.Empty, _orderedComponentGuid, "3 WEST", HL7BPDispenseStatus.Completed, false));

            // Each invalid guid is named, joined by ' and '; the valid orderedComponentGuid is
            // left out.
            Assert.Equal("bloodUnitGuid is not valid and patientGuid is not valid", error.Message);
        }

        [Fact]
        public void ElectronicCrossmatch_PutsItsTextInTheCrossmatchObservation()
        {
            var unitGuid = SeedIssuedUnit("W000000000001", "S");

            var table = VbecsBpsMessage.ConstructMessage(unitGuid, _patientGuid, _orderedComponentGuid, "3 WEST", HL7BPDispenseStatus.Completed, true);

            Assert.Contains("\rOBX||CE|CMR||Compatible - Electronically Crossmatched\r", table.Rows[0]["MessageText"].ToString());
        }

        [Fact]
        public void UnknownPatient_ThrowsHL7ExceptionAndSavesNothing()
        {
            var unitGuid = SeedIssuedUnit("W000000000001", "S");

            // A fresh guid matches no Patient row.
            Assert.Throws<HL7Exception>(() => VbecsBpsMessage.ConstructAndSendMessage(unitGuid, Guid.NewGuid(), _orderedComponentGuid, "3 WEST", HL7BPDispenseStatus.Completed));

            Assert.Empty(SavedMessages());
        }
    }
}
