-- The dbo database of Back end, for MariaDB: tables, stored procedures and settings rows.
-- Loaded by start-db.sh into an empty dbo database. Procedure parameters are named as the code's
-- SqlParameters (without @), so column names inside the procedures are always qualified.

-- Settings

CREATE TABLE InterfaceControl (
    InterfaceName VARCHAR(50) NOT NULL PRIMARY KEY,
    FieldSeparator CHAR(1) NOT NULL,
    EncodingCharacters VARCHAR(4) NOT NULL,
    VbecsApplicationId VARCHAR(50) NOT NULL,
    VbecsFacilityId VARCHAR(50) NULL,
    InterfaceApplicationId VARCHAR(50) NOT NULL,
    InterfaceFacilityId VARCHAR(50) NULL,
    ProcessingId CHAR(1) NOT NULL,
    VersionId VARCHAR(10) NOT NULL,
    InterfaceActiveIndicator BOOLEAN NOT NULL
);

INSERT INTO InterfaceControl VALUES ('BCE_COTS', '|', '^~\\&', 'VBECS', '001', 'LIS', '001', 'P', '2.4', FALSE);

CREATE TABLE VbecsDivision (
    DivisionCode VARCHAR(5) NOT NULL PRIMARY KEY,
    DivisionName VARCHAR(50) NOT NULL,
    -- An IANA time zone, e.g. America/New_York.
    TimeZoneId VARCHAR(50) NOT NULL
);

CREATE TABLE VbecsUser (
    VbecsUserId VARCHAR(15) NOT NULL PRIMARY KEY,
    UserEmail VARCHAR(100) NULL,
    UserActiveIndicator BOOLEAN NOT NULL
);

-- Patients, units and orders

CREATE TABLE Patient (
    PatientGuid CHAR(36) NOT NULL PRIMARY KEY,
    PatientSsn VARCHAR(11) NULL,
    VistaPatientId VARCHAR(20) NULL,
    PatientIcn VARCHAR(20) NULL,
    PatientLastName VARCHAR(35) NOT NULL,
    PatientFirstName VARCHAR(25) NULL,
    PatientMiddleName VARCHAR(25) NULL,
    PatientDob DATE NULL,
    PatientSexCode CHAR(1) NULL,
    PatientABO VARCHAR(2) NULL,
    PatientRh VARCHAR(3) NULL,
    AntibodyScreenResultText VARCHAR(50) NULL
);

CREATE TABLE PatientLocation (
    PatientGuid CHAR(36) NOT NULL PRIMARY KEY,
    InPatientIndicator BOOLEAN NOT NULL,
    LocationName VARCHAR(50) NULL,
    RoomBed VARCHAR(20) NULL,
    LocationIen VARCHAR(20) NULL,
    DivisionCode VARCHAR(5) NULL
);

CREATE TABLE PatientTransfusionRequirement (
    PatientGuid CHAR(36) NOT NULL,
    PatientTransfusionRequirement VARCHAR(50) NOT NULL
);

CREATE TABLE PatientSpecimen (
    PatientSpecimenGuid CHAR(36) NOT NULL PRIMARY KEY,
    SpecimenUid VARCHAR(15) NOT NULL,
    DivisionCode VARCHAR(5) NOT NULL
);

CREATE TABLE BloodUnit (
    BloodUnitGuid CHAR(36) NOT NULL PRIMARY KEY,
    EyeReadableUnitId VARCHAR(20) NOT NULL,
    DivisionCode VARCHAR(5) NOT NULL,
    -- S issued, C transfused, I being transfused, and others.
    UnitStatusCode CHAR(1) NULL,
    ComponentClassId VARCHAR(20) NULL,
    ComponentClassName VARCHAR(50) NULL,
    UnitProductCode VARCHAR(10) NULL,
    UnitExpirationDate DATETIME NULL,
    UnitAboRh VARCHAR(6) NULL
);

CREATE TABLE OrderableTest (
    OrderableTestId INT NOT NULL PRIMARY KEY,
    OrderableTestName VARCHAR(50) NOT NULL
);

CREATE TABLE OrderedTest (
    OrderedTestGuid CHAR(36) NOT NULL PRIMARY KEY,
    PatientSpecimenGuid CHAR(36) NOT NULL,
    OrderableTestId INT NOT NULL,
    TaskStatusCode CHAR(1) NOT NULL,
    DivisionCode VARCHAR(5) NOT NULL,
    RowVersion BINARY(8) NOT NULL DEFAULT (RANDOM_BYTES(8)),
    LastUpdateUser VARCHAR(15) NULL,
    LastUpdateFunctionId INT NULL
);

