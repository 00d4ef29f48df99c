/*
 * Holds the connection string for the machine data database and a lazily created SqlConnection
 * built from it. That connection is rebuilt only when the cached instance is null or reports an
 * empty connection string.
 */
using System.Data.Common;
using System.Data.SqlClient;

namespace MajestyMDE.Connection.Mde
{
    static class MDEDatabaseManager
    {
        /// <summary>
        /// Set through MdeDataManager.ConnectionString.
        /// </summary>
        public static string MDEConnectionString;
        private static DbConnection _MDEDBConnection;
        private static DbCommand _MDEDBCommand;

        public static DbConnection MDEDBConnection
        {
            get
            {
                if (_MDEDBConnection == null || _MDEDBConnection.ConnectionString == string.Empty)
                {
                    _MDEDBConnection = GetMDEDBConnection();
                }

                return _MDEDBConnection;
            }
            set { _MDEDBConnection = value; }
        }


        public static SqlConnection GetMDEDBConnection()
        {
            return new SqlConnection(MDEConnectionString);
        }
    }
}
