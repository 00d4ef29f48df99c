/*
 * Runs read queries against the machine data database and returns the rows as a DataTable. Setting
 * ConnectionString also updates the static string that MDEDatabaseManager uses to build its shared
 * connection. Each query borrows that shared connection, opens it if needed, loads every row, then
 * closes and disposes it.
 */
using System;
using System.Data;
using System.Data.Common;

namespace MajestyMDE.Connection.Mde
{
	public class MdeDataManager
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
				MDEDatabaseManager.MDEConnectionString = _connectionString;
			}
		}

		public DataTable GetMdeDatatableByQuery(string xCommandText)
		{
			var results = new DataTable();
			using (var dbConn = MDEDatabaseManager.MDEDBConnection)
			{
				using (var dbCmd = dbConn.CreateCommand())
				{
					if (dbCmd.Connection.State != ConnectionState.Open)
					{
						dbCmd.Connection.Open();
					}
					dbCmd.CommandText = xCommandText;
					results.Load(dbCmd.ExecuteReader());
					dbConn.Close();
				}
			}
			return results;
		}

		public DataTable GetMdeDatatableByQuery(string xCommandText, params object[] xParameters)
		{
			var results = new DataTable();
			using (var dbConn = MDEDatabaseManager.MDEDBConnection)
			{
				using (var dbCmd = dbConn.CreateCommand())
				{
					if (dbCmd.Connection.State != ConnectionState.Open)
					{
						dbCmd.Connection.Open();
					}
					dbCmd.CommandText = xCommandText;
					if (xParameters != null)
					{
						for (int i = 0; i < xParameters.Length; i++)
						{
							DbParameter parameter = dbCmd.CreateParameter();
							parameter.ParameterName = "@p" + i;
							parameter.Value = xParameters[i] ?? DBNull.Value;
							dbCmd.Parameters.Add(parameter);
						}
					}
					results.Load(dbCmd.ExecuteReader());
					dbConn.Close();
				}
			}
			return results;
		}
	}
}
