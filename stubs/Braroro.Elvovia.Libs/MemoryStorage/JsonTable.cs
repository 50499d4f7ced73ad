// Stands in for the maker's library Braroro.Elvovia.TC.Libs.MemoryStorage: a table kept as one JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Braroro.Elvovia.Libs.Serialization;

namespace Braroro.Elvovia.TC.Libs.MemoryStorage
{
    public interface IMemoryStorageTypedProvider<T>
    {
        int Count { get; }

        T Get(string key);

        bool Exists(string key);

        IEnumerable<T> GetAll();

        void Set(T value);

        void Set(IEnumerable<T> values, int? bulkSize, Action<int, int, int> progress);

        void Delete(T value);

        void Delete(string key);

        void DeleteAll();
    }

    public class DuplicateKeyException : Exception
    {
        public DuplicateKeyException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The table folder/Name.json, a JSON array read on every call and replaced whole on every
    /// write, so that several processes share it. Keys and the optional unique index ignore case.
    /// </summary>
    public class JsonTable<T> : IMemoryStorageTypedProvider<T> where T : class
    {
        private static readonly JsonSerializerOptions FileOptions = new JsonSerializerOptions(TextJsonSerializer.Options) { WriteIndented = true };
        private readonly object sync = new object();
        private readonly string path;
        private readonly Func<T, string> getKey;
        private readonly Func<T, string> getUnique;

        public JsonTable(string folder, string name, Func<T, string> getKey, Func<T, string> getUnique = null)
        {
            path = System.IO.Path.Combine(folder, name + ".json");
            this.getKey = getKey;
            this.getUnique = getUnique;
        }

        public int Count => Read().Count;

        /// <summary>
        /// Finds by key, then by the unique index.
        /// </summary>
        public T Get(string key)
        {
            var all = Read();
            return key == null ? null : all.Find(e => Same(getKey(e), key)) ?? all.Find(e => getUnique != null && Same(getUnique(e), key));
        }

        public bool Exists(string key) => Read().Exists(e => Same(getKey(e), key));

        public IEnumerable<T> GetAll() => Read();

        public void Set(T value) => Set(new[] { value }, null, null);

        /// <summary>
        /// Writes bulkSize values at a time and reports (batch, done, total) after each write.
        /// </summary>
        public void Set(IEnumerable<T> values, int? bulkSize, Action<int, int, int> progress)
        {
            var items = values.ToList();
            var size = bulkSize > 0 ? bulkSize.Value : Math.Max(items.Count, 1);
            for (int done = 0, batch = 1; done < items.Count; batch++)
            {
                var chunk = items.Skip(done).Take(size).ToList();
                Change(all => chunk.ForEach(item => Upsert(all, item)));
                done += chunk.Count;
                progress?.Invoke(batch, done, items.Count);
            }
        }

        public void Delete(T value) => Delete(getKey(value));

        public void Delete(string key) => Change(all => all.RemoveAll(e => Same(getKey(e), key)));

        public void DeleteAll() => Change(all => all.Clear());

        private void Upsert(List<T> all, T item)
        {
            var unique = getUnique?.Invoke(item);
            var owner = unique == null ? null : all.Find(e => Same(getUnique(e), unique) && !Same(getKey(e), getKey(item)));
            if (owner != null)
            {
                throw new DuplicateKeyException($"Unique index duplicate key {unique} of {getKey(item)}: it is used by {getKey(owner)}");
            }

            var index = all.FindIndex(e => Same(getKey(e), getKey(item)));
            if (index < 0)
            {
                all.Add(item);
            }
            else
            {
                all[index] = item;
            }
        }

        private void Change(Action<List<T>> change)
        {
            lock (sync)
            {
                var all = Read();
                change(all);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
                var temp = $"{path}.{Guid.NewGuid():N}.tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(all, FileOptions));
                File.Move(temp, path, true);
            }
        }

        private List<T> Read() => File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), FileOptions) : new List<T>();

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
