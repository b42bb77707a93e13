// Stand-in for SQL Server and its management objects (SMO), for machines that can't run SQL Server.
// It holds only the members that src/SimpleForm/DBScripter.cs calls and answers them from a
// PostgreSQL server through Npgsql: tables, views, procedures, functions, triggers and extensions
// (as assemblies) come from that database's catalog, and each script is the server's own
// definition. Build DBtools with -p:RealSmo=true to use the real package against SQL Server.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Npgsql;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>
    /// ServerInstance is the PostgreSQL host, or its socket folder. LoginSecure logs in as the
    /// operating-system user with no password (peer login), otherwise as Login with Password.
    /// </summary>
    public class ServerConnection
    {
        public string ServerInstance { get; set; }
        public bool LoginSecure { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        private DatabaseCollection _databases;

        public Server(ServerConnection connection)
        {
            _databases = new DatabaseCollection(connection);
        }

        public DatabaseCollection Databases
        {
            get { return _databases; }
        }
    }

    /// <summary>
    /// Nothing is read when a database is looked up, so a wrong database, login or server makes
    /// the first query throw.
    /// </summary>
    public class DatabaseCollection
    {
        private ServerConnection _connection;

        internal DatabaseCollection(ServerConnection connection)
        {
            _connection = connection;
        }

        public Database this[string name]
        {
            get
            {
                NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
                builder.Host = _connection.ServerInstance;
                builder.Database = name;
                builder.Username = _connection.LoginSecure ? Environment.UserName : _connection.Login;
                if (!_connection.LoginSecure)
                    builder.Password = _connection.Password;
                return new Database(builder.ConnectionString);
            }
        }
    }

    /// <summary>
    /// Each collection is read in full when it is asked for, from every schema but the system
    /// ones.
    /// </summary>
    public class Database
    {
        private const int SQL2005 = 611;
        private const string UserSchema = " AND n.nspname NOT IN ('pg_catalog', 'information_schema', 'pg_toast') ORDER BY 2";
        private string _connectionString;

        internal Database(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Every database is presented as a SQL Server 2005 one, the version the scripter was
        /// written for.
        /// </summary>
        public int Version
        {
            get { return SQL2005; }
        }

        public List<Table> Tables
        {
            get { return Read<Table>("SELECT c.oid, c.relname FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind = 'r'" + UserSchema); }
        }

        public List<View> Views
        {
            get { return Read<View>("SELECT c.oid, c.relname FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind = 'v'" + UserSchema); }
        }

        public List<StoredProcedure> StoredProcedures
        {
            get { return Read<StoredProcedure>("SELECT p.oid, p.proname FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE p.prokind = 'p'" + UserSchema); }
        }

        /// <summary>
        /// Functions that an extension owns belong to that extension, not to the database.
        /// </summary>
        public List<UserDefinedFunction> UserDefinedFunctions
        {
            get { return Read<UserDefinedFunction>("SELECT p.oid, p.proname FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE p.prokind = 'f'"
                + " AND NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.classid = 'pg_proc'::regclass AND d.objid = p.oid AND d.deptype = 'e')" + UserSchema); }
        }

        /// <summary>
        /// Extensions are the nearest thing PostgreSQL has to code loaded into one database.
        /// </summary>
        public List<SqlAssembly> Assemblies
        {
            get { return Read<SqlAssembly>("SELECT oid, extname FROM pg_extension ORDER BY 2"); }
        }

        /// <summary>
        /// Each row of the query is an object's oid and name.
        /// </summary>
        internal List<T> Read<T>(string sql, params object[] values) where T : ScriptObject, new()
        {
            List<T> objects = new List<T>();
            foreach (object[] row in Query(sql, values))
            {
                T item = new T();
                item._database = this;
                item._oid = (uint)row[0];
                item.Name = (string)row[1];
                objects.Add(item);
            }
            return objects;
        }

        internal List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (NpgsqlConnection conn = new NpgsqlConnection(_connectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                {
                    foreach (object value in values)
                        cmd.Parameters.Add(new NpgsqlParameter { Value = value });
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }
    }

    /// <summary>
    /// The flags are plain properties. The table script follows DriDefaults, DriAllConstraints
    /// and Indexes; the server's own definitions carry no collation, file group or padding.
    /// </summary>
    public class ScriptingOptions
    {
        public bool Default { get; set; }
        public bool NoCollation { get; set; }
        public bool Indexes { get; set; }
        public bool NoFileGroup { get; set; }
        public bool EnforceScriptingOptions { get; set; }
        public bool Statistics { get; set; }
        public bool DriAllConstraints { get; set; }
        public bool SchemaQualify { get; set; }
        public bool AnsiPadding { get; set; }
        public bool DriDefaults { get; set; }
    }

    /// <summary>
    /// A catalog object. Script runs ScriptSql with the object's oid as $1 and the DriDefaults,
    /// DriAllConstraints and Indexes flags as $2 to $4, and returns one batch a row.
    /// </summary>
    public abstract class ScriptObject
    {
        internal Database _database;
        internal long _oid;

        public string Name { get; internal set; }

        internal abstract string ScriptSql { get; }

        public StringCollection Script(ScriptingOptions options)
        {
            StringCollection script = new StringCollection();
            foreach (object[] row in _database.Query(ScriptSql, _oid, options.DriDefaults, options.DriAllConstraints, options.Indexes))
                script.Add((string)row[0]);
            return script;
        }
    }

    /// <summary>
    /// CREATE TABLE with a line a column, then a batch for each constraint and for each index that
    /// backs no constraint.
    /// </summary>
    public class Table : ScriptObject
    {
        public List<Trigger> Triggers
        {
            get { return _database.Read<Trigger>("SELECT oid, tgname FROM pg_trigger WHERE tgrelid = $1 AND NOT tgisinternal ORDER BY 2", _oid); }
        }

        internal override string ScriptSql
        {
            get
            {
                return "SELECT 'CREATE TABLE ' || n.nspname || '.' || c.relname || E' (\\n' || coalesce(string_agg(E'\\t' || a.attname || ' ' || format_type(a.atttypid, a.atttypmod)"
                    + " || CASE WHEN $2 AND d.adbin IS NOT NULL THEN ' DEFAULT ' || pg_get_expr(d.adbin, d.adrelid) ELSE '' END"
                    + " || CASE WHEN a.attnotnull THEN ' NOT NULL' ELSE ' NULL' END, E',\\n' ORDER BY a.attnum), '') || E'\\n)', 0"
                    + " FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace"
                    + " LEFT JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped"
                    + " LEFT JOIN pg_attrdef d ON d.adrelid = c.oid AND d.adnum = a.attnum"
                    + " WHERE c.oid = $1 GROUP BY n.nspname, c.relname"
                    + " UNION ALL SELECT 'ALTER TABLE ' || n.nspname || '.' || c.relname || ' ADD CONSTRAINT ' || k.conname || ' ' || pg_get_constraintdef(k.oid), 1"
                    + " FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace WHERE k.conrelid = $1 AND $3"
                    + " UNION ALL SELECT pg_get_indexdef(i.indexrelid), 2 FROM pg_index i WHERE i.indrelid = $1 AND $4"
                    + " AND NOT EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = i.indexrelid)"
                    + " ORDER BY 2, 1";
            }
        }
    }

    public class Trigger : ScriptObject
    {
        internal override string ScriptSql
        {
            get { return "SELECT pg_get_triggerdef($1)"; }
        }
    }

    public class View : ScriptObject
    {
        internal override string ScriptSql
        {
            get { return "SELECT 'CREATE VIEW ' || n.nspname || '.' || c.relname || E' AS\\n' || pg_get_viewdef(c.oid) FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.oid = $1"; }
        }
    }

    public class StoredProcedure : ScriptObject
    {
        internal override string ScriptSql
        {
            get { return "SELECT pg_get_functiondef($1)"; }
        }
    }

    public class UserDefinedFunction : ScriptObject
    {
        internal override string ScriptSql
        {
            get { return "SELECT pg_get_functiondef($1)"; }
        }
    }

    public class SqlAssembly : ScriptObject
    {
        internal override string ScriptSql
        {
            get { return "SELECT 'CREATE EXTENSION ' || extname || ' VERSION ''' || extversion || '''' FROM pg_extension WHERE oid = $1"; }
        }
    }
}
