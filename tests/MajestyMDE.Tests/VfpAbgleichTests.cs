/*
 * Checks the path from the MDE database into the VFP tables BETAPLA and BETAUF. Each test gets its
 * own DemoDatenbanken, and some tests first change the shipped client flags or the MDE rows.
 * Abgleich copies the client settings onto MajestyMdeManagerVfp and runs one pass, without the
 * tenant lookup the .NET path needs. The tests then read single rows back through Betapla.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using MajestyMDE.Connection.Vfp;
using MajestyMDEService;
using Xunit;

namespace MajestyMDE.Tests
{
    /// <summary>
    /// The default path: machine data from the MDE database (SQL Server stand-in) into the demo
    /// VFP tables (VFP OLE DB stand-in).
    /// </summary>
    public class VfpAbgleichTests : IDisposable
    {
        private readonly DemoDatenbanken _demo = new DemoDatenbanken();
        private readonly Client _client;

        public VfpAbgleichTests()
        {
            _client = _demo.Client();
        }

        public void Dispose()
        {
            _demo.Dispose();
        }

        /// <summary>
        /// One pass for the site, with the flags set as the service's DoWorkVfp sets them.
        /// </summary>
        private void Abgleich()
        {
            new MajestyMdeManagerVfp
            {
                MdeConnection = _client.MDEConnection,
                VfpConnection = _client.VFPConnection,
                ZustandRuestenUpdate = _client.ZustandRuestenUpdate,
                ZustandProduzierenUpdate = _client.ZustandProduzierenUpdate,
                ZustandFertigenBeendetUpdate = _client.ZustandFertigenBeendetUpdate,
                ZustandProdUnterbrochenUngeplantUpdate = _client.ZustandProdUnterbrochenUngeplantUpdate,
                ZustandProdUnterbrochenGeplantUpdate = _client.ZustandProdUnterbrochenGeplantUpdate,
                Menge2Gutmenge = _client.Menge2Gutmenge,
                Menge2MdeMenge = _client.Menge2Mde_menge,
                Mjbde = _client.MJBDE,
                MdeStampGutmenge = _client.MDEStampGutmenge,
                AusschussUpdate = _client.AusschussUpdate,
                IstStueckzeitAusFertigungAuftrag = _client.IstStueckzeitAusFertigungAuftrag,
                MdeMaschineUpdate = _client.MDEMaschineUpdate,
                MdeMaschinenConnector = _client.MDEMaschinenConnector,
                MajestySerververzeichnis = _client.MajestySerververzeichnis
            }.StartMdeAbgleichVfp();
        }

        /// <summary>
        /// Returns the BETAPLA row for one order and position, and throws if there is none.
        /// </summary>
        private DataRow Betapla(int xBetaufnr, int xPosnr)
        {
            return _demo.Zeile("VFP", "SELECT * FROM BETAPLA WHERE betaufnr = @p0 AND posnr = @p1", xBetaufnr, xPosnr);
        }

        private static string Fehlerlog()
        {
            // The error log lies next to the entry assembly. A missing file counts as empty.
            string file = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "MajestyMDEError.txt");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        [Fact]
        public void QuantitiesAndTimesLessTheVfpScrap()
        {
            Abgleich();

            DataRow step = Betapla(1001, 20);
            // By default the 480 is consistent with the machine's 500 less the 20 scrap already in
            // BETAPLA. The mde_menge field gets the same value, and only timestamp is set.
            Assert.Equal(480.0, step["gutmenge"]);
            Assert.Equal(480.0, step["mde_menge"]);
            Assert.Equal(20.0, step["ausschuss"]);
            Assert.Equal(5.0, step["ist_ruest"]);
            Assert.Equal(1.2, step["ist_stueck"]);
            Assert.Equal(1.5, Betapla(1002, 10)["ist_stueck"]);
            Assert.NotEqual(string.Empty, step["timestamp"]);
            Assert.Equal(string.Empty, step["mde_stamp"]);

            DataRow korrigiert = Betapla(1006, 10);
            // The row for order 1006 ends with 40 in both quantity fields.
            Assert.Equal(40.0, korrigiert["gutmenge"]);
            Assert.Equal(40.0, korrigiert["mde_menge"]);
        }

        [Fact]
        public void AusschussUpdateTakesTheMachineScrapAndMdeStampTheStamp()
        {
            // Scrap now comes from the machine, giving 15 and 500 − 15 = 485. Because
            // Menge2Mde_menge is off, mde_menge stays 0, and mde_stamp is set in place of
            // timestamp.
            _client.AusschussUpdate = true;
            _client.MDEStampGutmenge = true;
            _client.Menge2Mde_menge = false;
            _client.ZustandProduzierenUpdate = false;
            _client.MDEMaschineUpdate = false;

            Abgleich();

            DataRow step = Betapla(1001, 20);
            Assert.Equal(485.0, step["gutmenge"]);
            Assert.Equal(0.0, step["mde_menge"]);
            Assert.Equal(15.0, step["ausschuss"]);
            Assert.NotEqual(string.Empty, step["mde_stamp"]);
            Assert.Equal(string.Empty, step["timestamp"]);
        }

        [Fact]
        public void StatesFollowTheMachineRecords()
        {
            Abgleich();

            Assert.Equal(3L, Betapla(1001, 10)["zustand"]);
            Assert.Equal(13L, Betapla(1001, 20)["zustand"]);
            Assert.Equal(15L, Betapla(1002, 10)["zustand"]);
            Assert.Equal(20L, Betapla(1003, 10)["zustand"]);
            Assert.Equal(18L, Betapla(1004, 10)["zustand"]);
            // Besides step states, the pass sets the order status in BETAUF: 89 for order 1005 and
            // 50 for order 1001.
            Assert.Equal(89L, _demo.Zeile("VFP", "SELECT status FROM BETAUF WHERE betaufnr = 1005")[0]);
            Assert.Equal(50L, _demo.Zeile("VFP", "SELECT status FROM BETAUF WHERE betaufnr = 1001")[0]);
        }

        [Fact]
        public void MachineTotalsStayWithTheirOwnStep()
        {
            // The extra [Fertigung Auftrag] row must not change step 1001/20, which stays at 480.
            _demo.Ausfuehren("MDE", "INSERT INTO [Fertigung Auftrag] VALUES (8, 10012, 0, 777, 0, 0, 0, 0, 60)");

            Abgleich();

            Assert.Equal(480.0, Betapla(1001, 20)["gutmenge"]);
        }

        [Fact]
        public void MachineRecordsWithoutStopNumberQuantityOrPieceTimeDoNotStopTheRun()
        {
            // The NULL fields must not abort the pass. Order 1003 gets 0, order 1002 gets piece
            // time 0, and order 1004 ends at state 3 instead of 18.
            _demo.Ausfuehren("MDE", "UPDATE [Fertigung Auftrag] SET [Stillstand Nr] = NULL WHERE [Auftr Nr] = 1004");
            _demo.Ausfuehren("MDE", "UPDATE [Fertigung Auftrag] SET [St Gesamt Ist] = NULL, [stillstandszeit 2] = NULL WHERE [Auftr Nr] = 1003");
            _demo.Ausfuehren("MDE", "UPDATE [Fertigung Schicht] SET [Ist sec/St] = NULL WHERE [Auftr Nr] = 1002");

            Abgleich();

            Assert.Equal(480.0, Betapla(1001, 20)["gutmenge"]);
            Assert.Equal(0.0, Betapla(1003, 10)["gutmenge"]);
            Assert.Equal(0.0, Betapla(1002, 10)["ist_stueck"]);
            Assert.Equal(3L, Betapla(1004, 10)["zustand"]);
        }

        [Fact]
        public void MachineBookingSetsTheCostCentreOrLogsAnUnknownMachine()
        {
            // Machine M9 is not known to the pass: step 1002/10 shows K300 and an error is logged,
            // while step 1001/20 gets K200 from its booking.
            _demo.Ausfuehren("MDE", "UPDATE [Maschinenbelegung] SET [Masch Nr] = @p0 WHERE [Auftr Nr] = 1002", "M9");

            Abgleich();

            Assert.Equal("K200", Betapla(1001, 20)["kostst"]);
            Assert.Equal("K300", Betapla(1002, 10)["kostst"]);
            Assert.Contains("MDE-Maschine M9 nicht in Majesty gefunden", Fehlerlog());
        }

        [Fact]
        public void SperreIniStopsTheRunBeforeAnythingChanges()
        {
            _client.MajestySerververzeichnis = _demo.Ordner;
            // An empty SPERRE.INI in the server folder is enough. The step keeps 0, 3 and K100,
            // where a normal run would give 480, 13 and K200.
            File.WriteAllText(Path.Combine(_demo.Ordner, "SPERRE.INI"), string.Empty);

            Abgleich();

            DataRow step = Betapla(1001, 20);
            Assert.Equal(0.0, step["gutmenge"]);
            Assert.Equal(3L, step["zustand"]);
            Assert.Equal("K100", step["kostst"]);
        }

        [Fact]
        public void CheckMajestyVfpdbConnectionNeedsAnExistingFile()
        {
            // The check reads the static connection string, so that string is set before each
            // call.
            MajestyVfpDatabaseManager.MajestyVfpdbConnectionString = _client.VFPConnection;
            Assert.True(MajestyVfpDatabaseManager.CheckMajestyVfpdbConnection());

            // No file named fehlt.db is ever created, so the check returns false.
            MajestyVfpDatabaseManager.MajestyVfpdbConnectionString = "Provider=VFPOLEDB.1;Data Source=" + Path.Combine(_demo.Ordner, "fehlt.db");
            Assert.False(MajestyVfpDatabaseManager.CheckMajestyVfpdbConnection());
        }
    }
}
