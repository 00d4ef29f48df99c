/*
 * Checks the .NET path against the demo tenant database Mandant1. Each test gets its own
 * DemoDatenbanken, because xUnit builds a new instance per test and the field initializer runs
 * each time, and Dispose removes it again. Abgleich first resolves the tenant through
 * LoadMandantenSettings and then runs one pass of MajestyMdeManagerDotNet. The tests then read the
 * tab_ArbeitsplanBA, tab_Betriebsdatenerfassung and tab_Maschinendatenerfassung rows straight from
 * the SQLite file.
 */
using System;
using MajestyMDE.Connection.DotNet;
using MajestyMDEService;
using Xunit;

namespace MajestyMDE.Tests
{
    /// <summary>
    /// The .NET path on the demo tenant database Mandant1, through the SQL Server stand-in.
    /// </summary>
    public class DotNetAbgleichTests : IDisposable
    {
        /// <summary>
        /// IDs of demo rows in tab_ArbeitsplanBA, one per case that the pass has to handle.
        /// </summary>
        private const string Ruesten = "A0000000-0000-0000-0000-000000100110";
        private const string Produktion = "A0000000-0000-0000-0000-000000100120";
        private const string Unterbrochen = "A0000000-0000-0000-0000-000000100210";
        private const string Fertig = "A0000000-0000-0000-0000-000000100310";
        private const string OhneBde = "A0000000-0000-0000-0000-000000100410";
        private const string Abgeliefert = "A0000000-0000-0000-0000-000000100610";

        private readonly DemoDatenbanken _demo = new DemoDatenbanken();
        private readonly Client _client;

        public DotNetAbgleichTests()
        {
            _client = _demo.Client();
        }

        public void Dispose()
        {
            _demo.Dispose();
        }

        /// <summary>
        /// One pass for the site, with the flags set as the service's DoWorkDotNet sets them.
        /// </summary>
        private void Abgleich()
        {
            // The pass only runs once the tenant lookup has returned true and filled
            // MajestyDotNetConnectionSettings.
            Assert.True(MajestyMDESrv.LoadMandantenSettings(_client));
            new MajestyMdeManagerDotNet
            {
                MdeConnection = _client.MDEConnection,
                ZustandRuestenUpdate = _client.ZustandRuestenUpdate,
                ZustandProduzierenUpdate = _client.ZustandProduzierenUpdate,
                ZustandFertigenBeendetUpdate = _client.ZustandFertigenBeendetUpdate,
                ZustandProdUnterbrochenUngeplantUpdate = _client.ZustandProdUnterbrochenUngeplantUpdate,
                ZustandProdUnterbrochenGeplantUpdate = _client.ZustandProdUnterbrochenGeplantUpdate,
                Mjbde = _client.MJBDE,
                Menge2BdeGutmenge = _client.Menge2Gutmenge,
                Menge2Zaehlerstand = _client.Menge2Mde_menge,
                IstStueckzeitAusFertigungAuftrag = _client.IstStueckzeitAusFertigungAuftrag
            }.StartMdeAbgleichDotNet();
        }

        /// <summary>
        /// Reads the state ID of one operation. A NULL column comes back as an empty string through
        /// DBNull.ToString().
        /// </summary>
        private string ZustandId(string xArbeitsplanBa)
        {
            return _demo.Zeile("Mandant1", "SELECT IDBDEZUSTAND FROM tab_ArbeitsplanBA WHERE ID = @p0", xArbeitsplanBa)[0].ToString();
        }

        private static string Zustand(int xZustand)
        {
            // Pads the number to two digits, so Zustand(3) gives an ID ending in …000000000003 and
            // Zustand(13) one ending in …000000000013.
            return string.Format("D0000000-0000-0000-0000-0000000000{0:00}", xZustand);
        }

