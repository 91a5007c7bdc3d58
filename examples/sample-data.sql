-- Data to try the example with: load it into the dbo database after start-db.sh
--   mariadb -u root dbo < examples/sample-data.sql
INSERT INTO VbecsDivision VALUES ('500', 'Main Hospital Blood Bank', 'America/New_York');
INSERT INTO VbecsUser VALUES ('LABTECH001', 'labtech@localhost', TRUE);

INSERT INTO OrderableTest VALUES (1, 'Crossmatch'), (2, 'Type and Screen'), (10, 'Unit ABO/Rh Confirmation');
INSERT INTO BloodTestTypeMapping VALUES
    ('XM', 'IS', 1, 101, NULL), ('XM', 'AHG', 1, 102, NULL), ('XM', 'AHGInterp', 1, 104, NULL), ('XM', 'XMInterp', 1, 105, NULL),
    ('ABORh', 'AntiA', 10, 201, NULL), ('ABORh', 'AntiB', 10, 202, NULL), ('ABORh', 'AntiD', 10, 203, NULL),
    ('ABORh', 'ABORhInterp', 10, 204, 205),
    ('TAS', 'AntiA', 2, 401, NULL), ('TAS', 'AntiB', 2, 402, NULL), ('TAS', 'AntiD1', 2, 403, NULL),
    ('TAS', 'AntiD2', 2, 403, NULL), ('TAS', 'AntiD', 2, 403, NULL), ('TAS', 'ABS', 2, 404, NULL);

-- A patient with a specimen that has a crossmatch and a type and screen order.
INSERT INTO Patient VALUES ('a1000000-0000-0000-0000-000000000001', '123456789', '1000001', '1000000001V000001',
    'DOE', 'JANE', 'Q', '1960-04-01', 'F', 'A', 'Pos', 'Negative');
INSERT INTO PatientLocation VALUES ('a1000000-0000-0000-0000-000000000001', TRUE, '3 WEST', '301-A', '42', '500');
INSERT INTO PatientTransfusionRequirement VALUES
    ('a1000000-0000-0000-0000-000000000001', 'Irradiated'), ('a1000000-0000-0000-0000-000000000001', 'CMV Negative');
INSERT INTO PatientSpecimen VALUES ('a2000000-0000-0000-0000-000000000001', '2612130001', '500');
INSERT INTO OrderedTest (OrderedTestGuid, PatientSpecimenGuid, OrderableTestId, TaskStatusCode, DivisionCode) VALUES
    ('a3000000-0000-0000-0000-000000000001', 'a2000000-0000-0000-0000-000000000001', 1, 'P', '500'),
    ('a3000000-0000-0000-0000-000000000002', 'a2000000-0000-0000-0000-000000000001', 2, 'P', '500');
INSERT INTO OrderedComponent VALUES ('a5000000-0000-0000-0000-000000000001', 'a1000000-0000-0000-0000-000000000001',
    'MED', 2, '4567', '1234', 'SMITH', 'JOHN', 'A');

-- Units: 1 is crossmatched for the patient and issued, 2 waits for its ABO/Rh confirmation,
-- 3 was transfused and 4 was issued and is available again.
INSERT INTO BloodUnit VALUES
    ('a4000000-0000-0000-0000-000000000001', 'W000000000001', '500', 'S', 'RBC', 'Red Blood Cells', 'E0336', '2027-01-10 23:59:00', 'A Pos'),
    ('a4000000-0000-0000-0000-000000000002', 'W000000000002', '500', NULL, 'RBC', 'Red Blood Cells', 'E0336', '2027-01-12 23:59:00', 'A Pos'),
    ('a4000000-0000-0000-0000-000000000003', 'W000000000003', '500', 'C', 'FFP', 'Fresh Frozen Plasma', 'E2121', '2027-06-01 23:59:00', 'A Pos'),
    ('a4000000-0000-0000-0000-000000000004', 'W000000000004', '500', 'A', 'RBC', 'Red Blood Cells', 'E0336', '2027-01-15 23:59:00', 'O Neg');
INSERT INTO OrderedUnit VALUES
    ('a6000000-0000-0000-0000-000000000001', 'a4000000-0000-0000-0000-000000000001', 'a3000000-0000-0000-0000-000000000001',
     'a5000000-0000-0000-0000-000000000001', 'Compatible');
INSERT INTO IssuedUnit VALUES
    ('a4000000-0000-0000-0000-000000000001', 'a5000000-0000-0000-0000-000000000001', '3 WEST'),
    ('a4000000-0000-0000-0000-000000000003', 'a5000000-0000-0000-0000-000000000001', '3 WEST'),
    ('a4000000-0000-0000-0000-000000000004', 'a5000000-0000-0000-0000-000000000001', 'OR 2');
