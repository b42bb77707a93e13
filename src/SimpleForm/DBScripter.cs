/*
 * Scripts a SQL Server database through SMO into .sql files, with one folder for each type: tables
 * with their triggers, views, stored procedures, user-defined functions and, for one database
 * version, assemblies. The constructor fixes the settings and starts a fresh log. RunScriptProcess
 * then parses any login out of the server string, connects, and walks each object collection in
 * turn. Each object that passes IsValidObject and the wildcard mask has its script batches
 * appended with GO lines by AppendText, and the file is then rewritten by StripFile. Failures go
 * to scriptLog.txt only while _logging is on.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using TextUtils;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace SimpleForm
{
    class DBScripter
    {
        /// <summary>
        /// Assemblies are scripted only when the database's Version equals this value.
        /// </summary>
        private const int SQL2005 = 611; 
        private const int SQL2000 = 539;
        /// <summary>
        /// Holds the string as given until ParseServer cuts any user:password@ prefix from it.
        /// </summary>
        private string _serverName;
        private string _databaseName;
        private string _filepath;
        /// <summary>
        /// The log sits directly in _filepath, not in a type subfolder.
        /// </summary>
        private string _logFilepath;
        /// <summary>
        /// Set by ParseServer and sent by DBConnect only when _isTrusted is false.
        /// </summary>
        private string _username;
        private string _password;
        /// <summary>
        /// Reassigned by ScriptDatabase to each type's subfolder in turn, so it holds only the
        /// current section's folder.
        /// </summary>
        private string _scriptFilepath;
        private string _triggerScriptFilepath;
        /// <summary>
        /// True writes one file per object, named after the object; false collects a whole type
        /// into one combined file.
        /// </summary>
        private bool _multipleFiles;
        /// <summary>
        /// Static, so constructing another DBScripter overwrites the mask and case setting for
        /// every instance.
        /// </summary>
        private static string _mask;
        private static bool _case_sensitivity;
        /// <summary>
        /// Set once by InitialiseLog; while it is false, every LogError call is skipped.
        /// </summary>
        private bool _logging;
        /// <summary>
        /// Set by ParseServer: true means Windows authentication, false means the parsed login.
        /// </summary>
        private bool _isTrusted;
        // Text whose square brackets StripFile keeps: quoted text, such as a LIKE pattern, and
        // names that need their brackets, being no plain name or a reserved word.
        private const string KeptBrackets = @"'[^']*'|""[^""]*""|\[(?![A-Za-z_][\w@#$]*\](?!\]))(?:[^\]]|\]\])*\]|"
            + @"\[(?:ADD|ALL|ALTER|AND|ANY|AS|ASC|AUTHORIZATION|BACKUP|BEGIN|BETWEEN|BREAK|BROWSE|BULK|BY|"
            + "CASCADE|CASE|CHECK|CHECKPOINT|CLOSE|CLUSTERED|COALESCE|COLLATE|COLUMN|COMMIT|COMPUTE|"
            + "CONSTRAINT|CONTAINS|CONTAINSTABLE|CONTINUE|CONVERT|CREATE|CROSS|CURRENT|CURRENT_DATE|"
            + "CURRENT_TIME|CURRENT_TIMESTAMP|CURRENT_USER|CURSOR|DATABASE|DBCC|DEALLOCATE|DECLARE|DEFAULT|"
            + "DELETE|DENY|DESC|DISK|DISTINCT|DISTRIBUTED|DOUBLE|DROP|DUMP|ELSE|END|ERRLVL|ESCAPE|EXCEPT|"
            + "EXEC|EXECUTE|EXISTS|EXIT|EXTERNAL|FETCH|FILE|FILLFACTOR|FOR|FOREIGN|FREETEXT|FREETEXTTABLE|"
            + "FROM|FULL|FUNCTION|GOTO|GRANT|GROUP|HAVING|HOLDLOCK|IDENTITY|IDENTITY_INSERT|IDENTITYCOL|IF|"
            + "IN|INDEX|INNER|INSERT|INTERSECT|INTO|IS|JOIN|KEY|KILL|LEFT|LIKE|LINENO|LOAD|MERGE|NATIONAL|"
            + "NOCHECK|NONCLUSTERED|NOT|NULL|NULLIF|OF|OFF|OFFSETS|ON|OPEN|OPENDATASOURCE|OPENQUERY|"
            + "OPENROWSET|OPENXML|OPTION|OR|ORDER|OUTER|OVER|PERCENT|PIVOT|PLAN|PRECISION|PRIMARY|PRINT|"
            + "PROC|PROCEDURE|PUBLIC|RAISERROR|READ|READTEXT|RECONFIGURE|REFERENCES|REPLICATION|RESTORE|"
            + "RESTRICT|RETURN|REVERT|REVOKE|RIGHT|ROLLBACK|ROWCOUNT|ROWGUIDCOL|RULE|SAVE|SCHEMA|"
            + "SECURITYAUDIT|SELECT|SEMANTICKEYPHRASETABLE|SEMANTICSIMILARITYDETAILSTABLE|"
            + "SEMANTICSIMILARITYTABLE|SESSION_USER|SET|SETUSER|SHUTDOWN|SOME|STATISTICS|SYSTEM_USER|TABLE|"
            + "TABLESAMPLE|TEXTSIZE|THEN|TO|TOP|TRAN|TRANSACTION|TRIGGER|TRUNCATE|TRY_CONVERT|TSEQUAL|"
            + "UNION|UNIQUE|UNPIVOT|UPDATE|UPDATETEXT|USE|USER|VALUES|VARYING|VIEW|WAITFOR|WHEN|WHERE|"
            + @"WHILE|WITH|WITHIN|WRITETEXT)\]";

        /// <summary>
        /// Arguments are read by position: server, database, output folder, a multiple-files flag
        /// passed through Convert.ToBoolean, and the name mask. Case sensitivity is fixed to false,
        /// so the mask ignores case. The log is reset here, before any connection, so each run
        /// starts a new log.
        /// </summary>
        public DBScripter(params object[] list)
        {
            _serverName = (string)list.GetValue(0);
            _databaseName = (string)list.GetValue(1);
            _filepath = (string)list.GetValue(2);
            _logFilepath = Path.Combine(_filepath, "scriptLog.txt");
            _multipleFiles = Convert.ToBoolean(list.GetValue(3));
            _mask = (string)list.GetValue(4);
            _case_sensitivity = false;
            InitialiseLog();
        }

        public void RunScriptProcess()
        {
            LocalRunScriptProcess();
        }

        private void LocalRunScriptProcess()
        {
            // ParseServer must run first because it sets _isTrusted and the credentials DBConnect
            // reads, and it trims _serverName, which is read as DBConnect's argument only
            // afterwards. Any exception not handled inside ScriptDatabase, such as a login
            // failure, ends the run and is printed to the console, not logged.
            try
            {
                ParseServer(_serverName);
                Microsoft.SqlServer.Management.Smo.Database db = DBConnect(_serverName, _databaseName);
                ScriptDatabase(db);
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Every type follows the same steps: make sure the folder exists, filter by name, delete
        /// the old file, append each script batch followed by GO, then remove square brackets (but
        /// those StripFile keeps) and tabs.
        /// </summary>
        private void ScriptDatabase(Microsoft.SqlServer.Management.Smo.Database db)
        {
            // One options object serves every type. SchemaQualify keeps the schema prefix on
            // names, so after StripFile a name such as [dbo].[T] reads dbo.T.
            ScriptingOptions scriptOptions = new ScriptingOptions();
            scriptOptions.Default = true;
            scriptOptions.NoCollation = true;
            scriptOptions.Indexes = true;
            scriptOptions.NoFileGroup = true;
            scriptOptions.EnforceScriptingOptions = true;
            scriptOptions.Statistics = false;
            scriptOptions.DriAllConstraints = true;
            scriptOptions.SchemaQualify = true;
            scriptOptions.AnsiPadding = false;
            scriptOptions.DriDefaults = true;

            Console.Write("\r\nScripting tables\r\n----------------\r\n");
            _scriptFilepath = Path.Combine(_filepath, "tables");
            _triggerScriptFilepath = Path.Combine(_filepath, "triggers");
            // The & evaluates both calls, so both folders are created even if the first fails.
            // Tables and triggers are scripted only when both folders exist.
            if (CheckDirectory(_scriptFilepath) & CheckDirectory(_triggerScriptFilepath))
            {
                // The combined files are cleared once here; the per-object clear below misses them.
                if (!_multipleFiles)
                {
                    ClearFile(Path.Combine(_scriptFilepath, "tables.sql"));
                    ClearFile(Path.Combine(_triggerScriptFilepath, "triggers.sql"));
                }
                // Triggers are reached only through tables that pass the filter, and trigger names
                // themselves are not checked by IsValidObject or the mask.
                foreach (Microsoft.SqlServer.Management.Smo.Table tbl in db.Tables)
                {
                    // The & runs both checks every time. An object is scripted only when its name
                    // passes IsValidObject and matches _mask, ignoring case unless
                    // _case_sensitivity is set.
                    if (IsValidObject(tbl.Name) & StringUtils.Match(tbl.Name, _mask, _case_sensitivity))
                    {
                        Console.Write(tbl.Name + "\r\n");
                        try
                        {
                            // Deletes the object's own file so a rerun does not append to the
                            // previous script. In combined mode nothing writes to this name, so
                            // the delete only removes a file left by an earlier run that used one
                            // file per object.
                            ClearFile(Path.Combine(_scriptFilepath, tbl.Name + ".sql"));
                            // Each string from Script is written followed by a GO line, and
                            // WriteLine in AppendText adds one more line break. A batch X
                            // therefore ends up as X, CRLF, GO, CRLF, CRLF.
                            StringCollection script = tbl.Script(scriptOptions);
                            foreach (string line in script)
                            {
                                AppendText(Path.Combine(_scriptFilepath, (_multipleFiles ? tbl.Name + ".sql" : "tables.sql")), line + "\r\nGO\r\n");
                            }
                            // In combined mode this rewrites the whole combined file after every
                            // object, so earlier objects are stripped again. That second pass
                            // changes nothing, because only kept brackets remain.
                            StripFile(Path.Combine(_scriptFilepath, (_multipleFiles ? tbl.Name + ".sql" : "tables.sql")), new string[]{"[","]"});
                        }
                        catch (Exception ex)
                        {
                            if (_logging)
                                LogError(ex);
                        }

                        foreach (Trigger trg in tbl.Triggers)
                        {
                            Console.Write(trg.Name + "\r\n");
                            try
                            {
                                ClearFile(Path.Combine(_triggerScriptFilepath, trg.Name + ".sql"));
                                StringCollection script = trg.Script(scriptOptions);
                                foreach (string line in script)
                                {
                                    AppendText(Path.Combine(_triggerScriptFilepath, (_multipleFiles ? trg.Name + ".sql" : "triggers.sql")), line + "\r\nGO\r\n");
                                }
                                StripFile(Path.Combine(_triggerScriptFilepath, (_multipleFiles ? trg.Name + ".sql" : "triggers.sql")), new string[] { "[", "]" });
                            }
                            catch (Exception ex)
                            {
                                if (_logging)
                                    LogError(ex);
                            }
                        }
                    }
                }
            } 
            
            // The remaining sections repeat the table steps for their own type, and each needs
            // only its own folder to exist.
            Console.Write("\r\nScripting Views\r\n---------------\r\n");
            _scriptFilepath = Path.Combine(_filepath, "views");
            if (CheckDirectory(_scriptFilepath))
            {
                if (!_multipleFiles)
                    ClearFile(Path.Combine(_scriptFilepath, "views.sql"));
                foreach (Microsoft.SqlServer.Management.Smo.View vw in db.Views)
                {
                    if (IsValidObject(vw.Name) & StringUtils.Match(vw.Name, _mask, _case_sensitivity))
                    {
                        Console.Write(vw.Name + "\r\n");
                        try
                        {
                            ClearFile(Path.Combine(_scriptFilepath, vw.Name + ".sql"));
                            StringCollection script = vw.Script(scriptOptions);
                            foreach (string line in script)
                            {
                                AppendText(Path.Combine(_scriptFilepath, (_multipleFiles ? vw.Name + ".sql" : "views.sql")), line + "\r\nGO\r\n");
                            }
                            StripFile(Path.Combine(_scriptFilepath, (_multipleFiles ? vw.Name + ".sql" : "views.sql")), new string[] { "[", "]" });
                        }
                        catch (Exception ex)
                        {
                            if (_logging)
                                LogError(ex);
                        }
                    }
                }
            }

            Console.Write("\r\nScripting Procedures\r\n--------------------\r\n");
            _scriptFilepath = Path.Combine(_filepath, "procedures");
            if (CheckDirectory(_scriptFilepath))
            {
                if (!_multipleFiles)
                    ClearFile(Path.Combine(_scriptFilepath, "sprocs.sql"));
                foreach (StoredProcedure sp in db.StoredProcedures)
                {
                    if (IsValidObject(sp.Name) & StringUtils.Match(sp.Name, _mask, _case_sensitivity))
                    {
                        Console.Write(sp.Name + "\r\n");
                        try
                        {
                            ClearFile(Path.Combine(_scriptFilepath, sp.Name + ".sql"));
                            StringCollection script = sp.Script(scriptOptions);
                            foreach (string line in script)
                            {
                                AppendText(Path.Combine(_scriptFilepath, (_multipleFiles ? sp.Name + ".sql" : "sprocs.sql")), line + "\r\nGO\r\n");
                            }
                            StripFile(Path.Combine(_scriptFilepath, (_multipleFiles ? sp.Name + ".sql" : "sprocs.sql")), new string[] { "[", "]" });
                        }
                        catch (Exception ex)
                        {
                            if (_logging)
                                LogError(ex);
                        }
                    }
                }
            }

            Console.Write("\r\nScripting Functions\r\n-------------------\r\n");
            _scriptFilepath = Path.Combine(_filepath, "functions");
            if (CheckDirectory(_scriptFilepath))
            {
                if (!_multipleFiles)
                    ClearFile(Path.Combine(_scriptFilepath, "functions.sql"));
                foreach (UserDefinedFunction uf in db.UserDefinedFunctions)
                {
                    if (IsValidObject(uf.Name) & StringUtils.Match(uf.Name, _mask, _case_sensitivity))
                    {
                        Console.Write(uf.Name + "\r\n");
                        try
                        {
                            ClearFile(Path.Combine(_scriptFilepath, uf.Name + ".sql"));
                            StringCollection script = uf.Script(scriptOptions);
                            foreach (string line in script)
                            {
                                AppendText(Path.Combine(_scriptFilepath, (_multipleFiles ? uf.Name + ".sql" : "functions.sql")), line + "\r\nGO\r\n");
                            }
                            StripFile(Path.Combine(_scriptFilepath, (_multipleFiles ? uf.Name + ".sql" : "functions.sql")), new string[] { "[", "]" });
                        }
                        catch (Exception ex)
                        {
                            if (_logging)
                                LogError(ex);
                        }
                    }
                }
            }

            Console.Write("\r\nScripting Assemblies\r\n-------------------\r\n");
            _scriptFilepath = Path.Combine(_filepath, "assemblies");
            // The & creates the assemblies folder even when the version check fails; assemblies
            // are written only when db.Version equals SQL2005.
            if (CheckDirectory(_scriptFilepath) & db.Version == SQL2005)
            {
                if (!_multipleFiles)
                    ClearFile(Path.Combine(_scriptFilepath, "assemblies.sql"));
                foreach (SqlAssembly sa in db.Assemblies)
                {
                    if (IsValidObject(sa.Name) & StringUtils.Match(sa.Name, _mask, _case_sensitivity))
                    {
                        Console.Write(sa.Name + "\r\n");
                        try
                        {
                            ClearFile(Path.Combine(_scriptFilepath, sa.Name + ".sql"));
                            StringCollection script = sa.Script(scriptOptions);
                            foreach (string line in script)
                            {
                                AppendText(Path.Combine(_scriptFilepath, (_multipleFiles ? sa.Name + ".sql" : "assemblies.sql")), line + "\r\nGO\r\n");
                            }
                            StripFile(Path.Combine(_scriptFilepath, (_multipleFiles ? sa.Name + ".sql" : "assemblies.sql")), new string[] { "[", "]" });
                        }
                        catch (Exception ex)
                        {
                            if (_logging)
                                LogError(ex);
                        }
                    }
                }
            }

            Console.Write("\r\nComplete");
        }

        /// <summary>
        /// Returns true when the folder exists or is created; CreateDirectory also makes missing
        /// parents, such as _filepath itself. On failure it logs the path and returns false, and
        /// the caller skips that whole type.
        /// </summary>
        private bool CheckDirectory(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                try
                {
                    Directory.CreateDirectory(directoryPath);
                    return true;
                }
                catch (Exception ex)
                {
                    if (_logging)
                        LogError(ex, directoryPath);
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// A missing file is ignored. Only UnauthorizedAccessException is caught, so other errors,
        /// such as an IOException for a file held open elsewhere, propagate. Inside a per-object
        /// try that drops the object, but from the combined-file clears at the top of a section it
        /// ends the run in LocalRunScriptProcess.
        /// </summary>
        private void ClearFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (UnauthorizedAccessException ex)
                {
                    if (_logging)
                        LogError(ex, filePath);
                }
            }
        }

        private Microsoft.SqlServer.Management.Smo.Database DBConnect(string serverName, string DbName)
        {
            ServerConnection conn = new ServerConnection();
            conn.ServerInstance = serverName;
            // Trusted mode connects as the process's Windows identity; otherwise the login and
            // password parsed by ParseServer are sent.
            if (_isTrusted)
                conn.LoginSecure = true;
            else
            {
                conn.LoginSecure = false;
                conn.Login = _username;
                conn.Password = _password;
            }

            Microsoft.SqlServer.Management.Smo.Server srvr = new Microsoft.SqlServer.Management.Smo.Server(conn);
            return srvr.Databases[DbName];
        }

        /// <summary>
        /// Both branches end with an empty log file and logging on. Any failure to delete or create
        /// the log turns logging off for the whole run, for instance when _filepath does not exist
        /// yet, since CheckDirectory creates folders only later.
        /// </summary>
        private void InitialiseLog()
        {
            if (File.Exists(_logFilepath))
            {
                try
                {
                    File.Delete(_logFilepath);
                    OpenFile(_logFilepath);
                    _logging = true;
                }
                catch
                {
                    _logging = false;
                }
            }
            else
            {
                try
                {
                    OpenFile(_logFilepath);
                    _logging = true;
                }
                catch
                {
                    _logging = false;
                }
            }

        }

        /// <summary>
        /// Rejects names by case-sensitive prefix: _, z_, Z_, pcm_, tmp, TEMP and dt_. It then
        /// rejects any name of exactly eight digits, such as 12345678, and names starting with sys
        /// unless they start with syst. For example, sysdiagrams is skipped, while systemLog and
        /// Temp1 are kept.
        /// </summary>
        private bool IsValidObject(string objectString)
        {
            if (objectString.StartsWith("_") | objectString.StartsWith("z_") | objectString.StartsWith("Z_") | objectString.StartsWith("pcm_"))
                return false;
            if (objectString.StartsWith("tmp") | objectString.StartsWith("TEMP") | objectString.StartsWith("dt_"))
                return false;
            if (Regex.IsMatch(objectString, @"^\d{8}$"))
                return false;                
            if (objectString.StartsWith("sys") & !objectString.StartsWith("syst"))
                return false;
            return true;
        }

        private void OpenFile(string filePath)
        {
            // Creates or truncates the file, leaving it empty. It throws when the folder is
            // missing, which is how InitialiseLog turns logging off.
            StreamWriter fs = File.CreateText(filePath);
            fs.Close();
        }

        /// <summary>
        /// Replaces each tab with two spaces, then removes every item in stripList in order, except
        /// in the text that KeptBrackets matches. Each step works on the result of the step before it.
        /// </summary>
        private void StripFile(string filepath, string[] stripList)
        {
            string text;
            // The whole file is read and closed before File.CreateText truncates the same path.
            using (StreamReader fs = File.OpenText(filepath))
            {
                text = fs.ReadToEnd();
            }
            using (StreamWriter fs = File.CreateText(filepath))
            {
                // Every stage is kept in the list, but only the last one is written.
                ArrayList list = new ArrayList();
                list.Add(text.Replace("\t", "  "));
                foreach (string strip in stripList)
                {
                    string value = (string)list[list.Count - 1];
                    // KeptBrackets' alternatives come before the escaped strip item, so at a quote
                    // or a kept bracketed name the whole span matches and is returned unchanged,
                    // while a lone strip character becomes empty. With [ then ], [dbo].[Users]
                    // becomes dbo].Users] and then dbo.Users. [Order Details], [key] and 'a[b]'
                    // survive both passes, because KeptBrackets matches them again each time.
                    list.Add(Regex.Replace(value, KeptBrackets + "|" + Regex.Escape(strip), delegate(Match m) { return m.Value == strip ? "" : m.Value; }, RegexOptions.IgnoreCase));
                }
                fs.Write((string)list[list.Count - 1]);
            }
        }

        /// <summary>
        /// A write failure is logged and the run goes on, so a batch can be missing from a file.
        /// </summary>
        private void AppendText(string filePath, string message)
        {
            try
            {
                // FileInfo.AppendText creates the file if it is missing, and a writer is opened
                // and closed for every batch.
                FileInfo FileObject = new FileInfo(filePath);
                using (StreamWriter FW = FileObject.AppendText())
                {
                    FW.WriteLine(message);
                    FW.Close();
                }
            }
            catch (Exception ex)
            {
                if (_logging)
                    LogError(ex, filePath);
            }
        }

        private void ParseServer(string serverName)
        {
            // Treats the string as user:password@server only when it holds both ':' and '@'. The
            // user is everything before the first ':', and the password runs to the last '@'. For
            // example, u:a:b@srv gives user u, password a:b and server srv. If the last '@' comes
            // before the first ':', the password length is negative and Substring throws, which
            // ends the run.
            if (serverName.Contains(":") & serverName.Contains("@"))
            {
                _isTrusted = false;
                _username = _serverName.Substring(0, _serverName.IndexOf(":"));
                _password = _serverName.Substring(_serverName.IndexOf(":") + 1, (_serverName.LastIndexOf("@") - (_serverName.IndexOf(":") + 1)));
                // Only the part after the last '@' is kept, so the connection uses the bare server
                // name and the password may hold '@'.
                _serverName = _serverName.Substring(_serverName.LastIndexOf("@") + 1, (_serverName.Length - _serverName.LastIndexOf("@") - 1));
            }
            else
            {
                _isTrusted = true;
            }
        }

        /// <summary>
        /// Each LogError overload appends one line ending in the local time and swallows any write
        /// failure, so logging cannot stop a run.
        /// </summary>
        private void LogError(string message)
        {
            try
            {
                FileInfo FileObject = new FileInfo(_logFilepath);
                using (StreamWriter FW = FileObject.AppendText())
                {
                    FW.WriteLine(message + " " + DateTime.Now.ToString());
                    FW.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the exception message is logged, without its type or stack trace.
        /// </summary>
        private void LogError(Exception ex)
        {
            try
            {
                FileInfo FileObject = new FileInfo(_logFilepath);
                using (StreamWriter FW = FileObject.AppendText())
                {
                    FW.WriteLine(ex.Message + " " + DateTime.Now.ToString());
                    FW.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The line reads message, a colon, the given path or text, then the time.
        /// </summary>
        private void LogError(Exception ex, string message)
        {
            try
            {
                FileInfo FileObject = new FileInfo(_logFilepath);
                using (StreamWriter FW= FileObject.AppendText())
                {
                    FW.WriteLine(ex.Message + ": " + message + " " + DateTime.Now.ToString());
                    FW.Close();
                }
            }
            catch
            {
            }
        }
    }
}
