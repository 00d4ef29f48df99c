-- MDE database (machine data) for the SQL Server stand-in: only the tables and columns the
-- service's queries name, and demo rows. The orders and steps are those of BETAPLA (VFP demo)
-- and of tab_Betriebsauftrag / tab_ArbeitsplanBA (tenant demo Mandant1).
CREATE TABLE [Maschinenbelegung] ([Auftr Nr] INTEGER, [Arbg Nr] INTEGER, [Masch Nr] TEXT);
CREATE TABLE [Fertigung Auftrag] ([Satz Nr] INTEGER PRIMARY KEY, [Auftr Nr] INTEGER, [Arbg Nr] INTEGER,
    [St Gesamt Ist] FLOAT, [Ausschuß Gesamt] FLOAT, [laufzeit gesamt ist] FLOAT, [stillstandszeit 2] FLOAT,
    [Stillstand Nr] INTEGER, [Ist sec/St] FLOAT);
CREATE TABLE [Fertigung Schicht] ([Satz Nr] INTEGER PRIMARY KEY, [Auftr Nr] INTEGER, [Arbg Nr] INTEGER, [Ist sec/St] FLOAT);
CREATE TABLE [Auftragsplanung] ([Auftr Nr] INTEGER, [Arbg Nr] INTEGER, [erledigt j/n] BIT);

-- 1001/10 set-up (stop 2), 1001/20 production (stop 0), 1002/10 interrupted (stop 1), 1005/10 booked.
INSERT INTO [Maschinenbelegung] VALUES (1001, 10, 'M1'), (1001, 20, 'M2'), (1002, 10, 'M3'), (1005, 10, 'M1');
INSERT INTO [Fertigung Auftrag] VALUES
    (1, 1001, 10, 0, 0, 0, 12.5, 2, 0),
    (2, 1001, 20, 300, 10, 120, 5, 0, 75),
    (3, 1001, 20, 200, 5, 80, 0, 0, 72),
    (4, 1002, 10, 150, 3, 60, 8, 1, 90),
    (5, 1003, 10, 400, 0, 200, 10, 0, 60),
    (6, 1004, 10, 50, 0, 20, 2, 5, 100),
    (7, 1006, 10, 99, 1, 40, 3, 0, 80);
INSERT INTO [Fertigung Schicht] VALUES (1, 1001, 20, 75), (2, 1002, 10, 90), (3, 1001, 20, 72);
-- 1003/10 is done and no longer booked on a machine; 1004/10 is neither.
INSERT INTO [Auftragsplanung] VALUES (1001, 10, 0), (1001, 20, 0), (1002, 10, 0), (1003, 10, 1), (1004, 10, 0), (1006, 10, 0);