CREATE TABLE OrderedComponent (
    OrderedComponentGuid CHAR(36) NOT NULL PRIMARY KEY,
    PatientGuid CHAR(36) NOT NULL,
    TreatingSpecialtyCode VARCHAR(10) NULL,
    RequiredUnitQuantity INT NULL,
    CprsOrderNumber VARCHAR(30) NULL,
    OrderingProviderId VARCHAR(20) NULL,
    OrderingProviderLastName VARCHAR(35) NULL,
    OrderingProviderFirstName VARCHAR(25) NULL,
    OrderingProviderMiddleInitial VARCHAR(1) NULL
);

-- A unit assigned to a crossmatch order (OrderedTestGuid) and to a component order.
CREATE TABLE OrderedUnit (
    OrderedUnitGuid CHAR(36) NOT NULL PRIMARY KEY,
    BloodUnitGuid CHAR(36) NOT NULL,
    OrderedTestGuid CHAR(36) NULL,
    OrderedComponentGuid CHAR(36) NULL,
    CrossmatchResultText VARCHAR(50) NULL
);

CREATE TABLE IssuedUnit (
    BloodUnitGuid CHAR(36) NOT NULL,
    OrderedComponentGuid CHAR(36) NOT NULL,
    IssueToLocationName VARCHAR(50) NULL
);

-- Which blood test type an instrument's test name is saved as, for each panel name (OBR-4) and
-- orderable test. AntigenTestTypeId is the extra type: the antigen row of a DAT, or the Rh row
-- of an ABORhInterp.
CREATE TABLE BloodTestTypeMapping (
    BloodTestPanelName VARCHAR(50) NOT NULL,
    BloodTestName VARCHAR(50) NOT NULL,
    OrderableTestId INT NOT NULL,
    BloodTestTypeId INT NOT NULL,
    AntigenTestTypeId INT NULL
);

-- Pending results, waiting for a technician to accept them

CREATE TABLE PendingBloodUnitTest (
    PendingBloodUnitTestId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    BloodUnitTestGuid CHAR(36) NULL,
    BloodUnitGuid CHAR(36) NULL,
    BloodTestTypeId INT NOT NULL,
    BloodUnitId VARCHAR(20) NOT NULL,
    TestDate DATETIME NOT NULL,
    TestTechId VARCHAR(15) NOT NULL,
    TestResultId VARCHAR(5) NOT NULL,
    AutoInstrumentComments VARCHAR(255) NULL,
    OrderedTestGuid CHAR(36) NULL,
    OrderedComponentGuid CHAR(36) NULL,
    AutoInstrumentName VARCHAR(50) NULL,
    DivisionCode VARCHAR(5) NOT NULL,
    PendingTestStatusId INT NOT NULL,
    UnitResultSetGuid CHAR(36) NULL,
    OrderedUnitGuid CHAR(36) NULL,
    LastUpdateUser VARCHAR(15) NOT NULL,
    LastUpdateFunctionId INT NOT NULL
);

CREATE TABLE PendingSpecimenTest (
    PendingSpecimenTestId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    OrderedTestGuid CHAR(36) NULL,
    PatientSpecimenGuid CHAR(36) NULL,
    BloodTestTypeId INT NOT NULL,
    TestDate DATETIME NOT NULL,
    TestTechId VARCHAR(15) NOT NULL,
    TestResultId VARCHAR(5) NOT NULL,
    AutoInstrumentName VARCHAR(50) NULL,
    AutoInstrumentComments VARCHAR(255) NULL,
    DivisionCode VARCHAR(5) NOT NULL,
    PendingTestStatusId INT NOT NULL,
    SpecimenResultSetGuid CHAR(36) NULL,
    LastUpdateUser VARCHAR(15) NOT NULL,
    LastUpdateFunctionId INT NOT NULL
);

-- A record (unit, ordered unit, specimen or ordered test) that a user's session has locked.
CREATE TABLE VbecsLock (
    LockedRecordGuid CHAR(36) NOT NULL,
    DivisionCode VARCHAR(5) NOT NULL
);

-- Outbound HL7 messages, read by the sender.
CREATE TABLE MessageLog (
    MessageLogId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    MessageControlId VARCHAR(30) NOT NULL,
    MessageType VARCHAR(20) NOT NULL,
    MessageText TEXT NOT NULL,
    InterfaceName VARCHAR(50) NOT NULL,
    MessageStatusCode INT NOT NULL,
    LastUpdateFunctionId INT NOT NULL
);

DELIMITER //

-- Instrument results (PendingResultsController)

