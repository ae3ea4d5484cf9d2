using System;
using System.Reflection;
using System.Configuration;
using System.IO;
using ScriptApplier.Database;
using ScriptApplier.MapConfig;
using ScriptApplier.Common;

namespace ScriptApplier
{
    /// <summary>
    /// Principal Class of ScriptApplier Library
    /// </summary>
    public class ScriptApplier
    {
        #region
        /// <summary>  Inicializa la conexión a SQL Server. </summary>
        private SQLProvider dbProvider;
        private string mError;
        private string _saciVersion = string.Empty;
        #endregion

        #region constructor
        /// <summary>
        /// initial
        /// </summary>
        /// <param name="server">server name sql</param>
        /// <param name="user">username sql server</param>
        /// <param name="password">password sql server</param>
        /// <param name="dataBase">database to conect</param>
        public ScriptApplier(string server, string user, string password, string dataBase)
        {
            // The inventory is loaded here so that a missing or broken ScriptsSQL resource is
            // logged before any script runs.
            dbProvider = new SQLProvider(server, user, password, dataBase);
            DictionaryMapScripts.Instance.configDictionary();
            try
            {
                // A missing key gives null rather than an exception. Null never equals the stored
                // version, so applyDBDirectory then always backs up and reapplies schemas.
                _saciVersion = ConfigurationManager.AppSettings["SaciSchemaVersion"];
            }
            catch (Exception x)
            {
                mError = "Ocurrió un error al recuperar la version de saci schema - " + x.Message;
                ScriptApplierLog<ScriptApplier>.loggerCritital(MethodBase.GetCurrentMethod().Name, mError, this);
            }
        }

        #endregion

        #region Propiedades
        public string ErrorDescripcion
        {
            get { return mError; }
        }
        #endregion

        #region Métodos Públicos

        #region constuctor for applicator script
        /// <summary>
        /// applicator script
        /// </summary>
        /// <param name="DirectoryScriptSource">
        /// ADDCatalogos :proceso para la instancia de ADD
        /// DBDirectory : proceso para N instancias en el esquema general (esquemas,scripts + esquemas)
        /// Master : proceso para la sentencia de los usuarios
        /// Content : proceso para la sustitucion de scripts
        /// DocumentMetadata: proceso para la sustitucion de scripts
        /// </param>
        /// <param name="instance">solo esta disponible esta option para los casos de Content y DocumentMetadata</param>
        /// <returns>False in case an Error</returns>
        public bool ApplySqlScript(string DirectoryScriptSource, string instance = "")
        {
            try
            {
                ScriptApplierLog<ScriptApplier>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Incia la ejecucion de los scripts", this);
                bool result = false;
                // Only these five names are handled; any other value returns false without
                // touching the server.
                switch (DirectoryScriptSource)
                {
                    case "ADDCatalogos":
                        result = applyADDCatalogos();
                        break;
                    case "DBDirectory":
                        result = applyDBDirectory();
                        break;
                    case "Master":
                        result = applyMaster();
                        break;
                    case "Content":
                        result = applyScripts(DirectoryScriptSource, instance);
                        // If validation returns 1, it overrides a false from applyScripts, so the
                        // validation result decides the outcome.
                        if (schemaValidateDB("Content", instance) == 1)
                        {
                            result = true;
                        }
                        break;
                    case "DocumentMetadata":
                        result = applyScripts(DirectoryScriptSource, instance);
                        if (schemaValidateDB("DocumentMetadata", instance) == 1)
                        {
                            result = true;
                        }
                        break;
                    default:
                        break;
                }
                return result;
            }
            catch (Exception x)
            {
                mError = "Ocurrió un error en el proceso de aplicación de los scripts - " + x.Message;
                ScriptApplierLog<ScriptApplier>.loggerCritital(MethodBase.GetCurrentMethod().Name, mError, this);
                return false;
            }
        }
        #endregion

