-- Mandanten database for the SQL Server stand-in: the tenant list the .NET path reads.
-- DBPASSWORD, KEY1 and KEY2 come from MdeServiceCryptography.RijndaelEncrypt (base64); the
-- password is the stand-in's. DBNAME carries ;Enlist=false (see README: Mono's TransactionScope).
CREATE TABLE tab_Mandant (NUMMER TEXT, DBSERVER TEXT, DBUSER TEXT, DBPASSWORD TEXT, DBINSTANZ TEXT,
    KEY1 TEXT, KEY2 TEXT, DBNAME TEXT);
INSERT INTO tab_Mandant VALUES ('1', '127.0.0.1,14330', 'mde', 'BV0iSrgA3qi/eHmkfZnBcw==', '',
    'zW8PAHPUeZMPOq1Lg5RGp4CaZJNpJOgIuH/e6iAlAwQ=', 'ujxi1FHxsKht4XFMwh36lw==', 'Mandant1;Enlist=false');