CREATE PROCEDURE spGetBloodUnitsByUnitId(unitId VARCHAR(20), divisioncode VARCHAR(5))
SELECT bu.BloodUnitGuid, bu.EyeReadableUnitId
FROM BloodUnit bu
WHERE bu.EyeReadableUnitId = unitId AND bu.DivisionCode = divisioncode//

-- The specimen's orders whose orderable test is mapped under the panel name and, unless
-- BloodTestName is null, for that test name.
CREATE PROCEDURE spHL7GetOrderedTestBySpecimenUIDAndTestName(SpecimenUid VARCHAR(15), TestPanelName VARCHAR(50),
    BloodTestName VARCHAR(50), divisioncode VARCHAR(5))
SELECT ot.OrderedTestGuid, ot.PatientSpecimenGuid, ot.RowVersion, o.OrderableTestName, ot.OrderableTestId, ot.TaskStatusCode
FROM OrderedTest ot
JOIN PatientSpecimen ps ON ps.PatientSpecimenGuid = ot.PatientSpecimenGuid
JOIN OrderableTest o ON o.OrderableTestId = ot.OrderableTestId
WHERE ps.SpecimenUid = SpecimenUid AND ot.DivisionCode = divisioncode
  AND EXISTS (SELECT 1 FROM BloodTestTypeMapping m
              WHERE m.OrderableTestId = ot.OrderableTestId AND m.BloodTestPanelName = TestPanelName
                AND (BloodTestName IS NULL OR m.BloodTestName = BloodTestName))//

-- The crossmatch orders on the specimen that the unit is assigned to.
CREATE PROCEDURE spHL7GetXMBySpecimenUIDAndUnitID(SpecimenUid VARCHAR(15), eyeReadableUnitId VARCHAR(20), divisioncode VARCHAR(5))
SELECT bu.BloodUnitGuid, ot.OrderableTestId, ou.OrderedTestGuid, ou.OrderedUnitGuid, ou.OrderedComponentGuid,
       ot.PatientSpecimenGuid, ot.RowVersion
FROM OrderedUnit ou
JOIN BloodUnit bu ON bu.BloodUnitGuid = ou.BloodUnitGuid
JOIN OrderedTest ot ON ot.OrderedTestGuid = ou.OrderedTestGuid
JOIN PatientSpecimen ps ON ps.PatientSpecimenGuid = ot.PatientSpecimenGuid
WHERE ps.SpecimenUid = SpecimenUid AND bu.EyeReadableUnitId = eyeReadableUnitId AND bu.DivisionCode = divisioncode//

-- Users whose ID begins with the given ID; inactive ones too when searchallusers is set.
CREATE PROCEDURE spHL7GetVbecsUserWithVariableLengthID(vbecsuserid VARCHAR(15), searchallusers BOOLEAN)
SELECT u.VbecsUserId, u.UserEmail
FROM VbecsUser u
WHERE LEFT(u.VbecsUserId, CHAR_LENGTH(vbecsuserid)) = vbecsuserid
  AND (searchallusers OR u.UserActiveIndicator)//

-- A null OrderableTestId matches the panel and test name under any orderable test.
CREATE PROCEDURE spHL7GetBloodTestTypeMapping(BloodTestPanelName VARCHAR(50), BloodTestName VARCHAR(50), OrderableTestId INT)
SELECT DISTINCT m.BloodTestTypeId, m.AntigenTestTypeId
FROM BloodTestTypeMapping m
WHERE m.BloodTestPanelName = BloodTestPanelName AND m.BloodTestName = BloodTestName
  AND (OrderableTestId IS NULL OR m.OrderableTestId = OrderableTestId)//

CREATE PROCEDURE spHL7GetPendingBloodUnitTest(BloodUnitId VARCHAR(20), DivisionCode VARCHAR(5), PendingTestStatusId INT, BloodTestTypeId INT)
SELECT t.PendingBloodUnitTestId
FROM PendingBloodUnitTest t
WHERE t.BloodUnitId = BloodUnitId AND t.DivisionCode = DivisionCode
  AND t.PendingTestStatusId = PendingTestStatusId AND t.BloodTestTypeId = BloodTestTypeId//

CREATE PROCEDURE spHL7GetPendingSpecimenTest(SpecimenUid VARCHAR(15), DivisionCode VARCHAR(5), PendingTestStatusId INT, BloodTestTypeId INT)
SELECT t.PendingSpecimenTestId
FROM PendingSpecimenTest t
JOIN PatientSpecimen ps ON ps.PatientSpecimenGuid = t.PatientSpecimenGuid
WHERE ps.SpecimenUid = SpecimenUid AND t.DivisionCode = DivisionCode
  AND t.PendingTestStatusId = PendingTestStatusId AND t.BloodTestTypeId = BloodTestTypeId//