        public bool initInstallDB()
        {
            try
            {
                ScriptApplierLog<ScriptApplier>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Incia la ejecucion de los scripts", this);
                // DB_Directory must come first: schemaValidateDB connects to DB_Directory to
                // validate every instance, including Master and ADD_Catalogos.
                if (!applyDBDirectory())
                {
                    mError = "Error al crear y ejecutar los script en DB_Directory";
                    ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, mError, this);
                    return false;
                }
                if (!applyMaster())
                {
                    mError = "Error al crear y ejecutar los script en Master";
                    ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, mError, this);
                    return false;
                }
                if (!applyADDCatalogos())
                {
                    mError = "Error al crear y ejecutar los script en ADD Catalogos";
                    ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, mError, this);
                    return false;
                }
                return true;
            }
            catch (Exception x)
            {
                mError = "Ocurrió un error en el proceso de aplicación de los scripts - " + x.Message;
                ScriptApplierLog<ScriptApplier>.loggerCritital(MethodBase.GetCurrentMethod().Name, mError, this);
                return false;
            }
        }
        public bool ApplySqlScript(string DirectoryScriptSource, int ApplySpecific = 1)
        {
            try
            {
                // The directory must exist even when ApplySpecific is 0, although that path runs
                // fixed folders instead of its contents.
                if (!Directory.Exists(DirectoryScriptSource))
                {
                    mError = "El directorio de los scripts no existe";
                    ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, mError, this);
                    return false;
                }
                if (!AplicaScript(DirectoryScriptSource, ApplySpecific))
                {
                    mError = "Ocurrio un error al aplicar el Script";
                    ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, mError, this);
                    return false;
                }
                return true;
            }
            catch (Exception x)
            {
                mError = "Ocurrió un error en el proceso de aplicación de los scripts - " + x.Message;
                ScriptApplierLog<ScriptApplier>.loggerCritital(MethodBase.GetCurrentMethod().Name, mError, this);
                return false;
            }
        }
        /// <summary>
        /// returns
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="instance">instance of script applied</param>
        /// <returns>Numbers of Steps</returns>
        public int ApplyFixForCompany(String folder, string instance)
        {
            return execFixScriptDB(folder, instance);
        }
        #endregion

        #region MetodosPrivados

        /// <summary>
        /// new applier
        /// </summary>
        /// <param name="DirectoryScriptSource"></param>
        /// <param name="ApplySpecific">
        /// 0: aplicar todo
        /// 1: aplicr carpeta especifica
        ///  </param>
        /// <returns></returns>
        private bool AplicaScript(string DirectoryScriptSource, int ApplySpecific)
        {
            try
            {
                if (ApplySpecific == 0)
                {
                    // When DB_Directory already exists, DBDirectory is skipped so its create
                    // scripts are not run again.
                    String[] folders = dbProvider.existsDB("DB_Directory") ? "ADDCatalogos,Master".Split(',') : "ADDCatalogos,DBDirectory,Master".Split(',');
                    foreach (var folder in folders)
                    {
                        if (!dbProvider.execMultipleSqlFile(folder))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return dbProvider.execMultipleSqlFileSystem(DirectoryScriptSource);
                }
                return true;
            }
            catch (Exception x)
            {
                mError = "ERROR 0: <" + x.Message + ">";
                ScriptApplierLog<ScriptApplier>.loggerCritital(MethodBase.GetCurrentMethod().Name, mError, this);
                return false;

            }
        }
        /// <summary>
        /// Apply DB_Directory on his DB
        /// </summary>
        /// <returns>true when finish well, other cases false</returns>
        private bool applyDBDirectory()
        {
            string folder = "DBDirectory";
            string instance = "DB_Directory";
            int step = 0;
            // A new database gets its schemas and scripts and is then validated. An existing one
            // is only validated, after a schema rebuild when versions differ.
            if (!dbProvider.existsDB(instance))
            {
                if (!createDatabase(folder))
                {
                    return false;
                }
                else
                {
                    step = applySchemaAndScript(folder, instance);
                }
            }
            else
            {
                dbProvider.changeDB(instance);
                // A backup is taken only when the stored version differs from SaciSchemaVersion.
                // If they match, restoreDB below finds no file and returns false.
                if (!dbProvider.getSchemaVersion().Equals(_saciVersion))
                {
                    backupDB(folder, instance);
                    if (!applySchemas())
                    {
                        return false;
                    }
                }
                step = schemaValidateDB(instance, instance);
            }
            // Step codes from validateDB: 1 means up to date, 2 runs fix scripts, 3 runs all
            // scripts, and anything else fails.
            if (step != 1)
            {
                if (!applyOptionStep(step, folder, instance))
                {
                    //restaurar la instancia
                    restoreDB(folder, instance);
                    // Failure is reported by throwing, not by returning false. The public callers
                    // catch it and overwrite mError.
                    launchException(instance);
                }
            }
            deleteTempBackup(folder, instance);
            return true;
        }
        /// <summary>
        /// ADD_Catalogos
        /// </summary>
        /// <returns></returns>
        private bool applyADDCatalogos()
        {
            String folder = "ADDCatalogos";
            String instance = "ADD_Catalogos";
            int step = 0;
            if (!dbProvider.existsDB(instance))
            {
                if (!createDatabase(folder))
                {
                    return false;
                }
                // A freshly created database is also backed up below if its validation is not 1.
                step = execScriptDB(folder, instance);
            }
            else
            {
                step = schemaValidateDB(instance, instance);
            }
            if (step != 1)
            {
                backupDB(folder, instance);
                // Passing false makes steps 2 and 3 run only this folder's scripts, without the
                // DB_Directory schema scripts.
                if (!applyOptionStep(step, folder, instance, false))
                {
                    //restaurar la instancia
                    restoreDB(folder, instance);
                    launchException(instance);
                }
            }
            deleteTempBackup(folder, instance);
            return true;
        }
        /// <summary>
        /// Apply Master on his DB
        /// </summary>
        /// <returns>true when finish well, other cases false</returns>
        private bool applyMaster()
        {
            string folder = "Master";
            string instance = "Master";
            // Master is never created or backed up here, so a failed step just throws.
            int step = schemaValidateDB(instance, instance);
            if (step != 1)
            {
                if (!applyOptionStep(step, folder, instance, false))
                {
                    launchException(instance);
                }
            }
            return true;
        }
        /// <summary>
        /// Ejecutar el paso del sistma
        /// </summary>
        /// <param name="step">Numero del paso de la actualizacion de la instancia</param>
        /// <param name="folder">carpeta de donde se tomaran los scripts</param>
        /// <param name="instance">instance de la db</param>
        /// <param name="isDBDirectory">verifica si se sta ejecutando en la instancia DB_Directory</param>
        /// <returns></returns>
        private bool applyOptionStep(int step, string folder, string instance, bool isDBDirectory = true)
        {
            bool isSuccessfull = false;
            switch (step)
            {
                case 1:
                    isSuccessfull = true;
                    break;
                case 2:
                    // Step 2 returns true only when fix scripts ran and revalidation returned 1;
                    // step 3 does the same with the full script list.
                    isSuccessfull = isDBDirectory ? (applyFixSchemaAndScript(folder, instance) == 1) : (execFixScriptDB(folder, instance) == 1);
                    break;
                case 3:
                    isSuccessfull = isDBDirectory ? (applySchemaAndScript(folder, instance) == 1) : (execScriptDB(folder, instance) == 1);
                    break;
                default:
                    isSuccessfull = false;
                    break;
            }
            return isSuccessfull;
        }
        /// <summary>
        /// Generate backup for instance - DataBase
        /// </summary>
        /// <param name="folder">folder of the backup</param>
        /// <param name="instance">name of database</param>
        /// <returns></returns>
        private bool backupDB(string folder, string instance)
        {
            ScriptApplierLog<ScriptApplier>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Generacion de respaldo para " + instance, this);
            String tempPathFile = getTempPathBackup(folder, instance);
            // Leaves the connection on Master, so later steps must call changeDB before running
            // scripts.
            dbProvider.changeDB("Master");
            return dbProvider.createBackupDB(instance, tempPathFile);
        }
        /// <summary>
        /// Restore backup for instance - DataBase
        /// </summary>
        /// <param name="folder">folder of the backup</param>
        /// <param name="instance">name of database</param>
        /// <returns></returns>
        private bool restoreDB(string folder, string instance)
        {
            ScriptApplierLog<ScriptApplier>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Restaurando la instancia " + instance, this);
            String tempPathFile = getTempPathBackup(folder, instance, true);
            if (!File.Exists(tempPathFile))
            {
                ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, "El respaldo de la instancia " + instance + " no existe", this);
                return false;
            }
            // SQL Server cannot restore a database that this connection is using, so the
            // connection moves to Master first.
            dbProvider.changeDB("Master");
            return dbProvider.restoreDB(tempPathFile, instance, instance);
        }
        /// <summary>
        /// Obtener el respaldo de una instancia 
        /// </summary>
        /// <param name="instance">nombre de la instancia</param>
        /// <param name="isRestore">verifica si el metodo de se esta ejecutando para generar el respaldo (falso) o el servicio se encuentra restaurando (true)</param>
        /// <returns></returns>
        private String getTempPathBackup(String folder, string instance, bool isRestore = false)
        {
            var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Example: folder "DBDirectory", instance "DB_Directory" gives "<assembly
            // dir>\tempBackupDB\DBDirectory\DB_Directory.bak".
            var tempPath = Path.Combine(Path.Combine(assemblyLocation, "tempBackupDB"), folder);
            var backupFileName = String.Format("{0}.bak", instance);
            if (isRestore)
            {
                return Path.Combine(tempPath, backupFileName);
            }
            //la ruta del folder debe estar creada
            if (Directory.Exists(tempPath))
            {
                // In backup mode the folder is emptied first, so any earlier .bak for this folder
                // is deleted.
                Directory.Delete(tempPath, true);
                Directory.CreateDirectory(tempPath);
            }
            else
            {
                Directory.CreateDirectory(tempPath);
            }
            // The .bak is written by the SQL Server service, not this process, so the folder's
            // access is set for it. Process.Start returns without waiting for the batch file to
            // finish.
            SetFullAccessPermissionsForEveryone(tempPath);

            return Path.Combine(tempPath, backupFileName);
        }
        /// <summary>
        /// Eliminar les respaldo temporal
        /// </summary>
        /// <param name="instance">nombre de la instancia</param>
        /// <returns></returns>
        private bool deleteTempBackup(String folder, string instance)
        {
            ScriptApplierLog<ScriptApplier>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Eliminacion del respaldo temporal del " + folder, this);
            String tempBackupRoot = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "tempBackupDB");
            String tempPath = Path.Combine(tempBackupRoot, folder);
            if (Directory.Exists(tempPath))
            {
                Directory.Delete(tempPath, true);
            }
            // Always returns false; the callers ignore the result.
            return false;
        }
        /// <summary>
        /// Envia la excepcion en caso de que el proceso falle
        /// </summary>
        /// <param name="instance">indica cual es la instancia se esta procesando</param>
        private void launchException(string instance)
        {
            mError = String.Format("Error al crear la instancia {0}", instance);
            ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, mError, this);
            // mError is set before throwing, so it holds this message until a catch block replaces
            // it.
            throw new Exception(mError);
        }
        /// <summary>
        /// Aplica los esquemas de la instancia
        /// </summary>
        /// <returns></returns>
        private bool applySchemas()
        {
            ScriptApplierLog<ScriptApplier>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Creacion de esquemas para DB_Directory ", this);
            if (!applyScripts("SchemasDB", "DB_Directory"))
            {
                ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, "Error al ejecutar los esquemas en DBDirectory", this);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Generar la instancia ADD_Catalogos
        /// </summary>
        /// <param name="folder"> nombre de la carpeta con los scripts</param>
        /// <param name="instance">Nombre de la instancia a crear ej. ADD_Catalogos</param>
        /// <returns></returns>
        private bool applyScripts(string folder, string instance)
        {
            // cambiar a la instancia donde se ejecutaran los scripts
            dbProvider.changeDB(instance);
            //Obtener_lista_scripts
            var scriptList = DictionaryMapScripts.Instance.getInstanceScript(folder);
            // aplicar lista de scripts a la instancia
            foreach (string script in scriptList)
            {
                // Stops at the first failing script. Scripts already run stay applied, and the
                // connection is closed on both paths.
                if (!dbProvider.execSimpleSqlFile(folder, script, false))
                {
                    mError = String.Format("Error en la instancia {0} con el archivo {1}", instance, script);
                    ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, mError, this);
                    dbProvider.closeDB();
                    return false;
                }
            }
            dbProvider.closeDB();
            return true;
        }
        /// <summary>
        /// Generar la instancia ADD_Catalogos
        /// </summary>
        /// <param name="folder"> nombre de la carpeta con los scripts</param>
        /// <param name="instance">Nombre de la instancia a crear ej. ADD_Catalogos</param>
        /// <returns></returns>
        private bool applyFixScripts(string folder, string instance)
        {
            ScriptApplierLog<ScriptApplier>.loggerInfo(MethodBase.GetCurrentMethod().Name, String.Format("Aplicando los scripts de correccion de {0} en la instancia {1}", folder, instance), this);
            // cambiar a la instancia donde se ejecutaran los scripts
            dbProvider.changeDB(instance);
            //Obtener_lista_scripts
            var scriptList = DictionaryMapFixScripts.Instance.getInstanceScript(folder);
            // aplicar lista de scripts a la instancia
            foreach (string script in scriptList)
            {
                if (!dbProvider.execSimpleSqlFile(folder, script, true))
                {
                    mError = String.Format("Error en la instancia {0} con el archivo {1}", instance, script);
                    ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, mError, this);
                    dbProvider.closeDB();
                    return false;
                }
            }
            dbProvider.closeDB();
            return true;
        }
        /// <summary>
        /// create template
        /// </summary>
        /// <param name="folderName">carpeta con el script de creacion de la base de datos</param>
        /// <returns></returns>
        private bool createDatabase(string folderName)
        {
            ScriptApplierLog<ScriptApplier>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Creacion de la base de datos " + folderName, this);
            // cambiar a la instancia Master donde se ejecutara el script
            dbProvider.changeDB("Master");
            // Runs on Master because the target database does not exist yet. The connection stays
            // on Master afterwards.
            if (!dbProvider.execSimpleSqlFile(folderName, "CreateDataBase.sql", false))
            {
                mError = String.Format("Error al crear {0} en SQL", folderName);
                ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, mError, this);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Ejecutar todos los scripts en una instancia normal
        /// </summary>
        /// <param name="folder">
        /// folder: de donde se tomaran los scripts
        /// </param>
        /// <param name="instance">
        /// Instancia donde se aplicaran los scripts
        /// </param>
        /// <returns></returns>
        private int execScriptDB(string folder, string instance)
        {
            if (!applyScripts(folder, instance))
            {
                // 0 is outside the step codes, so applyOptionStep treats it as failure.
                return 0;
            }
            return schemaValidateDB(instance, instance);
        }
        /// <summary>
        /// Ejecutar todos los scripts en una instancia normal
        /// </summary>
        /// <param name="folder">
        /// folder: de donde se tomaran los scripts
        /// </param>
        /// <param name="instance">
        /// Instancia donde se aplicaran los scripts
        /// </param>
        /// <returns></returns>
        private int execFixScriptDB(string folder, string instance)
        {
            if (!applyFixScripts(folder, instance))
            {
                return 0;
            }
            // Validation uses the folder name as the template, unlike execScriptDB, which uses the
            // instance name.
            return schemaValidateDB(folder, instance);
        }
        /// <summary>
        /// Validar si un template tiene vaciados los esquemas
        /// </summary>
        /// <param name="template">Instancia a comparar</param>
        /// <param name="instance">Instancia base de la comparación</param>
        /// <returns></returns>
        private int schemaValidateDB(string template, string instance)
        {
            ScriptApplierLog<ScriptApplier>.loggerInfo(MethodBase.GetCurrentMethod().Name, String.Format("Validacion de esquemas entre el template {0} y la instancia {1} ", template, instance), this);
            // Every validation runs from DB_Directory and leaves the connection there, so it needs
            // DB_Directory to exist.
            dbProvider.changeDB("DB_Directory");
            return dbProvider.validateDB(template, instance);
        }
        /// <summary>
        /// Es para la aplicación y ejecución de
        /// esquemas y scripts sql a la instancia DB_Directory
        /// </summary>
        /// <param name="folder">carpeta de donde se tomaran ejecutaran los scripts</param>
        /// <param name="instance">instancia donde s aplicaran los esquemas</param>
        private int applySchemaAndScript(string folder, string instance)
        {
            if (!applySchemas())
            {
                return 0;
            }
            return execScriptDB(folder, instance);
        }
        /// <summary>
        /// Aplica los esquemas de la instancia
        /// </summary>
        /// <returns></returns>
        private int applyFixSchemaAndScript(string folder, string instance)
        {
            // The SchemasDB fix scripts run on DB_Directory before the folder's own fix scripts.
            if (!applyFixScripts("SchemasDB", "DB_Directory"))
            {
                mError = "Error al ejecutar los esquemas en DBDirectory";
                ScriptApplierLog<ScriptApplier>.loggerError(MethodBase.GetCurrentMethod().Name, mError, this);
                return 0;
            }
            return execFixScriptDB(folder, instance);
        }

        private void SetFullAccessPermissionsForEveryone(String directoryPath)
        {
            // The directory path is quoted so that paths with spaces reach the batch file as one
            // argument.
            System.Diagnostics.Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "permissions.bat"), '"' + directoryPath + '"');
        }
        #endregion
    }
}
