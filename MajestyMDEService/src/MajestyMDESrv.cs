/*
 * Runs as a Windows service that repeatedly runs a sync for each site listed in settings.xml.
 * OnStart picks one of two worker loops from the DotNet setting and starts it on its own thread,
 * and OnStop aborts that thread. Each pass waits until the manager is no longer busy, reloads
 * settings.xml, copies each site's flags onto one shared manager, starts its sync, then sleeps for
 * Sleeptime seconds. On the tenant path, LoadMandantenSettings first looks up the site's database
 * in tab_Mandant and fills static connection settings, which each site overwrites in turn. Errors
 * in a pass are logged and the busy flag is cleared so the next pass can run.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using MajestyMDE;
using MajestyMDE.Classes;
using System.IO;
using System.Xml.Serialization;
using MajestyMDE.Helper;
using System.ComponentModel;
using MajestyMDE.Connection.DotNet;
using System.Data;


namespace MajestyMDEService
{
    public class MajestyMDESrv : ServiceBase
    {
        /// <summary>
        /// Created in OnStart and aborted in OnStop; it holds the only worker loop the service
        /// runs.
        /// </summary>
        private Thread _serviceWorker;
        private IContainer components;

        /// <summary>
        /// Interval in seconds between sync passes; an unreadable or non-positive setting falls
        /// back to 60.
        /// </summary>
        private static int Sleeptime
        {
            get
            {
                int sleeptime;

                try
                {
                    sleeptime = Properties.Settings.Default.Sleeptime;
                }
                catch (Exception)
                {
                    sleeptime = 60;
                }

                // A setting of 0 or -5 becomes 60, while 30 stays 30, so the sleep below never
                // gets a zero or negative interval.
                if (sleeptime <= 0)
                    sleeptime = 60;

                return sleeptime;
            }
        }

        public MajestyMDESrv()
        {
            InitializeComponent();
        }


        protected override void OnStart(string[] args)
        {
            // The DotNet setting is read once at start, so switching between the legacy and tenant
            // path needs a service restart.
            _serviceWorker = !Properties.Settings.Default.DotNet ?
                new Thread(DoWorkVfp) : new Thread(DoWorkDotNet);

            // Start returns as soon as the thread is running; exceptions inside the loop are
            // caught there, so this try only sees failures to start the thread.
            try
            {
                _serviceWorker.Start();
            }
            catch (ThreadAbortException ex)
            {
                Logmanager.LogAccess(string.Format("ERROR: {0}", ex));
            }
            catch (Exception ex)
            {
                Logmanager.LogAccess(string.Format("ERROR: {0}", ex));
            }
        }

        /// <summary>
        /// Ends the worker thread, and with it the sync loop.
        /// </summary>
        protected override void OnStop()
        {
            _serviceWorker.Abort();
        }


        /// <summary>
        /// Tenant path: each pass rereads settings.xml, so site changes apply without a restart.
        /// </summary>
        private void DoWorkDotNet(object arg)
        {
            // One manager is created per thread and reused for every pass and every site, which is
            // why its IsBusy flag can hold up the next pass.
            MajestyMdeManagerDotNet mdeManager = new MajestyMdeManagerDotNet();
            Logmanager.LogAccess("START: MajestyMDEService.Net wird gestartet");
            LogSettings();

            // Runs until the thread is aborted in OnStop; there is no other exit from this loop.
            while (true)
            {
                try
                {
                    // Waits in 2-second steps until the previous sync has finished before loading
                    // settings again.
                    do
                    {
                        // The sleep runs at least once even when the manager is idle, so each pass
                        // adds 2 seconds to the wait: with Sleeptime 60, passes start at least
                        // about 62 seconds apart, plus the time the syncs take.
                        System.Threading.Thread.Sleep(2000);
                    } while (mdeManager.IsBusy);

                    XmlSerializer serializer = new XmlSerializer(typeof(Setting));
                    Setting monitorlist;
                    // The path is built from the application base directory, so settings.xml must
                    // sit beside the executable rather than in the process's working directory.
                    using (TextReader reader = new StreamReader(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml")))
                    {
                        monitorlist = (Setting)serializer.Deserialize(reader);
                    }

                    // The manager is shared across sites, so every flag must be set again for each
                    // site before the sync starts.
                    foreach (Client setting in monitorlist.Clients)
                    {
                        // Datenbank-Verbindung abrufen
                        if (!LoadMandantenSettings(setting))
                        {
                            // Skips only this site when no tenant row matches; if the lookup
                            // throws instead, the catch below ends the whole pass and later sites
                            // wait for the next one.
                            Logmanager.LogError("Verbindung zur Mandantendatenbank nicht möglich!");
                            continue;
                        }

                        mdeManager.MdeConnection = setting.MDEConnection;
                        mdeManager.ZustandRuestenUpdate = setting.ZustandRuestenUpdate;
                        mdeManager.ZustandProduzierenUpdate = setting.ZustandProduzierenUpdate;
                        mdeManager.ZustandFertigenBeendetUpdate = setting.ZustandFertigenBeendetUpdate;
                        mdeManager.ZustandProdUnterbrochenUngeplantUpdate = setting.ZustandProdUnterbrochenUngeplantUpdate;
                        mdeManager.ZustandProdUnterbrochenGeplantUpdate = setting.ZustandProdUnterbrochenGeplantUpdate;
                        mdeManager.Mjbde = setting.MJBDE;
                        mdeManager.Menge2BdeGutmenge = setting.Menge2Gutmenge;
                        mdeManager.Menge2Zaehlerstand = setting.Menge2Mde_menge;
                        mdeManager.IstStueckzeitAusFertigungAuftrag = setting.IstStueckzeitAusFertigungAuftrag;

                        // This must follow LoadMandantenSettings for the same site, because that
                        // call overwrites the static tenant connection fields with this site's
                        // values.
                        mdeManager.StartMdeAbgleichDotNet();

                    }


                }
                catch (Exception ex)
                {
                    Logmanager.LogError(string.Format("ERROR: {0}", ex));
                    // Clears the busy flag after a failure so the wait loop on the next pass
                    // cannot block forever.
                    mdeManager.IsBusy = false;

                }
                //All Seconds recall 
                System.Threading.Thread.Sleep(Sleeptime * 1000);

            }

        }

        // hinzugefügt wegen MAJESTY.net und verschiedenen Datenbanken-Mandanten
        public static bool LoadMandantenSettings(Client client)
        {
            // The catalog login is stored on the static settings before the query below runs, and
            // it stays set even when no tenant row is found.
            MajestyDotNetConnectionSettings.MajestyDotNetMandantenBenutzer = client.MajestyDotNetMandantenBenutzer; 
            MajestyDotNetConnectionSettings.MajestyDotNetMandantenPasswort = client.MajestyDotNetMandantenPasswort; 
            MajestyDotNetConnectionSettings.MajestyDotNetMandantenServer = client.MajestyDotNetMandantenServer;

            // Single quotes in the tenant number are doubled so the value stays one string
            // literal, e.g. O'K becomes 'O''K'; a null number becomes an empty string and matches
            // only an empty NUMMER.
            var sqlMandantenText = "SELECT [NUMMER], [DBSERVER], [DBUSER], [DBPASSWORD],[DBINSTANZ], [KEY1], [KEY2], [DBNAME] "
                + "FROM dbo.tab_Mandant "
                + "WHERE [NUMMER] = '" + (client.MajestyDotNetMandantenNummer ?? string.Empty).Replace("'", "''") + "'";

            var majestyDotNetQueryManager = new MajestyDotNetQueryManager();
            // With no rows, found stays false and Server, DbBenutzer, Datenbank and DBPasswort
            // keep the values left by an earlier site.
            DataTable mandantenTable = majestyDotNetQueryManager.GetDatatableByQueryMandant(sqlMandantenText);
            Boolean found = false;
            // With several matching rows, the last one wins.
            foreach (DataRow mandantenDr in mandantenTable.Rows)
            {
                found = true;
                // Server is assigned afresh from DBSERVER before the instance is appended, so
                // instance names never pile up across rows or sites.
                MajestyDotNetConnectionSettings.Server = string.Format("{0}", mandantenDr["DBSERVER"]);
                // A named instance is appended as server\instance, e.g. DBSERVER "SQL01" with
                // DBINSTANZ "PROD" gives "SQL01\PROD".
                if (!string.IsNullOrEmpty(mandantenDr["DBINSTANZ"].ToString().Trim()))
                    MajestyDotNetConnectionSettings.Server += string.Format("\\{0}", mandantenDr["DBINSTANZ"]);
                MajestyDotNetConnectionSettings.DbBenutzer = mandantenDr["DBUSER"].ToString();
                MajestyDotNetConnectionSettings.Datenbank = mandantenDr["DBNAME"].ToString();
                MajestyDotNetConnectionSettings.DatenbankNummer = mandantenDr["NUMMER"].ToString();

                // The stored password is decrypted with the row's own Base64-decoded keys, so each
                // tenant row carries its own key pair.
                string passwordKonvertieren = mandantenDr["DBPASSWORD"].ToString();
                byte[] key1 = null;
                byte[] key2 = null;
                // Empty key columns are passed to the decryption as null rather than as empty
                // arrays.
                if (!string.IsNullOrEmpty(mandantenDr["KEY1"].ToString()))
                    key1 = Convert.FromBase64String(mandantenDr["KEY1"].ToString());
                if (!string.IsNullOrEmpty(mandantenDr["KEY2"].ToString()))
                    key2 = Convert.FromBase64String(mandantenDr["KEY2"].ToString());
                MajestyDotNetConnectionSettings.DBPasswort =
                    MdeServiceCryptography.RijndaelDecrypt(passwordKonvertieren, key1, key2);

            }

            // True when at least one row matched, which lets the caller skip a site with no tenant
            // entry.
            return found;
        }

        private void DoWorkVfp(object arg)
        {
            // Same loop shape as the tenant path, but it has no tenant lookup, and each site also
            // sets the VFP connection, machine and server-folder settings.
            MajestyMdeManagerVfp mdeManager = new MajestyMdeManagerVfp();
            Logmanager.LogAccess("START: MajestyMDEService wird gestartet");
            LogSettings();

            while (true)
            {
                try
                {
                    // Waits in 2-second steps until the previous sync has finished, just as the
                    // tenant path does.
                    do
                    {
                        System.Threading.Thread.Sleep(2000);
                    } while (mdeManager.IsBusy);

                    XmlSerializer serializer = new XmlSerializer(typeof(Setting));
                    Setting monitorlist;
                    using (TextReader reader = new System.IO.StreamReader(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml")))
                    {
                        monitorlist = (Setting)serializer.Deserialize(reader);
                    }

                    // Legacy path: the same per-site flow, but without a tenant lookup and with
                    // the legacy-only flags.
                    foreach (Client setting in monitorlist.Clients)
                    {
                        // Every flag is set again for each site, because the one manager is shared
                        // and would otherwise keep the previous site's values.
                        mdeManager.MdeConnection = setting.MDEConnection;
                        mdeManager.VfpConnection = setting.VFPConnection;
                        mdeManager.ZustandRuestenUpdate = setting.ZustandRuestenUpdate;
                        mdeManager.ZustandProduzierenUpdate = setting.ZustandProduzierenUpdate;
                        mdeManager.ZustandFertigenBeendetUpdate = setting.ZustandFertigenBeendetUpdate;
                        mdeManager.ZustandProdUnterbrochenUngeplantUpdate = setting.ZustandProdUnterbrochenUngeplantUpdate;
                        mdeManager.ZustandProdUnterbrochenGeplantUpdate = setting.ZustandProdUnterbrochenGeplantUpdate;
                        mdeManager.Menge2Gutmenge = setting.Menge2Gutmenge;
                        mdeManager.Menge2MdeMenge = setting.Menge2Mde_menge;
                        mdeManager.Mjbde = setting.MJBDE;
                        mdeManager.MdeStampGutmenge = setting.MDEStampGutmenge;
                        mdeManager.AusschussUpdate = setting.AusschussUpdate;
                        mdeManager.IstStueckzeitAusFertigungAuftrag = setting.IstStueckzeitAusFertigungAuftrag;
                        mdeManager.MdeMaschineUpdate = setting.MDEMaschineUpdate;
                        mdeManager.MdeMaschinenConnector = setting.MDEMaschinenConnector;
                        mdeManager.MajestySerververzeichnis = setting.MajestySerververzeichnis;

                        // Called once per site in turn; an exception here ends the remaining sites
                        // for this pass.
                        mdeManager.StartMdeAbgleichVfp();

                    }


                }
                catch (Exception ex)
                {
                    Logmanager.LogError(string.Format("ERROR: {0}", ex));
                    // Clears the busy flag after a failure so the wait loop in the next pass
                    // cannot spin forever.
                    mdeManager.IsBusy = false;

                }
                //All Seconds recall 
                System.Threading.Thread.Sleep(Sleeptime * 1000);

            }

        }

        /// <summary>
        /// Reads settings.xml once more only to log it; a missing or invalid file throws here
        /// before the worker loop starts.
        /// </summary>
        private void LogSettings()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Setting));
            Setting monitorlist;
            using (TextReader reader = new System.IO.StreamReader(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml")))
            {
                monitorlist = (Setting)serializer.Deserialize(reader);
            }

            // Logs the fields of both paths for every site, whichever loop is running, so entries
            // such as the VFP connection may be empty on the tenant path.
            foreach (Client setting in monitorlist.Clients)
            {
                // Written once per site, so it repeats when there are several sites.
                Logmanager.LogAccess(string.Format("SLEEPTIME: MajestyMDEService wurde mit einer Sleeptime von {0} Sek. gestartet", Sleeptime));
                Logmanager.LogAccess("MDE-Connection: " + setting.MDEConnection);
                Logmanager.LogAccess("VFP-Connection: " + setting.VFPConnection);
                Logmanager.LogAccess("Majesty.Net-Server: " + setting.MajestyDotNetMandantenServer);
                Logmanager.LogAccess(string.Format("Zustand 'Ruesten' Update: {0}", setting.ZustandRuestenUpdate));
                Logmanager.LogAccess(string.Format("Zustand 'Produzieren' Update: {0}", setting.ZustandProduzierenUpdate));
                Logmanager.LogAccess(string.Format("Zustand 'Fertigen beendet' Update: {0}", setting.ZustandFertigenBeendetUpdate));
                Logmanager.LogAccess(string.Format("Zustand 'Prod. unterbrochen ungeplant' Update: {0}", setting.ZustandProdUnterbrochenUngeplantUpdate));
                Logmanager.LogAccess(string.Format("Zustand 'Produzieren unterbrochen geplant' Update: {0}", setting.ZustandProdUnterbrochenGeplantUpdate));
                Logmanager.LogAccess(string.Format("MJ BDE: {0}", setting.MJBDE));
                Logmanager.LogAccess(string.Format("MDEStamp Gutmenge: {0}", setting.MDEStampGutmenge));
                Logmanager.LogAccess(string.Format("Menge2Gutmenge: {0}", setting.Menge2Gutmenge));
                Logmanager.LogAccess(string.Format("Menge2Mde_menge: {0}", setting.Menge2Mde_menge));
                Logmanager.LogAccess(string.Format("Ausschuss Update: {0}", setting.AusschussUpdate));
                Logmanager.LogAccess(string.Format("IST-Stueckzeit aus Fertigung-Auftrag: {0}", setting.IstStueckzeitAusFertigungAuftrag));
                Logmanager.LogAccess(string.Format("MDEMaschineUpdate: {0}", setting.MDEMaschineUpdate));
                Logmanager.LogAccess("MDEMaschinenConnector: " + setting.MDEMaschinenConnector);
            }
        }

        /// <summary>
        /// Releases the container made in InitializeComponent before the base class cleans up the
        /// service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose releases and sets the service name the base class
        /// reports.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

    }
}