CREATE PROCEDURE spHL7InsertPendingBloodUnitTest(BloodUnitTestGuid CHAR(36), BloodUnitGuid CHAR(36), BloodTestTypeId INT,
    BloodUnitId VARCHAR(20), TestDate DATETIME, TestTechId VARCHAR(15), TestResultId VARCHAR(5),
    AutoInstrumentComments VARCHAR(255), OrderedTestGuid CHAR(36), OrderedComponentGuid CHAR(36),
    AutoInstrumentName VARCHAR(50), DivisionCode VARCHAR(5), PendingTestStatusId INT, UnitResultSetGuid CHAR(36),
    OrderedUnitGuid CHAR(36), LastUpdateUser VARCHAR(15), LastUpdateFunctionId INT)
INSERT INTO PendingBloodUnitTest (BloodUnitTestGuid, BloodUnitGuid, BloodTestTypeId, BloodUnitId, TestDate, TestTechId,
    TestResultId, AutoInstrumentComments, OrderedTestGuid, OrderedComponentGuid, AutoInstrumentName, DivisionCode,
    PendingTestStatusId, UnitResultSetGuid, OrderedUnitGuid, LastUpdateUser, LastUpdateFunctionId)
VALUES (BloodUnitTestGuid, BloodUnitGuid, BloodTestTypeId, BloodUnitId, TestDate, TestTechId,
    TestResultId, AutoInstrumentComments, OrderedTestGuid, OrderedComponentGuid, AutoInstrumentName, DivisionCode,
    PendingTestStatusId, UnitResultSetGuid, OrderedUnitGuid, LastUpdateUser, LastUpdateFunctionId)//

CREATE PROCEDURE spHL7InsertPendingSpecimenTest(OrderedTestGuid CHAR(36), PatientSpecimenGuid CHAR(36), BloodTestTypeId INT,
    TestDate DATETIME, TestTechId VARCHAR(15), TestResultId VARCHAR(5), AutoInstrumentName VARCHAR(50),
    AutoInstrumentComments VARCHAR(255), DivisionCode VARCHAR(5), PendingTestStatusId INT,
    SpecimenResultSetGuid CHAR(36), LastUpdateUser VARCHAR(15), LastUpdateFunctionId INT)
INSERT INTO PendingSpecimenTest (OrderedTestGuid, PatientSpecimenGuid, BloodTestTypeId, TestDate, TestTechId, TestResultId,
    AutoInstrumentName, AutoInstrumentComments, DivisionCode, PendingTestStatusId, SpecimenResultSetGuid,
    LastUpdateUser, LastUpdateFunctionId)
VALUES (OrderedTestGuid, PatientSpecimenGuid, BloodTestTypeId, TestDate, TestTechId, TestResultId,
    AutoInstrumentName, AutoInstrumentComments, DivisionCode, PendingTestStatusId, SpecimenResultSetGuid,
    LastUpdateUser, LastUpdateFunctionId)//

-- Updates only while the row version still matches, and gives the order a new one.
CREATE PROCEDURE spUpdateOrderedTestTaskStatus(OrderedTestGuid CHAR(36), RowVersion BINARY(8), TaskStatusCode CHAR(1),
    LastUpdateUser VARCHAR(15), LastUpdateFunctionId INT)
BEGIN
    UPDATE OrderedTest ot
    SET ot.TaskStatusCode = TaskStatusCode, ot.LastUpdateUser = LastUpdateUser,
        ot.LastUpdateFunctionId = LastUpdateFunctionId, ot.RowVersion = RANDOM_BYTES(8)
    WHERE ot.OrderedTestGuid = OrderedTestGuid AND ot.RowVersion = RowVersion;
    IF ROW_COUNT() = 0 THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'The ordered test was changed by another user (row version mismatch).';
    END IF;
END//

-- Record locks held on the unit (by GUID, or any unit with that ID) or the ordered unit.
CREATE PROCEDURE spHL7GetBloodUnitLocks(BloodUnitGuid CHAR(36), BloodUnitId VARCHAR(20), OrderedUnitGuid CHAR(36), DivisionCode VARCHAR(5))
SELECT l.LockedRecordGuid
FROM VbecsLock l
WHERE l.DivisionCode = DivisionCode
  AND (l.LockedRecordGuid IN (BloodUnitGuid, OrderedUnitGuid)
       OR l.LockedRecordGuid IN (SELECT bu.BloodUnitGuid FROM BloodUnit bu
                                 WHERE bu.EyeReadableUnitId = BloodUnitId AND bu.DivisionCode = DivisionCode))//

