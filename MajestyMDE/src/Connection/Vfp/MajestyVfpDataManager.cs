/*
 * Executes queries and updates against the VFP data through the shared OLE DB connection from
 * MajestyVfpDatabaseManager. Setting ConnectionString forwards the value to that static holder.
 * Each call opens the connection if needed, runs one command, then closes and disposes it, so no
 * connection stays open between calls.
 */
using System.Data;
using System.Data.Common;
using MajestyMDE.Helper;

namespace MajestyMDE.Connection.Vfp
{
    public class MajestyVfpDataManager
    {
        private string _connectionString;
        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
            set
            {
                _connectionString = value;
                MajestyVfpDatabaseManager.MajestyVfpdbConnectionString = _connectionString;
            }
        }

        public DataTable GetMajestyVfpDatatableByQuery(string xcCommandText)
        {
            var results = new DataTable();
            using (var dbConn = MajestyVfpDatabaseManager.MajestyVfpdbConnection)
            {
                using (var dbCmd = dbConn.CreateCommand())
                {
                    if (dbCmd.Connection.State != ConnectionState.Open)
                    {
                        dbCmd.Connection.Open();
                    }
                    dbCmd.CommandText = xcCommandText;
                    // Load pulls every row into the table before the connection is closed on the
                    // next line.
                    results.Load(dbCmd.ExecuteReader());
                    dbConn.Close();
                }
            }
            return results;
        }

        /// <summary>
        /// Logs the full command text before running it and returns the affected row count reported
        /// by the provider, which the callers write to their logs.
        /// </summary>
        public int ExecuteNonQueryMajestyVfp(string xcCommandText)
        {
            Logmanager.LogAccess("ExecuteNonQuery VFP: " + xcCommandText);
            int retValue;
            using (var dbConn = MajestyVfpDatabaseManager.MajestyVfpdbConnection)
            {
                using (var dbCmd = dbConn.CreateCommand())
                {
                    if (dbCmd.Connection.State != ConnectionState.Open)
                    {
                        dbCmd.Connection.Open();
                    }
                    dbCmd.CommandText = xcCommandText;
                    retValue = dbCmd.ExecuteNonQuery();
                    dbConn.Close();
                }
            }
            return retValue;
        }
    }
}
