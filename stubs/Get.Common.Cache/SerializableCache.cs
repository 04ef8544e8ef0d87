// Stand-in for the Get.Common.Cache assembly: a thread-safe map kept in a JSON file.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Get.Common.Cache
{
    /// <summary>
    /// Thread-safe map that loads its file when it exists and writes the whole map to it on every change
    /// </summary>
    public class SerializableCache<TKey, TValue>
    {
        private readonly string _filePath;
        private readonly ConcurrentDictionary<TKey, TValue> _map = new ConcurrentDictionary<TKey, TValue>();

        public SerializableCache(string filePath)
        {
            _filePath = filePath;
            if (File.Exists(filePath))
            {
                _map = new ConcurrentDictionary<TKey, TValue>(
                    JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(File.ReadAllText(filePath)));
            }
        }

        /// <summary>
        /// The pairs; may be enumerated while others add or delete
        /// </summary>
        public IEnumerable<KeyValuePair<TKey, TValue>> KeyValuePair => _map;

        public void AddOrUpdate(TKey key, TValue value)
        {
            _map[key] = value;
            Save();
        }

        public void Delete(TKey key)
        {
            if (_map.TryRemove(key, out _))
            {
                Save();
            }
        }

        private void Save()
        {
            lock (_map)
            {
                File.WriteAllText(_filePath, JsonConvert.SerializeObject(_map));
            }
        }
    }
}
