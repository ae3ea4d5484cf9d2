/*
 * Holds two strings and an integer for one dictionary entry behind IDictionaryElement, and only
 * stores what callers assign.
 */
using ScriptApplier.MapConfig.Interface;
using System;

namespace ScriptApplier.MapConfig
{
    /// <summary>
    /// clase que contiene las propiedades para cada elemento del dicionario
    /// </summary>
    public class DictionaryElement : IDictionaryElement
    {
        private String _instance;
        private String _spName;
        private int _order;
        public DictionaryElement()
        {
            // Starting at String.Empty means both string getters return non-null values until a
            // caller assigns null.
            _instance = String.Empty;
            _spName = String.Empty;
            _order = 0;
        }
        public String Instance
        {
            get { return _instance; }
            set { _instance = value; }
        }
        public String SpName
        {
            get { return _spName; }
            set { _spName = value; }
        }
        public int Order
        {
            get { return _order; }
            // Any int is stored as given, including negatives or repeats, with no range or
            // uniqueness check here.
            set { _order = value; }
        }
    }
}
