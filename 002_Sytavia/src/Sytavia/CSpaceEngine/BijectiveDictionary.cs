using System.Collections.Generic;

namespace Sytavia.CSpaceEngine
{
    /// <summary>
    /// A one-to-one map: each key has one value and each value one key.
    /// </summary>
    public class BijectiveDictionary<K, V>
    {
        protected Dictionary<K, V> values = new Dictionary<K, V>();
        protected Dictionary<V, K> keys = new Dictionary<V, K>();

        /// <summary>
        /// Pairs key with value, dropping an earlier pair of either.
        /// </summary>
        public void setValue(K key, V value)
        {
            V oldValue;
            K oldKey;
            if (values.TryGetValue(key, out oldValue))
            {
                keys.Remove(oldValue);
            }
            if (keys.TryGetValue(value, out oldKey))
            {
                values.Remove(oldKey);
            }
            values[key] = value;
            keys[value] = key;
        }

        public bool TryGetKey(V value, out K key)
        {
            return keys.TryGetValue(value, out key);
        }
    }
}
