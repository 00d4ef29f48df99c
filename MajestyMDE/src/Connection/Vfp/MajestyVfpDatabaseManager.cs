/*
 * Creates OLE DB connections through the provider factory, using a static connection string that
 * MajestyVfpDataManager sets. One connection and one command are cached. The connection getter
 * rebuilds when the instance is null or its connection string is empty, while the check method
 * tests a separate, fresh connection.
 */
using System;
using System.Data.Common;

namespace MajestyMDE.Connection.Vfp
{
    public static class MajestyVfpDatabaseManager
    {
        public static String MajestyVfpdbConnectionString;
        private static DbConnection _majestyVfpdbConnection;
        private static DbCommand _majestyVfpdbCommand;

        public static DbConnection MajestyVfpdbConnection
        {
            get
            {
                if (_majestyVfpdbConnection == null || _majestyVfpdbConnection.ConnectionString == string.Empty)
                {
                    _majestyVfpdbConnection = GetMajestyVfpdbConnection();
                }

                return _majestyVfpdbConnection;
            }
            set { _majestyVfpdbConnection = value; }
        }

        public static DbCommand MajestyVfpdbCommand
        {
            // The command is created once from whichever connection is cached at that moment, and
            // it is kept even if the connection property later returns a new instance.
            get { return _majestyVfpdbCommand ?? (_majestyVfpdbCommand = MajestyVfpdbConnection.CreateCommand()); }
            set { _majestyVfpdbCommand = value; }
        }

        public static DbConnection GetMajestyVfpdbConnection()
        {
            DbProviderFactory dbfactory = DbProviderFactories.GetFactory("System.Data.OleDb");
            var connection = dbfactory.CreateConnection();
            connection.ConnectionString = MajestyVfpdbConnectionString;
            return connection;
        }

        /// <summary>
        /// Any exception, including an unregistered OLE DB provider or a bad connection string,
        /// turns into false.
        /// </summary>
        public static bool CheckMajestyVfpdbConnection()
        {
            try
            {

                using (var connection = GetMajestyVfpdbConnection())
                {
                    connection.Open();
                }

            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