        [Fact]
        public void LoadMandantenSettingsFindsTheTenantAndDecryptsItsPassword()
        {
            _demo.Ausfuehren("Mandanten", "UPDATE tab_Mandant SET DBINSTANZ = @p0", "MDE01");

            Assert.True(MajestyMDESrv.LoadMandantenSettings(_client));
            Assert.Equal("127.0.0.1," + _demo.Port + "\\MDE01", MajestyDotNetConnectionSettings.Server);
            Assert.Equal("mde", MajestyDotNetConnectionSettings.DbBenutzer);
            // The database name carries ";Enlist=false" appended to it.
            Assert.Equal("Mandant1;Enlist=false", MajestyDotNetConnectionSettings.Datenbank);
            // The stored password is decrypted back to the one the TdsServer was started with.
            Assert.Equal(DemoDatenbanken.Passwort, MajestyDotNetConnectionSettings.DBPasswort);

            _client.MajestyDotNetMandantenNummer = "2";
            // With the tenant number set to 2, the lookup returns false.
            Assert.False(MajestyMDESrv.LoadMandantenSettings(_client));
        }

        [Fact]
        public void CheckMajestyDotNetDbConnectionNeedsTheRightPassword()
        {
            Assert.True(MajestyMDESrv.LoadMandantenSettings(_client));
            Assert.True(MajestyDotNetDatabaseManager.CheckMajestyDotNetDbConnection());

            // The check reads the static settings, so a wrong password there makes the login fail.
            MajestyDotNetConnectionSettings.DBPasswort = "falsch";
            Assert.False(MajestyDotNetDatabaseManager.CheckMajestyDotNetDbConnection());
        }

        [Fact]
        public void AbgleichWritesStatesAndQuantities()
        {
            Abgleich();

            Assert.Equal(Zustand(3), ZustandId(Ruesten));
            Assert.Equal(Zustand(13), ZustandId(Produktion));
            Assert.Equal(Zustand(15), ZustandId(Unterbrochen));
            Assert.Equal(Zustand(20), ZustandId(Fertig));
            Assert.Equal(Zustand(18), ZustandId(OhneBde));
            // The BDE record of an operation holds the number of its state, here 13, as plain
            // text.
            Assert.Equal("13", _demo.Zeile("Mandant1", "SELECT ZUSTAND FROM tab_Betriebsdatenerfassung WHERE IDARBEITSPLANBA = @p0", Produktion)[0].ToString());
            Assert.Equal("20", _demo.Zeile("Mandant1", "SELECT ZUSTAND FROM tab_Betriebsdatenerfassung WHERE IDARBEITSPLANBA = @p0", Fertig)[0].ToString());

            var plan = _demo.Zeile("Mandant1", "SELECT BDEGutmenge, MDEZaehlerstand FROM tab_ArbeitsplanBA WHERE ID = @p0", Produktion);
            // The machine quantity of 500 goes into both the good quantity and the counter
            // reading.
            Assert.Equal(500.0, plan["BDEGutmenge"]);
            Assert.Equal(500.0, plan["MDEZaehlerstand"]);
            Assert.Equal(500.0, _demo.Zeile("Mandant1", "SELECT ZAEHLERSTAND FROM tab_Betriebsdatenerfassung WHERE IDARBEITSPLANBA = @p0", Produktion)[0]);

            var mde = _demo.Zeile("Mandant1", "SELECT MENGE, AUSSCHUSS, RUESTZEIT, STUECKZEIT, USERNEU FROM tab_Maschinendatenerfassung WHERE IDARBEITSPLANBA = @p0", Produktion);
            Assert.Equal(500.0, mde["MENGE"]);
            Assert.Equal(15.0, mde["AUSSCHUSS"]);
            Assert.Equal(5.0, mde["RUESTZEIT"]);
            Assert.Equal(1.2, mde["STUECKZEIT"]);
            Assert.Equal("Majesty-MDE-Service", mde["USERNEU"]);
            Assert.Equal(1.5, _demo.Zeile("Mandant1", "SELECT STUECKZEIT FROM tab_Maschinendatenerfassung WHERE IDARBEITSPLANBA = @p0", Unterbrochen)[0]);

            var bde = _demo.Zeile("Mandant1", "SELECT ID, IDBUCHUNGSSATZ, VORGANG, IDPRODUKTIONSRESSOURCE FROM tab_Betriebsdatenerfassung WHERE IDARBEITSPLANBA = @p0", OhneBde);
            // A BDE record created by the pass uses its own ID as IDBUCHUNGSSATZ and has VORGANG
            // 0.
            Assert.Equal(bde["ID"], bde["IDBUCHUNGSSATZ"]);
            Assert.Equal(0L, bde["VORGANG"]);
            Assert.Equal("E0000000-0000-0000-0000-000000000001", bde["IDPRODUKTIONSRESSOURCE"]);
        }

