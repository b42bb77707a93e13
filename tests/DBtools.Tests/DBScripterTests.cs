/*
 * Runs the scripter end to end against throwaway PostgreSQL databases that TestDatabase builds and
 * drops. The runs go through either the program's entry point with console input or
 * TestDatabase.Script. Each test checks the console output, the per-type folders and the error
 * log. Tests share the console and the scripter's static mask, so they must run one at a time.
 */
using System;
using System.IO;
using Xunit;

namespace DBtools.Tests
{
    /// <summary>
    /// The scripter's jobs, each on a database of its own on the stand-in server.
    /// </summary>
    public class DBScripterTests
    {
        /// <summary>
        /// Every batch in an output file ends with this separator. It ends in Environment.NewLine
        /// so the expected text follows the platform; on Linux the last break is a bare line feed.
        /// </summary>
        private static readonly string Go = "\r\nGO\r\n" + Environment.NewLine;

        [Fact]
        public void StartAsksForWhatIsNotGivenAndAnEmptyMaskTakesAll()
        {
            using (TestDatabase db = new TestDatabase("CREATE TABLE orders (id int)"))
            {
                string output = TestDatabase.Capture(delegate
                {
                    // These are answers to the three prompts. The empty third line takes the
                    // bracketed default mask, so every table, here orders, is scripted.
                    Console.SetIn(new StringReader(db.Name + "\n" + db.Folder + "\n\n"));
                    // The only argument is the server, the socket folder, so the database and the
                    // folder must come from the prompts.
                    typeof(SimpleForm.DBScripter).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { TestDatabase.Socket } });
                });

