/*
 * Builds SQL Server connections from MajestyDotNetConnectionSettings and caches one instance for
 * the main database and one for the tenant database. The cached properties create their connection
 * lazily on first read, and again whenever the held instance reports an empty connection string.
 * The factory methods always return a new, unopened SqlConnection. The check method tests such a
 * fresh one rather than the cached instance.
 */
using System.Data.Common;
using System.Data.SqlClient;

namespace MajestyMDE.Connection.DotNet
{
    public static class MajestyDotNetDatabaseManager
    {
        private static DbConnection _majestyDotNetDbConnection;
        private static DbConnection _majestyDotNetDbConnectionLeitstandMandant;

        public static DbConnection MajestyDotNetDbConnection
        {
            get
            {
                // A cached connection is kept even if the settings change later; only null or an
                // empty connection string causes a rebuild from the current settings.
                if (_majestyDotNetDbConnection == null || _majestyDotNetDbConnection.ConnectionString == string.Empty)
                {
                    _majestyDotNetDbConnection = GetMajestyDotNetConnection();
                }

                return _majestyDotNetDbConnection;
            }
            set { _majestyDotNetDbConnection = value; }
        }

        public static DbConnection MajestyDotNetDbConnectionMandant
        {
            get
            {
                if (_majestyDotNetDbConnectionLeitstandMandant == null ||
                    _majestyDotNetDbConnectionLeitstandMandant.ConnectionString == string.Empty)
                {
                    _majestyDotNetDbConnectionLeitstandMandant = GetMajestyDotNetConnectionMandant();
                }

                return _majestyDotNetDbConnectionLeitstandMandant;
            }
            set { _majestyDotNetDbConnectionLeitstandMandant = value; }
        }

        /// <summary>
        /// Tries to open a throwaway connection and reports whether that worked. Any exception,
        /// whether from building or opening, yields false, and the connection is closed whenever it
        /// was created.
        /// </summary>
        public static bool CheckMajestyDotNetDbConnection()
        {
            bool bRetVal = true;
            SqlConnection tmpDbconn = null;
            try
            {
                tmpDbconn = GetMajestyDotNetConnection();
                tmpDbconn.Open();
            }
            catch (System.Exception)
            {
                bRetVal = false;
            }
            finally
            {
                if (tmpDbconn != null)
                {
                    tmpDbconn.Close();
                }
            }
            return bRetVal;
        }

        public static SqlConnection GetMajestyDotNetConnection()
        {
            // Uses SQL Server authentication with explicit user and password, integrated security
            // off and a 30-second connect timeout. Settings are concatenated as they are, so a
            // null setting becomes an empty value.
            return
                new SqlConnection("user id=" + MajestyDotNetConnectionSettings.DbBenutzer + ";" +
                                  "password="
                                  + MajestyDotNetConnectionSettings.DBPasswort + ";" + "server=" +
                                  MajestyDotNetConnectionSettings.Server + ";Trusted_Connection=no;" + "database=" +
                                  MajestyDotNetConnectionSettings.Datenbank + "; " +
                                  "connection timeout=30");
        }

        public static SqlConnection GetMajestyDotNetConnectionMandant()
        {
            return
                new SqlConnection("user id=" + MajestyDotNetConnectionSettings.MajestyDotNetMandantenBenutzer + ";" +
                                  "password="
                                  + MajestyDotNetConnectionSettings.MajestyDotNetMandantenPasswort + ";" + "server=" +
                                  MajestyDotNetConnectionSettings.MajestyDotNetMandantenServer +
                                  ";Trusted_Connection=no;" + "database=Mandanten; " + "connection timeout=30");
        }
    }
}
