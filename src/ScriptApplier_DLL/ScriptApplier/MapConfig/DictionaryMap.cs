using ScriptApplier.MapConfig.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace ScriptApplier.MapConfig
{
    public class DictionaryMap:IList<IDictionaryElement>
    {
        /// <summary>
        /// implementacion de una interface tipo list
        /// </summary>
        private List<IDictionaryElement> _this;
        /// <summary>
        /// inicializacion de la clase
        /// </summary>
        public DictionaryMap()
        {
            _this = new List<IDictionaryElement>();
        }
        #region Miembros de IList<IDictionaryElement>
        public IDictionaryElement this[int index]
        {
            get
            {
                return _this[index];
            }
            set
            {
                _this[index] = value;
            }
        }
        #endregion
        #region Miembros de ICollection<IDictionaryElement>
        public int Count
        {
            get { return _this.Count; }
        }
        public bool IsReadOnly
        {
            get { return false; }
        }
        public void Add(IDictionaryElement item)
        {
            _this.Add(item);
        }
        public void Clear()
        {
            _this.Clear();
        }
        public bool Contains(IDictionaryElement item)
        {
            return _this.Contains(item);
        }
        public void CopyTo(IDictionaryElement[] array, int arrayIndex)
        {
            _this.CopyTo(array, arrayIndex);
        }
        #endregion
        #region Miembros de IEnumerable<IDictionaryElement>
        public IEnumerator<IDictionaryElement> GetEnumerator()
        {
            return _this.GetEnumerator();
        }
        #endregion
        #region Miembros de IEnumerable
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _this.GetEnumerator();
        }
        #endregion
        public int IndexOf(IDictionaryElement item)
        {
            return _this.IndexOf(item);
        }
        public void Insert(int index, IDictionaryElement item)
        {
            _this.Insert(index, item);
        }
        public bool Remove(IDictionaryElement item)
        {
            return _this.Remove(item);
        }
        public void RemoveAt(int index)
        {
            _this.RemoveAt(index);
        }
    }
}
