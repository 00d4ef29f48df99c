-- VFP tables for the VFP OLE DB stand-in (a SQLite file): only the columns that
-- MajestyMdeManagerVfp's queries name, and demo rows. The orders and steps are those of the MDE
-- demo database of the SQL Server stand-in. mde and zustandfix are VFP logicals (1/0).
CREATE TABLE BETAUF (betaufnr INTEGER, status INTEGER);
CREATE TABLE BETAPLA (betaufnr INTEGER, posnr INTEGER, gutmenge FLOAT, mde_menge FLOAT, ausschuss FLOAT,
    korrmenge FLOAT, ist_ruest FLOAT, ist_stueck FLOAT, zustand INTEGER, mde INTEGER, zustandfix INTEGER,
    kostst TEXT, timestamp TEXT, mde_stamp TEXT);
CREATE TABLE kostst (kostst TEXT, maschine TEXT);

-- 1005 is closed (status 95) while its step, still booked on a machine, stands at 20.
INSERT INTO BETAUF VALUES (1001, 50), (1002, 50), (1003, 50), (1004, 50), (1005, 95), (1006, 50);
-- 1006/10 has a correction quantity, so its quantities stay as they are.
INSERT INTO BETAPLA VALUES
    (1001, 10, 0, 0, 0, 0, 0, 0, 0, 1, 0, 'K100', '', ''),
    (1001, 20, 0, 0, 20, 0, 0, 0, 3, 1, 0, 'K100', '', ''),
    (1002, 10, 0, 0, 0, 0, 0, 0, 13, 1, 0, 'K300', '', ''),
    (1003, 10, 0, 0, 0, 0, 0, 0, 13, 1, 0, 'K100', '', ''),
    (1004, 10, 0, 0, 0, 0, 0, 0, 3, 1, 0, 'K100', '', ''),
    (1005, 10, 100, 100, 0, 0, 0, 0, 20, 1, 0, 'K100', '', ''),
    (1006, 10, 40, 40, 0, 5, 0, 0, 13, 1, 0, 'K100', '', '');
INSERT INTO kostst VALUES ('K100', 'M1'), ('K200', 'M2'), ('K300', 'M3');
