/*
 * Collects the server, database, output folder and name mask, each from its positional argument
 * or, when that argument is missing, from a console prompt where an empty answer takes the
 * bracketed default. It then hands them to DBScripter and starts the run.
 */
using System;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using TextUtils;

namespace DBtools
{
    class Scripter
    {
        static void Main(string[] args)
        {
            string server, db, filepath, mask;

            if (args.Length < 1)
            {
                Console.Write("Server [devserver1.example]:");
                server = Console.ReadLine();
                if (String.IsNullOrEmpty(server))
                    server = "devserver1.example";
            }
            else
                server = args[0];

            if (args.Length < 2)
            {
                Console.Write("Database [DEV]:");
                db = Console.ReadLine();
                if (String.IsNullOrEmpty(db))
                    db = "DEV";
            }
            else
                db = args[1];

            if (args.Length < 3)
            {
                Console.Write("Filepath [context]:");
                filepath = Console.ReadLine();
                if (String.IsNullOrEmpty(filepath))
                    filepath = ".";
            }
            else
                filepath = args[2];

            if (args.Length < 4)
            {
                Console.Write("mask [*]:");
                mask = Console.ReadLine();
                if (String.IsNullOrEmpty(mask))
                    mask = "*";
            }
            else
                mask = args[3];

            // The fourth value, true, asks for one file per object. A server given as
            // user:password@server makes DBScripter use that SQL login instead of Windows
            // authentication.
            SimpleForm.DBScripter scripter = new SimpleForm.DBScripter(server, db, filepath, true, mask);
            scripter.RunScriptProcess();
        }
    }
}
