/*
 * Process-wide static connection settings for two SQL Server targets, a main database and a tenant
 * server. MajestyDotNetDatabaseManager reads them whenever it builds a connection string, so they
 * must be set before the first connection is requested.
 */
using System;

namespace MajestyMDE.Connection.DotNet
{
    public static class MajestyDotNetConnectionSettings
    {
        public static string Datenbank
        {
            get; set;
        }
        public static string DatenbankNummer
        {
            get; set;
        }
        public static string DbBenutzer
        {
            get; set;
        }

        public static Guid MajestyUserID
        {
            get; set;
        }
        public static string MajestyUsername
        {
            get; set;
        }
        public static string DBPasswort
        {
            get; set;
        }
        public static string Server
        {
            get; set;
        }

        /// <summary>
        /// These three values feed only the tenant connection, whose database name is fixed.
        /// </summary>
        public static string MajestyDotNetMandantenServer
        {
            get; set;
        }

        public static string MajestyDotNetMandantenBenutzer
        {
            get; set;
        }

        public static string MajestyDotNetMandantenPasswort
        {
            get; set;
        }
    }
}
