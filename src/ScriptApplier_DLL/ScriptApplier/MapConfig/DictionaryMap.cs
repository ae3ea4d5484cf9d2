/*
 * Holds an ordered, mutable collection of IDictionaryElement entries by forwarding every IList
 * member to a private List, so LINQ queries and loops over it behave exactly like a plain list.
 * Duplicates and nulls are accepted as List accepts them, and no access is synchronized.
 */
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
        private List<IDictionaryElement> _elements;
        /// <summary>
        /// inicializacion de la clase
        /// </summary>
        public DictionaryMap()
        {
            // Starts empty; the script maps treat Any() being false as not yet loaded.
            _elements = new List<IDictionaryElement>();
        }
        #region Miembros de IList<IDictionaryElement>
        /// <summary>
        /// Index must be in 0..Count-1; anything else throws from the underlying List.
        /// </summary>
        public IDictionaryElement this[int index]
        {
            get
            {
                return _elements[index];
            }
            set
            {
                _elements[index] = value;
            }
        }
        #endregion
        #region Miembros de ICollection<IDictionaryElement>
        public int Count
        {
            get { return _elements.Count; }
        }
        public bool IsReadOnly
        {
            get { return false; }
        }
        public void Add(IDictionaryElement item)
        {
            _elements.Add(item);
        }
        public void Clear()
        {
            _elements.Clear();
        }
        /// <summary>
        /// Matching uses the element type's default equality, so reference equality unless the
        /// element overrides Equals.
        /// </summary>
        public bool Contains(IDictionaryElement item)
        {
            return _elements.Contains(item);
        }
        public void CopyTo(IDictionaryElement[] array, int arrayIndex)
        {
            _elements.CopyTo(array, arrayIndex);
        }
        #endregion
        #region Miembros de IEnumerable<IDictionaryElement>
        /// <summary>
        /// The enumerator comes from the list, so adding or removing while enumerating throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<IDictionaryElement> GetEnumerator()
        {
            return _elements.GetEnumerator();
        }
        #endregion
        #region Miembros de IEnumerable
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _elements.GetEnumerator();
        }
        #endregion
        public int IndexOf(IDictionaryElement item)
        {
            return _elements.IndexOf(item);
        }
        /// <summary>
        /// Index may equal Count to append; later elements shift up by one.
        /// </summary>
        public void Insert(int index, IDictionaryElement item)
        {
            _elements.Insert(index, item);
        }
        /// <summary>
        /// Removes only the first matching entry and returns false when none matches.
        /// </summary>
        public bool Remove(IDictionaryElement item)
        {
            return _elements.Remove(item);
        }
        public void RemoveAt(int index)
        {
            _elements.RemoveAt(index);
        }
    }
}
