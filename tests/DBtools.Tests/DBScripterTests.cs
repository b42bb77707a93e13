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
        [Fact]
        public void StartAsksForWhatIsNotGivenAndAnEmptyMaskTakesAll()
        {
            using (TestDatabase db = new TestDatabase("CREATE TABLE orders (id int)"))
            {
                string output = TestDatabase.Capture(delegate
                {
                    Console.SetIn(new StringReader(db.Name + "\n" + db.Folder + "\n\n"));
                    typeof(SimpleForm.DBScripter).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { TestDatabase.Socket } });
                });

                Assert.StartsWith("Database [DEV]:Filepath [context]:mask [*]:", output);
                Assert.Contains("orders", output);
                Assert.Equal(new string[] { "orders.sql" }, db.Files("tables"));
            }
        }
    }
}
