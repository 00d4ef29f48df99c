/*
 * Builds a private copy of the demo databases for one test. Each *.sql script in the Datenbanken
 * folder runs into a SQLite file of the same name in a new temp folder. The tenant rows are
 * pointed at a free loopback port, where a TdsServer then serves that folder. Client() returns the
 * shipped settings rewired to this port and folder, Zeile and Ausfuehren read and write the files
 * directly through Befehl, and Dispose tears it all down.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using MajestyMDEService;
using Mono.Data.Sqlite;
using SqlServerStandIn;
using VfpOleDbStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MajestyMDE.Tests
{
    /// <summary>
    /// Fresh demo databases (the shipped SQL) in a folder of their own, served by the SQL Server
    /// stand-in on a free port, with the VFP stand-in wired in.
    /// </summary>
    public sealed class DemoDatenbanken : IDisposable
    {
        public const string Passwort = "Mde#2026";
        public static readonly string TestOrdner = Path.GetDirectoryName(typeof(DemoDatenbanken).Assembly.Location);

        public readonly string Ordner = Path.Combine(Path.GetTempPath(), "mde-test-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly TdsServer _server;

        public DemoDatenbanken()
        {
            Directory.CreateDirectory(Ordner);
            // A script named Mandanten.sql fills Mandanten.db, and SQLite creates the file when it
            // is first opened.
            foreach (string script in Directory.GetFiles(Path.Combine(TestOrdner, "Datenbanken"), "*.sql"))
                Ausfuehren(Path.GetFileNameWithoutExtension(script), File.ReadAllText(script));
            // Port 0 lets the system choose a free port, and the listener is stopped so that the
            // server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Ausfuehren("Mandanten", "UPDATE tab_Mandant SET DBSERVER = @p0", "127.0.0.1," + Port);
            _server = new TdsServer(Port, Ordner, "mde", Passwort);
            _server.Start();
            VfpOleDbFactory.Register();
            // Drops pooled SqlConnections so that none left from an earlier, stopped server is
            // reused.
            SqlConnection.ClearAllPools();
        }

        /// <summary>
        /// The Client of the shipped settings.xml, pointed at these databases.
        /// </summary>
        public Client Client()
        {
            Client client;
            using (var reader = new StreamReader(Path.Combine(TestOrdner, "settings.xml")))
                client = ((Setting)new XmlSerializer(typeof(Setting)).Deserialize(reader)).Clients[0];
            // The shipped MDE connection names port 14330, so "…,14330" becomes, for example,
            // "…,50123". Each call deserializes the file again, so changes to one returned client
            // do not reach the next.
            client.MDEConnection = client.MDEConnection.Replace(",14330", "," + Port);
            client.MajestyDotNetMandantenServer = "127.0.0.1," + Port;
            client.VFPConnection = "Provider=VFPOLEDB.1;Data Source=" + Path.Combine(Ordner, "VFP.db");
            return client;
        }

        public void Ausfuehren(string xDatenbank, string xSql, params object[] xWerte)
        {
            Befehl(xDatenbank, xSql, xWerte, command => command.ExecuteNonQuery());
        }

        public DataRow Zeile(string xDatenbank, string xSql, params object[] xWerte)
        {
            var table = new DataTable();
            Befehl(xDatenbank, xSql, xWerte, command => table.Load(command.ExecuteReader()));
            // Only the first row is returned, and a query that finds no rows throws.
            return table.Rows[0];
        }

        private void Befehl(string xDatenbank, string xSql, object[] xWerte, Action<SqliteCommand> xAusfuehren)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(Ordner, xDatenbank + ".db")))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = xSql;
                    for (int i = 0; i < xWerte.Length; i++)
                        command.Parameters.Add(new SqliteParameter("@p" + i, xWerte[i]));
                    xAusfuehren(command);
                }
            }
        }

        public void Dispose()
        {
            // The server stops and the pools are cleared before the folder and its database files
            // are deleted.
            _server.Stop();
            SqlConnection.ClearAllPools();
            Directory.Delete(Ordner, true);
        }
    }
}
