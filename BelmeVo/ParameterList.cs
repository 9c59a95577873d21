/*
 * Wraps a Dictionary of string keys to TextObject values behind IDictionary with looser rules:
 * reading a missing key inserts and returns TextObject.Empty, Add overwrites instead of throwing,
 * and Update reports whether a value changed. Device keeps its typed properties in such a list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BelmeVo
{
    [Serializable]
    public class ParameterList : IDictionary<string, TextObject>
    {
        private readonly Dictionary<string, TextObject> parameter_list;

        public ParameterList()
        {
            parameter_list = new Dictionary<string, TextObject>();
        }
        
        public ParameterList(ParameterList copy)
        {
            parameter_list = new Dictionary<string, TextObject>(copy);
        }

        #region IDictionary<string, TextObject>
        public int Count
        {
            get
            {
                return parameter_list.Count;
            }
        }

        public TextObject this[String key]
        {
            get
            {
                // A read of a missing key stores TextObject.Empty, so Count grows and the key
                // shows up in enumeration; probe with ContainsKey or TryGetValue instead.
                if (!parameter_list.ContainsKey(key))
                {
                    parameter_list[key] = TextObject.Empty;
                }
                    
                return parameter_list[key];
            }

            set
            {
                parameter_list[key] = value;
            }
        }

        public bool Update(String key, TextObject value)
        {
            // True when the key is new or the stored value differs by TextObject's != operator;
            // the value is stored either way.
            bool updatedValue = (!parameter_list.ContainsKey(key) || parameter_list[key] != value);

            parameter_list[key] = value;

            return updatedValue;
        }

        public bool ContainsKey(String key)
        {
            return parameter_list.ContainsKey(key);
        }

        public void Add(String key, TextObject value)
        {
            // Unlike Dictionary.Add, a duplicate key overwrites instead of throwing, and the pair
            // overload below does the same.
            parameter_list[key] = value;
        }

        public ICollection<String> Keys
        {
            get
            {
                return parameter_list.Keys;
            }
        }

        public bool Remove(String key)
        {
            return parameter_list.Remove(key);
        }

        public bool TryGetValue(String key, out TextObject value)
        {
            return parameter_list.TryGetValue(key, out value);
        }


        public ICollection<TextObject> Values
        {
            get
            {
                return parameter_list.Values;
            }
        }
        #endregion

        #region ICollection<KeyValuePair<String, TextObject>>
        public void Add(KeyValuePair<String, TextObject> item)
        {
            parameter_list[item.Key] = item.Value;
        }

        public void Clear()
        {
            parameter_list.Clear();
        }

        public bool Contains(KeyValuePair<String, TextObject> item)
        {
            // A pair matches only when the key exists and the values are equal by TextObject's ==.
            return parameter_list.ContainsKey(item.Key) && parameter_list[item.Key] == item.Value;
        }

        public void CopyTo(KeyValuePair<String, TextObject>[] array, int arrayIndex)
        {
            foreach (KeyValuePair<String, TextObject> p in parameter_list)
            {
                // No space check comes first, so an array too short fails partway with some
                // entries already copied.
                array[arrayIndex++] = p;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public bool Remove(KeyValuePair<String, TextObject> item)
        {
            // Removes only when both key and value match; otherwise the short-circuit stops before
            // Remove.
            return parameter_list.ContainsKey(item.Key) && parameter_list[item.Key] == item.Value && parameter_list.Remove(item.Key);
        }
        #endregion

        #region IEnumerable
        public IEnumerator<KeyValuePair<String, TextObject>> GetEnumerator()
        {
            return parameter_list.GetEnumerator();
        }
        #endregion

        #region IEnumerable
        IEnumerator IEnumerable.GetEnumerator()
        {
            return parameter_list.GetEnumerator();
        }
        #endregion
    }
}
