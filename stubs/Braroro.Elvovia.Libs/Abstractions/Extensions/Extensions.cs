// Stands in for the maker's library Braroro.Elvovia.TC.Libs.Abstractions.Extensions.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Braroro.Elvovia.Libs.Serialization;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    public static class Extensions
    {
        public static T Do<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }

        /// <summary>
        /// An object as JSON; a stopwatch as its elapsed time.
        /// </summary>
        public static string ToStringLog(this object value) => value is Stopwatch stopwatch ? stopwatch.Elapsed.ToString() : new TextJsonSerializer().Serialize(value);

        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;

        public static void Invoke(this Action action, out Stopwatch stopwatch)
        {
            stopwatch = Stopwatch.StartNew();
            action();
            stopwatch.Stop();
        }

        public static T Invoke<T>(this Func<T> func, out Stopwatch stopwatch)
        {
            stopwatch = Stopwatch.StartNew();
            var result = func();
            stopwatch.Stop();
            return result;
        }

        /// <summary>
        /// Compares current with source by id: a source item not in current is inserted, an item in
        /// both is updated with the source item, a current item not in source is deleted.
        /// </summary>
        public static (int total, int share, int insert, int delete) Synchronize<T>(this IEnumerable<T> current, IEnumerable<T> source,
            Func<T, string> getId, Action<T> insert, Action<T, T> update, Action<T> delete)
        {
            var currentById = current.ToDictionary(getId, StringComparer.OrdinalIgnoreCase);
            var sourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int total = 0, share = 0, inserted = 0;
            foreach (var item in source)
            {
                total++;
                sourceIds.Add(getId(item));
                if (currentById.TryGetValue(getId(item), out var currentItem))
                {
                    share++;
                    update(item, currentItem);
                }
                else
                {
                    inserted++;
                    insert(item);
                }
            }

            var deleted = currentById.Where(e => !sourceIds.Contains(e.Key)).Select(e => e.Value).ToList();
            deleted.ForEach(delete);
            return (total, share, inserted, deleted.Count);
        }
    }
}