        [Fact]
        public void OperationAndNewBdeRecordWithoutStateGetTheDerivedState()
        {
            // With the operation's state NULL, the pass still derives state 13 for it.
            _demo.Ausfuehren("Mandant1", "UPDATE tab_ArbeitsplanBA SET IDBDEZUSTAND = NULL WHERE ID = @p0", Produktion);

            Abgleich();

            Assert.Equal(Zustand(13), ZustandId(Produktion));
            Assert.Equal("18", _demo.Zeile("Mandant1", "SELECT ZUSTAND FROM tab_Betriebsdatenerfassung WHERE IDARBEITSPLANBA = @p0", OhneBde)[0].ToString());
        }

        [Fact]
        public void MachineTotalsStayWithTheirOwnOperation()
        {
            // The extra [Fertigung Auftrag] row must not add to Produktion, whose total stays at
            // 500.
            _demo.Ausfuehren("MDE", "INSERT INTO [Fertigung Auftrag] VALUES (8, 10012, 0, 777, 0, 0, 0, 0, 60)");

            Abgleich();

            Assert.Equal(500.0, _demo.Zeile("Mandant1", "SELECT BDEGutmenge FROM tab_ArbeitsplanBA WHERE ID = @p0", Produktion)[0]);
        }

        [Fact]
        public void MachineRecordsWithoutStopNumberOrQuantityDoNotStopTheRun()
        {
            // The NULL stop number and the NULL quantities must not abort the pass: Produktion is
            // still updated, and OhneBde ends at Zustand(0) instead of Zustand(18).
            _demo.Ausfuehren("MDE", "UPDATE [Fertigung Auftrag] SET [Stillstand Nr] = NULL WHERE [Auftr Nr] = 1004");
            _demo.Ausfuehren("MDE", "UPDATE [Fertigung Auftrag] SET [St Gesamt Ist] = NULL, [stillstandszeit 2] = NULL WHERE [Auftr Nr] = 1003");

            Abgleich();

            Assert.Equal(Zustand(13), ZustandId(Produktion));
            Assert.Equal(500.0, _demo.Zeile("Mandant1", "SELECT BDEGutmenge FROM tab_ArbeitsplanBA WHERE ID = @p0", Produktion)[0]);
            Assert.Equal(Zustand(0), ZustandId(OhneBde));
        }

        [Fact]
        public void AbgleichLeavesADeliveredOperationAlone()
        {
            Abgleich();

            Assert.Equal(Zustand(20), ZustandId(Abgeliefert));
            Assert.Equal(99.0, _demo.Zeile("Mandant1", "SELECT BDEGutmenge FROM tab_ArbeitsplanBA WHERE ID = @p0", Abgeliefert)[0]);
            // COUNT(*) comes back from SQLite as a long, hence 0L.
            Assert.Equal(0L, _demo.Zeile("Mandant1", "SELECT COUNT(*) FROM tab_Maschinendatenerfassung WHERE IDARBEITSPLANBA = @p0", Abgeliefert)[0]);
        }

        [Fact]
        public void WithMjbdeNoBdeRecordIsMadeAndErpStatesStay()
        {
            _client.MJBDE = true;
            // Fertig's BDE record is set to 18 beforehand. With MJBDE set, Fertig then ends at
            // Zustand(13) instead of Zustand(20), and OhneBde gets no BDE record.
            _demo.Ausfuehren("Mandant1", "UPDATE tab_Betriebsdatenerfassung SET ZUSTAND = 18 WHERE IDARBEITSPLANBA = @p0", Fertig);

            Abgleich();

            Assert.Equal(0L, _demo.Zeile("Mandant1", "SELECT COUNT(*) FROM tab_Betriebsdatenerfassung WHERE IDARBEITSPLANBA = @p0", OhneBde)[0]);
            Assert.Equal(Zustand(0), ZustandId(OhneBde));
            Assert.Equal(Zustand(13), ZustandId(Fertig));
            Assert.Equal(Zustand(3), ZustandId(Ruesten));
        }
    }
}
