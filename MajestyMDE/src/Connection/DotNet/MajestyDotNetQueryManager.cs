/*
 * Runs SQL against the databases reached through MajestyDotNetDatabaseManager. One method executes
 * a non-query command inside a transaction scope, and three load a query's whole result into a
 * DataTable. Each method takes a connection from a manager property inside a using block, opens it
 * if needed, runs the command and closes it, so each returned table is already filled. A DbCommand
 * passed in has its Connection replaced with that manager connection, which is disposed before the
 * method returns.
 */
using System.Data;
using System.Data.Common;
using System.Transactions;

namespace MajestyMDE.Connection.DotNet
{
    public class MajestyDotNetQueryManager
    {
        #region Methods (5) 

        // Public Methods (5) 

        public int ExecuteCommand(DbCommand xDbCommand)
        {
            int result;
            using (DbConnection connection = MajestyDotNetDatabaseManager.MajestyDotNetDbConnection)
            {
                // The scope from TransactionManager.GetDefault() is marked complete only after
                // ExecuteNonQuery returns; if the command throws, Complete is skipped and
                // disposing the scope does not commit.
                using (TransactionScope scope = TransactionManager.GetDefault())
                {
                    xDbCommand.Connection = connection;

                    // The connection is opened inside the scope so that a provider supporting
                    // enlistment can join the ambient transaction.
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    result = xDbCommand.ExecuteNonQuery();
                    connection.Close();
                    scope.Complete();
                }
            }
            return result;
        }

        public void CloseConnection()
        {
            // Closes and disposes whatever connection the MajestyDotNetDbConnection property
            // returns at the time of the call.
            using (var connection = MajestyDotNetDatabaseManager.MajestyDotNetDbConnection)
            {
                connection.Close();
            }
        }

        public DataTable GetDatatableByQueryMandant(string xCommandText)
        {
            DataTable returnTable = new DataTable();

            // Works the same as GetDatatableByQuery, except that the connection comes from the
            // manager's Mandant property.
            using (var connection = MajestyDotNetDatabaseManager.MajestyDotNetDbConnectionMandant)
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    if (command.Connection.State != ConnectionState.Open)
                    {
                        command.Connection.Open();
                    }
                    command.CommandText = xCommandText;
                    // Load reads every row before the next line closes the connection, so the
                    // table stays usable afterwards.
                    returnTable.Load(command.ExecuteReader());
                    connection.Close();
                }
            }
            return returnTable;
        }

        public DataTable GetDatatableByDbCommand(DbCommand xDbCommand)
        {
            DataTable returnTable = new DataTable();

            using (var connection = MajestyDotNetDatabaseManager.MajestyDotNetDbConnection)
            {
                xDbCommand.Connection = connection;
                // Forcing CommandType to Text overrides whatever the caller set, so the command
                // text is always run as a SQL statement.
                xDbCommand.CommandType = CommandType.Text;
                if (xDbCommand.Connection.State != ConnectionState.Open)
                {
                    xDbCommand.Connection.Open();
                }
                returnTable.Load(xDbCommand.ExecuteReader());
                connection.Close();
            }
            return returnTable;
        }

        /// <summary>
        /// Annahme es wird ein auswählendes statement mitgegeben es wird ein DataTable Objekt zurückgegeben
        ///     bitte in ein using packen also in einen using Block fügen
        /// </summary>
        /// <param name="xCommandText"></param>
        /// <returns></returns>
        public DataTable GetDatatableByQuery(string xCommandText)
        {
            DataTable returnTable = new DataTable();

            using (var connection = MajestyDotNetDatabaseManager.MajestyDotNetDbConnection)
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    if (command.Connection.State != ConnectionState.Open)
                    {
                        command.Connection.Open();
                    }
                    command.CommandText = xCommandText;
                    returnTable.Load(command.ExecuteReader());
                    connection.Close();
                }
            }
            return returnTable;
        }

        #endregion Methods 
    }
}
