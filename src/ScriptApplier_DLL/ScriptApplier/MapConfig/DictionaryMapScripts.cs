/*
 * Supplies, per instance name, the ordered list of script names read from an InventoryScripts.csv
 * resource embedded under ScriptsSQL, leaving out CreateDataBase.sql. One process-wide instance
 * holds the rows in a DictionaryMap; getInstanceScript loads them through configDictionary while
 * the map is empty, then filters and sorts. Any load error, including a missing resource, is
 * logged and swallowed, so an empty map is retried on the next call.
 */
using ScriptApplier.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace ScriptApplier.MapConfig
{
    public class DictionaryMapScripts
    {
        #region constructor
        /// <summary>
        /// constructor singleton
        /// </summary>
        private DictionaryMapScripts()
        {
            _dictionaryMap = new DictionaryMap();
        }
        #endregion

        #region
        /// <summary>
        /// assemble of dictionaryMap
        /// </summary>
        private static volatile DictionaryMapScripts instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// singleton instance
        /// </summary>
        public static DictionaryMapScripts Instance
        {
            get
            {
                // Double-checked so only racing first callers contend for the lock and a single
                // instance is built.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new DictionaryMapScripts();
                    }
                }

                return instance;
            }
        }
        /// <summary>
        /// dic container
        /// </summary>
        private DictionaryMap _dictionaryMap;
        #endregion

        /// <summary>
        /// initialize object
        /// </summary>
        public void configDictionary()
        {
            if (!_dictionaryMap.Any())
            {
                loadDictionary();
            }
        }
        /// <summary>
        /// obtener un lista ordenada de scripts por ejecutar
        /// </summary>
        /// <param name="instance">instancia de la que se obterndra la lista de scripts </param>
        /// <returns></returns>
        public List<string> getInstanceScript(string instance)
        {
            // Loads lazily when the map is still empty.
            configDictionary();
            return getScripts(instance);
        }

        /// <summary>
        /// cargar el dictionarios con todos los elementos de la coleccion
        /// </summary>
        private void loadDictionary()
        {
            try
            {
                Assembly _assembly = Assembly.GetExecutingAssembly();
                // No existence check precedes the open: a missing resource gives a null stream,
                // and the StreamReader constructor then throws into the catch.
                String fileName = String.Format("{0}.ScriptsSQL.{1}", _assembly.GetName().Name, "InventoryScripts.csv");
                using (Stream stream = _assembly.GetManifestResourceStream(fileName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    // No header line; reading stops at end of stream or the first blank line.
                    string line = reader.ReadLine();
                    do
                    {
                        // Each row is order,name,instance, e.g. "2,Tables.sql,ADD_Catalogos" gives
                        // Order 2; a short row or non-numeric order aborts the load with earlier
                        // rows kept.
                        string[] parts = line.Split(',');
                        _dictionaryMap.Add(new DictionaryElement { Order = int.Parse(parts[0]), 
                                                                   SpName = parts[1], 
                                                                   Instance = parts[2] });
                        line = reader.ReadLine();

                    } while (!String.IsNullOrEmpty(line));
                }  
            }
            catch(Exception x)
            {
                ScriptApplierLog<DictionaryMapScripts>.loggerCritital(MethodBase.GetCurrentMethod().Name, x.Message , this);
            }
        }
        
        private List<String> getScripts(String instance)
        {
            // CreateDataBase.sql is dropped because ScriptApplier runs it separately against
            // Master when creating a database; equal Order values keep file order.
            return _dictionaryMap.Where(c=>c.Instance.Equals(instance, StringComparison.Ordinal) 
                                        && c.SpName != "CreateDataBase.sql")
                                 .OrderBy(c=>c.Order)
                                 .Select(c=>c.SpName)
                                 .ToList<String>();
        }
    }
}
