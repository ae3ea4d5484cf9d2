/*
 * Runs SQL Server work for a script-applying tool: checking that a database exists, running
 * numbered .sql scripts embedded in the assembly or stored on disk, and calling stored procedures
 * for validation, schema version, backup and restore. Every public method except closeDB and
 * changeDB first calls connectDB, which reuses the shared _conn while it is open. Most failures
 * are logged through ScriptApplierLog and reported as return values instead of being thrown.
 * existsDB and the two multi-file runners close the connection when done. The single-file and
 * stored-procedure methods leave it open until closeDB or changeDB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using ScriptApplier.Common;
using System.Reflection;
using System.IO;

namespace ScriptApplier.Database
{
    public class SQLProvider
    {
        /// <summary>
        /// Single connection shared by all methods; it stays null until the first connectDB and is
        /// replaced whenever it is not open.
        /// </summary>
        private SqlConnection _conn;
        private string _server;
        private string _user;
        private string _password;
        /// <summary>
        /// Catalog used when the next connection is built; changeDB updates it.
        /// </summary>
        private string _dataBase;

        public SQLProvider(string server, string user, string password, string dataBase)
        {
            _server = server;
            _user = user;
            _password = password;
            _dataBase = dataBase;
        }

        /// <summary>
        /// Returns false both when the database is absent and when the server cannot be reached; a
        /// query error after connecting is not caught here.
        /// </summary>
        public bool existsDB(string dbName)
        {
            int dbCount = 0;
            // Reads the system catalog in master, so it works whatever catalog _dataBase names; a
            // null dbName becomes DBNull, which matches no row and yields 0.
            var sql = "SELECT COUNT(1) AS DB FROM [master].dbo.sysdatabases WHERE name = @name";

            if (!connectDB())
            {
                string strLog = string.Format("No se pudo establecer conexión con la instancia {0} de SQL Server", _server);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, strLog, this);
                return false;
            }

            using (var cmd = new SqlCommand(sql, _conn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@name", (object)dbName ?? DBNull.Value);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // COUNT yields a single row, so the loop keeps that one value; dbCount
                            // stays 0 if no row arrives.
                            dbCount = reader.GetInt32(0);
                        }
                    }

                    _conn.Close();
                    return dbCount >= 1;
                }
            }
        }

        /// <summary>
        /// Runs embedded scripts &lt;directory&gt;.1.sql up to &lt;directory&gt;.N.sql in order,
        /// where N counts embedded .sql resources under ScriptsSQL.&lt;directory&gt; other than
        /// CreateDataBase.sql. For example, three such resources under V2 give V2.1.sql, V2.2.sql
        /// and V2.3.sql. The first failing script stops the run and returns false, leaving earlier
        /// scripts applied.
        /// </summary>
        public bool execMultipleSqlFile(string directory)
        {
            if (!connectDB())
            {
                string strLog = string.Format("No se pudo establecer conexión con la instancia {0} de SQL Server", _server);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, strLog, this);
                return false;
            }

            int count = getCountSqlFile(directory);
            for (int x = 1; x <= count; x++)
            {
                string scriptFile = string.Format("{0}.{1}.sql", directory, x);
                if (!execSqlFile(scriptFile))
                {
                    _conn.Close();
                    return false;
                }
            }

            _conn.Close();
            return true;
        }

        /// <summary>
        /// Same numbered run from disk: N counts .sql files in directory and all its
        /// subdirectories, while each number from 1 to N is opened as &lt;number&gt;.sql directly
        /// inside directory.
        /// </summary>
        public bool execMultipleSqlFileSystem(string directory)
        {
            if (!connectDB())
            {
                string strLog = string.Format("No se pudo establecer conexión con la instancia {0} de SQL Server", _server);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, strLog, this);
                return false;
            }

            int count = Directory.GetFiles(directory, "*.sql", SearchOption.AllDirectories).Length;
            for (int x = 1; x <= count; x++)
            {
                string scriptFile = Path.Combine(directory, x + ".sql");
                if (!execSqlFile(scriptFile, isFS: true))
                {
                    _conn.Close();
                    return false;
                }
            }

            _conn.Close();
            return true;
        }

        /// <summary>
        /// Runs one embedded script and leaves the connection open. With isFix the lookup uses
        /// FixedSQL instead of ScriptsSQL, so directory V2 and filename Fix.sql resolve to
        /// &lt;assembly&gt;.FixedSQL.V2.Fix.sql.
        /// </summary>
        public bool execSimpleSqlFile(string directory, string filename, bool isFix = false)
        {
            if (!connectDB())
            {
                string strLog = string.Format("No se pudo establecer conexión con la instancia {0} de SQL Server", _server);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, strLog, this);
                return false;
            }

            string scriptFile = string.Format("{0}.{1}", directory, filename);
            return execSqlFile(scriptFile, isFix);
        }

        /// <summary>
        /// Throws if no connection was ever created, since only connectDB assigns _conn.
        /// </summary>
        public void closeDB()
        {
            _conn.Close();          
        }

        /// <summary>
        /// Keeps an open connection already on dbName. Otherwise it closes the connection, so the
        /// next connectDB, which reuses only open connections, builds a new one with the updated
        /// Initial Catalog.
        /// </summary>
        public void changeDB(string dbName)
        {
            if (_conn != null)
            {
                if ((_conn.State == ConnectionState.Open) && (_conn.Database.Equals(dbName)))
                {
                    return;
                }
                else
                {
                    _conn.Close();
                }
            }

            _dataBase = dbName;
        }

        /// <summary>
        /// Returns the integer in the first column of the first row from Schema_SP_ValidateDB. It
        /// returns 0 when the connection or procedure fails, no row comes back or the value does
        /// not parse, so a genuine 0 looks the same as those cases.
        /// </summary>
        public int validateDB(string schema, string dbName)
        {
            if (!connectDB())
            {
                string strLog = string.Format("No se pudo establecer conexión con la instancia {0} de SQL Server", _server);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, strLog, this);
                return 0;
            }

            var parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@Schema", schema));
            parameters.Add(new SqlParameter("@DataBase", dbName));

            var spResult = execStoredProcWithResult("Schema_SP_ValidateDB", parameters);
            int result;

            if ((spResult != null) && (spResult.Rows.Count > 0) && (int.TryParse(spResult.Rows[0][0].ToString(), out result)))
            {
                return result;
            }
            
            return 0;
        }

        /// <summary>
        /// Returns null when no connection could be opened, but an empty string when the procedure
        /// fails or returns no rows, so callers can tell the two apart.
        /// </summary>
        public string getSchemaVersion()
        {
            if (!connectDB())
            {
                string strLog = string.Format("No se pudo establecer conexión con la instancia {0} de SQL Server", _server);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, strLog, this);
                return null;
            }

            var parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@Key", "Schemas"));

            var spResult = execStoredProcWithResult("Schema_SP_GetSchemaVersion", parameters);

            if ((spResult != null) && (spResult.Rows.Count > 0))
            {
                return spResult.Rows[0][0].ToString();
            }

            return string.Empty;
        }

        public bool createBackupDB(string instance, string backupPath)
        {
            if (!connectDB())
            {
                string strLog = string.Format("No se pudo establecer conexión con la instancia {0} de SQL Server", _server);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, strLog, this);
                return false;
            }

            var parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@backupPath", backupPath));
            parameters.Add(new SqlParameter("@dbName", instance));

            return execStoredProc("spBackupDB", parameters);
        }

        public bool restoreDB(string backupFile, string dbName, string dbNameBackup)
        {
            if (!connectDB())
            {
                string strLog = string.Format("No se pudo establecer conexión con la instancia {0} de SQL Server", _server);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, strLog, this);
                return false;
            }

            var parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@backupFile", backupFile));
            parameters.Add(new SqlParameter("@dbName", dbName));
            parameters.Add(new SqlParameter("@dbNameBackup", dbNameBackup));            

            return execStoredProc("spRestoreDB", parameters);
        }

        /// <summary>
        /// loadFile reports a missing resource by returning null, while loadFileSystem throws for a
        /// missing file and lands in the catch. Either way false is returned and the failure is
        /// logged with the file name.
        /// </summary>
        private bool execSqlFile(string filename, bool isFix = false, bool isFS = false)
        {
            try
            {
                string sql = (!isFS) ? loadFile(filename, isFix) : loadFileSystem(filename);
                if (sql == null)
                {
                    string strLog = "El archivo sql no existe en los ensamblados";
                    ScriptApplierLog<SQLProvider>.loggerError(MethodBase.GetCurrentMethod().Name, strLog, this);
                    return false;
                }

                using (var cmd = new SqlCommand(sql, _conn))
                {
                    cmd.CommandType = CommandType.Text;
                    // A timeout of 0 lets long scripts run until they finish.
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("{0}: {1}", filename, ex.Message);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, msg, this);
                return false;
            }
        }

        private DataTable execStoredProcWithResult(string spName, List<IDataParameter> parameters)
        {
            var dtTable = new DataTable();

            try
            {
                using (SqlCommand cmd = _conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = spName;
                    cmd.Parameters.AddRange(parameters.ToArray());
                    cmd.CommandTimeout = 0;
                    // DataTable.Load reads the first result set. The reader is disposed before the
                    // table is returned, and any exception yields null rather than an empty table.
                    IDataReader dr = cmd.ExecuteReader();
                    dtTable.Load(dr);
                    cmd.Parameters.Clear();
                    dr.Dispose();

                    return dtTable;
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("{0}: {1}", spName, ex.Message);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, msg, this);
                return null;
            }
        }

        private bool execStoredProc(string spName, List<IDataParameter> parameters)
        {
            try
            {
                using (SqlCommand cmd = _conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = spName;
                    cmd.Parameters.AddRange(parameters.ToArray());
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();

                    return true;
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("{0}: {1}", spName, ex.Message);
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, msg, this);
                return false;
            }
        }

        /// <summary>
        /// A new SqlConnection is built only when none is open, using SQL Server authentication
        /// with the stored user and password and _dataBase as the catalog. An open connection is
        /// returned as is even after _dataBase changes, which is why changeDB closes it first.
        /// </summary>
        private bool connectDB()
        {
            try
            {
                // Si existe conexión abierta la retornamos
                if ((_conn != null) && (_conn.State == ConnectionState.Open))
                {
                    return true;
                }

                string connectionString = "Data Source = " + _server +
                                          "; Initial Catalog=" + _dataBase +
                                          "; User = " + _user +
                                          "; Password = " + _password + ";";

                // Generamos la nueva conexión llamada _conn
                _conn = new SqlConnection();
                _conn.ConnectionString = connectionString;
                _conn.Open();
                return true;
            }
            catch (Exception ex)
            {
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                return false;
            }
        }

        /// <summary>
        /// Resource names follow &lt;assembly name&gt;.&lt;folder&gt;.&lt;filename&gt;, with folder
        /// ScriptsSQL or FixedSQL. When no resource matches, GetManifestResourceStream returns null
        /// and the StreamReader constructor throws; the catch logs this and returns null.
        /// </summary>
        private string loadFile(string filename, bool isFix = false)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string s = (!isFix) ? "ScriptsSQL" : "FixedSQL";
                var resource = string.Format("{0}.{1}.{2}", asm.GetName().Name, s, filename);

                using (var stream = asm.GetManifestResourceStream(resource))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                ScriptApplierLog<SQLProvider>.loggerCritital(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the text with AppendLine, so line endings become Environment.NewLine and a
        /// final newline is added. Errors such as a missing file propagate to the caller.
        /// </summary>
        private string loadFileSystem(string filename)
        {
            using (StreamReader st = File.OpenText(filename))
            {
                StringBuilder text = new StringBuilder();
                string line = string.Empty;

                while ((line = st.ReadLine()) != null)
                {
                    text.AppendLine(line);
                }

                return text.ToString();
            }
        }

        /// <summary>
        /// True when any embedded resource under ScriptsSQL.&lt;folderName&gt; ends with filename.
        /// </summary>
        private bool existSqlFile(string folderName, string filename)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string pathFolder = string.Format("{0}.ScriptsSQL.{1}", asm.GetName().Name, folderName);

            return asm.GetManifestResourceNames().Where(x => (x.StartsWith(pathFolder)) && (x.EndsWith(filename))).Count() > 0;
        }

        /// <summary>
        /// Counts embedded .sql resources whose names start with
        /// &lt;assembly&gt;.ScriptsSQL.&lt;folderName&gt;, leaving out CreateDataBase.sql; this
        /// gives the last script number for execMultipleSqlFile.
        /// </summary>
        private int getCountSqlFile(string folderName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string pathFolder = string.Format("{0}.ScriptsSQL.{1}", asm.GetName().Name, folderName);

            return asm.GetManifestResourceNames().Where(x => (x.StartsWith(pathFolder)) && (x.EndsWith(".sql")) && (!x.EndsWith("CreateDataBase.sql"))).ToArray().Length;
        }
    }
}