                Assert.StartsWith("Database [DEV]:Filepath [context]:mask [*]:", output);
                Assert.Contains("orders", output);
                Assert.Equal(new string[] { "orders.sql" }, db.Files("tables"));
            }
        }

        [Fact]
        public void LogsInWithUserAndPasswordAndAWrongOneEndsTheRun()
        {
            using (TestDatabase db = new TestDatabase("CREATE TABLE orders (id int)"))
            {
                // Roles belong to the whole server, so the role is made through the postgres
                // database. Dropping a leftover first makes the CREATE succeed.
                TestDatabase.Execute("postgres", "DROP ROLE IF EXISTS dbtools_login; CREATE ROLE dbtools_login LOGIN PASSWORD 'secret'");
                try
                {
                    string output = db.Script("dbtools_login:wrong@localhost", "*");
                    Assert.Contains("password authentication failed for user \"dbtools_login\"", output);
                    Assert.DoesNotContain("Complete", output);
                    // Files throws if the tables folder is missing, so this also shows the folder
                    // exists but is empty.
                    Assert.Empty(db.Files("tables"));

                    db.Script("dbtools_login:secret@localhost", "*");
                    Assert.Equal(new string[] { "orders.sql" }, db.Files("tables"));
                }
                finally
                {
                    // This is in finally so that a failed assertion still removes the role, which
                    // outlives the dropped database.
                    TestDatabase.Execute("postgres", "DROP ROLE dbtools_login");
                }
            }
        }

        [Fact]
        public void TablesAndTriggersAreScriptedOnceWithGoAndNoBracketsOrTabs()
        {
            using (TestDatabase db = new TestDatabase("CREATE TABLE orders (id int PRIMARY KEY, code text DEFAULT 'a[1]');"
                + "CREATE FUNCTION order_touch() RETURNS trigger LANGUAGE plpgsql AS 'BEGIN RETURN NEW; END';"
                + "CREATE TRIGGER orders_touch BEFORE INSERT ON orders FOR EACH ROW EXECUTE FUNCTION order_touch()"))
            {
                // Two single-file runs are followed by two per-object runs. A repeat run must
                // leave one copy of each text in a file, not two.
                db.Script(TestDatabase.Socket, "*", false);
                db.Script(TestDatabase.Socket, "*", false);
                db.Script(TestDatabase.Socket, "*");
                db.Script(TestDatabase.Socket, "*");

                // The tabs in the column list come out as two spaces, and the brackets inside the
                // quoted default survive. The index orders_pkey backs the primary key, so it gets
                // no CREATE INDEX batch.
                Assert.Equal("CREATE TABLE public.orders (\n  id integer NOT NULL,\n  code text DEFAULT 'a[1]'::text NULL\n)" + Go
                    + "ALTER TABLE public.orders ADD CONSTRAINT orders_pkey PRIMARY KEY (id)" + Go, db.Read("tables", "orders"));
                Assert.Equal("CREATE TRIGGER orders_touch BEFORE INSERT ON public.orders FOR EACH ROW EXECUTE FUNCTION order_touch()" + Go,
                    db.Read("triggers", "orders_touch"));
                // With one table and one trigger, the single-file tables.sql and triggers.sql must
                // equal the per-object files.
                Assert.Equal(db.Read("tables", "orders"), db.Read("tables", "tables"));
                Assert.Equal(db.Read("triggers", "orders_touch"), db.Read("triggers", "triggers"));
            }
        }

        [Fact]
        public void ViewsProceduresFunctionsAndAssembliesGoToTheirOwnFolders()
        {
            using (TestDatabase db = new TestDatabase("CREATE EXTENSION pgcrypto; CREATE TABLE orders (id int);"
                + "CREATE VIEW order_ids AS SELECT id FROM orders;"
                + "CREATE PROCEDURE order_clear() LANGUAGE sql AS 'DELETE FROM orders WHERE id::text LIKE ''[1-3]%'' -- [orders], not [order] or [old orders]';"
                + "CREATE FUNCTION order_count() RETURNS bigint LANGUAGE sql AS 'SELECT count(*) FROM orders'"))
            {
                db.Script(TestDatabase.Socket, "*");

                Assert.StartsWith("CREATE VIEW public.order_ids AS\n SELECT", db.Read("views", "order_ids"));
                Assert.EndsWith("FROM orders;" + Go, db.Read("views", "order_ids"));
                Assert.StartsWith("CREATE OR REPLACE PROCEDURE public.order_clear()", db.Read("procedures", "order_clear"));
                // Only [orders] loses its brackets here; [order], [old orders] and the LIKE
                // pattern '[1-3]%' keep theirs.
                Assert.Contains("DELETE FROM orders WHERE id::text LIKE '[1-3]%' -- orders, not [order] or [old orders]", db.Read("procedures", "order_clear"));
                Assert.StartsWith("CREATE OR REPLACE FUNCTION public.order_count()", db.Read("functions", "order_count"));
                // The extension's version depends on the server, so only the text up to its
                // opening quote is checked.
                Assert.StartsWith("CREATE EXTENSION pgcrypto VERSION '", db.Read("assemblies", "pgcrypto"));
            }
        }

        [Fact]
        public void OnlyNamesThatFitTheMaskAndAreNotTemporaryOrSystemAreScripted()
        {
            using (TestDatabase db = new TestDatabase("CREATE TABLE orders (id int); CREATE TABLE customers (id int);"
                + "CREATE VIEW order_ids AS SELECT id FROM orders; CREATE VIEW customer_ids AS SELECT id FROM customers;"
                + "CREATE TABLE _orders (id int); CREATE TABLE z_orders (id int); CREATE TABLE \"Z_orders\" (id int);"
                + "CREATE TABLE pcm_orders (id int); CREATE TABLE tmp_orders (id int); CREATE TABLE \"TEMPorders\" (id int);"
                + "CREATE TABLE dt_orders (id int); CREATE TABLE \"12345678\" (id int); CREATE TABLE sysorders (id int);"
                + "CREATE TABLE system_log (id int)"))
            {
                // The mask ignores case, so ORD* takes orders and order_ids but not customers or
                // customer_ids.
                db.Script(TestDatabase.Socket, "ORD*");
                Assert.Equal(new string[] { "orders.sql" }, db.Files("tables"));
                Assert.Equal(new string[] { "order_ids.sql" }, db.Files("views"));

                db.Script(TestDatabase.Socket, "*");
                // Of the twelve tables, only these three are written. System_log is kept while
                // sysorders, _orders, z_orders, tmp_orders, TEMPorders, dt_orders and 12345678 are
                // skipped.
                Assert.Equal(new string[] { "customers.sql", "orders.sql", "system_log.sql" }, db.Files("tables"));
            }
        }

        [Fact]
        public void EachRunEmptiesTheErrorLogAndGoesOnPastAFolderThatCantBeMade()
        {
            using (TestDatabase db = new TestDatabase("CREATE TABLE orders (id int); CREATE VIEW order_ids AS SELECT id FROM orders"))
            {
                string views = Path.Combine(db.Folder, "views");
                // A plain file holds the views folder's path, so that folder can't be made.
                File.WriteAllText(views, "");

                db.Script(TestDatabase.Socket, "*");
                db.Script(TestDatabase.Socket, "*");

                string[] log = File.ReadAllLines(Path.Combine(db.Folder, "scriptLog.txt"));
                // Two failing runs leave one line, so each run starts the log afresh. That line
                // names the path and a time, and tables are still written.
                Assert.Single(log);
                Assert.Contains(": " + views + " ", log[0]);
                Assert.Matches(@"\d:\d\d:\d\d", log[0]);
                Assert.Equal(new string[] { "orders.sql" }, db.Files("tables"));
            }
        }
    }
}
