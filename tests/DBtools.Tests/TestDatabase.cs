using System;
using System.IO;
using Npgsql;
using Xunit;

// DBScripter's mask is static and the tests swap the console, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DBtools.Tests
{
    /// <summary>
    /// A database of its own on the local PostgreSQL server behind the SQL Server stand-in, made
    /// from the given SQL, with an output folder of its own. Both are dropped on Dispose.
    /// </summary>
    internal sealed class TestDatabase : IDisposable
    {
        public const string Socket = "/var/run/postgresql";
        public readonly string Name = "dbtools_test_" + Guid.NewGuid().ToString("N");
        public readonly string Folder = Directory.CreateTempSubdirectory("dbtools").FullName;

        public TestDatabase(string setupSql)
        {
            Execute("postgres", "CREATE DATABASE " + Name);
            Execute(Name, setupSql);
        }

        /// <summary>
        /// Runs SQL as the operating-system user, over the socket.
        /// </summary>
        public static void Execute(string database, string sql)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection("Host=" + Socket + ";Database=" + database + ";Username=" + Environment.UserName))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs the scripter as Scripter.Main sets it going (one file per object unless told), and
        /// returns what it wrote on the console.
        /// </summary>
        public string Script(string server, string mask, bool multipleFiles = true)
        {
            return Capture(delegate { new SimpleForm.DBScripter(server, Name, Folder, multipleFiles, mask).RunScriptProcess(); });
        }

        public static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public string Read(string folder, string name)
        {
            return File.ReadAllText(Path.Combine(Folder, folder, name + ".sql"));
        }

        public string[] Files(string folder)
        {
            string[] files = Directory.GetFiles(Path.Combine(Folder, folder));
            for (int i = 0; i < files.Length; i++)
                files[i] = Path.GetFileName(files[i]);
            Array.Sort(files);
            return files;
        }

        public void Dispose()
        {
            Execute("postgres", "DROP DATABASE " + Name + " WITH (FORCE)");
            Directory.Delete(Folder, true);
        }
    }
}
