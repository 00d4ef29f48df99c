// Stand-in for the Visual FoxPro OLE DB provider (VFPOLEDB) behind DbProviderFactories'
// "System.Data.OleDb" row, which cannot be had on this machine. It is not part of the service.
// A connection opens the file named by Data Source as a SQLite database (Mono.Data.Sqlite) that
// holds the VFP tables; commands pass ? parameters through and translate the VFP forms that
// MajestyMdeManagerVfp sends: STR(n,w,d), + joining strings, and ! as NOT. Register() points the
// System.Data.OleDb row at this factory; the service's own code never calls it.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Mono.Data.Sqlite;

namespace VfpOleDbStandIn
{
    public sealed class VfpOleDbFactory : DbProviderFactory
    {
        public static readonly VfpOleDbFactory Instance = new VfpOleDbFactory();

        static VfpOleDbFactory()
        {
            SqliteFunction.RegisterFunction(typeof(VfpStr));
        }

        public override DbConnection CreateConnection()
        {
            return new VfpOleDbConnection();
        }

        /// <summary>
        /// Points the System.Data.OleDb row of DbProviderFactories' provider table at this
        /// factory. Under Mono that row wins over machine.config, app.config and RegisterFactory.
        /// </summary>
        public static void Register()
        {
            var table = (DataTable)typeof(DbProviderFactories).GetMethod("GetProviderTable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            table.Columns["AssemblyQualifiedName"].ReadOnly = false;
            foreach (DataRow row in table.Rows)
            {
                if ((string)row["InvariantName"] == "System.Data.OleDb")
                    row["AssemblyQualifiedName"] = typeof(VfpOleDbFactory).AssemblyQualifiedName;
            }
        }
    }

    /// <summary>
    /// STR(n, w, d): n with d decimals, right-aligned in w characters.
    /// </summary>
    [SqliteFunction(Name = "STR", Arguments = 3, FuncType = FunctionType.Scalar)]
    public class VfpStr : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            string number = Convert.ToDouble(args[0], CultureInfo.InvariantCulture).ToString("F" + Convert.ToInt32(args[2]), CultureInfo.InvariantCulture);
            return number.PadLeft(Convert.ToInt32(args[1]));
        }
    }

    public sealed class VfpOleDbConnection : DbConnection
    {
        private string _connectionString = string.Empty;
        private SqliteConnection _sqlite;

        public override string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value ?? string.Empty; }
        }

        public override string Database { get { return string.Empty; } }

        public override string DataSource
        {
            get { return (string)new DbConnectionStringBuilder { ConnectionString = _connectionString }["Data Source"]; }
        }

        public override string ServerVersion { get { return "VfpOleDbStandIn"; } }

        public override ConnectionState State
        {
            get { return _sqlite == null ? ConnectionState.Closed : _sqlite.State; }
        }

        internal SqliteConnection Sqlite { get { return _sqlite; } }

        public override void Open()
        {
            if (!File.Exists(DataSource))
                throw new InvalidOperationException("Invalid path or file name: " + DataSource);
            _sqlite = new SqliteConnection("Data Source=" + DataSource);
            _sqlite.Open();
        }

        public override void Close()
        {
            if (_sqlite != null)
                _sqlite.Dispose();
            _sqlite = null;
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            _connectionString = string.Empty;
            base.Dispose(disposing);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new VfpOleDbCommand(this);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }
    }

    public sealed class VfpOleDbCommand : DbCommand
    {
        private readonly SqliteCommand _command = new SqliteCommand();
        private VfpOleDbConnection _connection;

        public VfpOleDbCommand(VfpOleDbConnection xConnection)
        {
            _connection = xConnection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { _connection = (VfpOleDbConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return _command.Parameters; } }

        protected override DbTransaction DbTransaction { get; set; }

        protected override DbParameter CreateDbParameter()
        {
            return new SqliteParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Prepared().ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            return Prepared().ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return Prepared().ExecuteScalar();
        }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override void Dispose(bool disposing)
        {
            _command.Dispose();
            base.Dispose(disposing);
        }

        private SqliteCommand Prepared()
        {
            _command.Connection = _connection.Sqlite;
            _command.CommandText = Translate(CommandText);
            return _command;
        }

        /// <summary>
        /// Outside string literals, + becomes || (VFP joins strings with +) and a ! that is not
        /// part of != becomes NOT.
        /// </summary>
        public static string Translate(string xVfpSql)
        {
            var sql = new StringBuilder();
            bool inString = false;
            for (int i = 0; i < xVfpSql.Length; i++)
            {
                char c = xVfpSql[i];
                if (c == '\'')
                    inString = !inString;
                if (!inString && c == '+')
                    sql.Append("||");
                else if (!inString && c == '!' && (i + 1 == xVfpSql.Length || xVfpSql[i + 1] != '='))
                    sql.Append(" NOT ");
                else
                    sql.Append(c);
            }
            return sql.ToString();
        }
    }
}