-- Record locks held on the specimen or on one of the ordered tests (comma-separated GUIDs).
CREATE PROCEDURE spHL7GetSpecimenLocks(PatientSpecimenGuid CHAR(36), OrderedTestGuids TEXT, DivisionCode VARCHAR(5))
SELECT l.LockedRecordGuid
FROM VbecsLock l
WHERE l.DivisionCode = DivisionCode
  AND (l.LockedRecordGuid = PatientSpecimenGuid OR FIND_IN_SET(l.LockedRecordGuid, OrderedTestGuids) > 0)//

-- BPS messages (VbecsBpsMessage)

CREATE PROCEDURE spHL7GetInterfaceControl(InterfaceName VARCHAR(50))
SELECT ic.FieldSeparator, ic.EncodingCharacters, ic.VbecsApplicationId, ic.VbecsFacilityId, ic.InterfaceApplicationId,
       ic.InterfaceFacilityId, ic.ProcessingId, ic.VersionId, ic.InterfaceActiveIndicator
FROM InterfaceControl ic
WHERE ic.InterfaceName = InterfaceName//

CREATE PROCEDURE spGetDivisionTimeZone(DivisionCode VARCHAR(5))
SELECT d.TimeZoneId FROM VbecsDivision d WHERE d.DivisionCode = DivisionCode//

CREATE PROCEDURE spGetCurrentPatientLocation(PatientGuid CHAR(36))
SELECT pl.InPatientIndicator, pl.LocationName, pl.RoomBed, pl.LocationIen, pl.DivisionCode, d.DivisionName
FROM PatientLocation pl
LEFT JOIN VbecsDivision d ON d.DivisionCode = pl.DivisionCode
WHERE pl.PatientGuid = PatientGuid//

-- Every issued unit, whatever its status now.
CREATE PROCEDURE spGetBloodUnitAndPatientGuids()
SELECT iu.BloodUnitGuid, oc.PatientGuid, iu.OrderedComponentGuid, iu.IssueToLocationName, bu.UnitStatusCode
FROM IssuedUnit iu
JOIN BloodUnit bu ON bu.BloodUnitGuid = iu.BloodUnitGuid
JOIN OrderedComponent oc ON oc.OrderedComponentGuid = iu.OrderedComponentGuid//

-- Four result sets: the patient, the unit, the component order and the patient's transfusion
-- requirements.
CREATE PROCEDURE spGetBloodUnitAndPatientData(patientguid CHAR(36), bloodunitguid CHAR(36), orderedcomponentguid CHAR(36))
BEGIN
    SELECT p.PatientSsn, p.VistaPatientId, p.PatientIcn, p.PatientLastName, p.PatientFirstName, p.PatientMiddleName,
           p.PatientDob, p.PatientSexCode, p.PatientABO, p.PatientRh, p.AntibodyScreenResultText AS TestResultText
    FROM Patient p
    WHERE p.PatientGuid = patientguid;

    SELECT bu.DivisionCode, bu.EyeReadableUnitId, bu.ComponentClassId, bu.ComponentClassName, bu.UnitProductCode,
           bu.UnitExpirationDate, bu.UnitAboRh
    FROM BloodUnit bu
    WHERE bu.BloodUnitGuid = bloodunitguid;

    SELECT oc.TreatingSpecialtyCode, oc.RequiredUnitQuantity, oc.CprsOrderNumber, oc.OrderingProviderId,
           oc.OrderingProviderLastName, oc.OrderingProviderFirstName, oc.OrderingProviderMiddleInitial,
           (SELECT ou.CrossmatchResultText FROM OrderedUnit ou
            WHERE ou.OrderedComponentGuid = oc.OrderedComponentGuid AND ou.BloodUnitGuid = bloodunitguid
            LIMIT 1) AS CrossmatchResultText
    FROM OrderedComponent oc
    WHERE oc.OrderedComponentGuid = orderedcomponentguid;

    SELECT ptr.PatientTransfusionRequirement
    FROM PatientTransfusionRequirement ptr
    WHERE ptr.PatientGuid = patientguid;
END//

CREATE PROCEDURE spHL7InsertMessageLog(MessageControlId VARCHAR(30), MessageType VARCHAR(20), MessageText TEXT,
    InterfaceName VARCHAR(50), MessageStatusCode INT, LastUpdateFunctionId INT)
INSERT INTO MessageLog (MessageControlId, MessageType, MessageText, InterfaceName, MessageStatusCode, LastUpdateFunctionId)
VALUES (MessageControlId, MessageType, MessageText, InterfaceName, MessageStatusCode, LastUpdateFunctionId)//

DELIMITER ;
