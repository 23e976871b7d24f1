using System.Collections.Generic;

namespace System.Collections.Concurrent
{
    /// <summary>
    /// Iterates concurrent dictionaries for the link layer; kept in System.Collections.Concurrent so
    /// the extensions apply wherever the dictionaries are used.
    /// </summary>
    static class ConcurrentDictionaryExtensions
    {
        /// <summary>
        /// 對每個鍵值對執行動作
        /// </summary>
        /// <param name="action">動作</param>
        public static void ForEach<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, Action<KeyValuePair<TKey, TValue>> action)
        {
            // Enumerating a ConcurrentDictionary is safe while connections are added or removed;
            // it sees a moment's contents rather than throwing.
            foreach (var pair in dictionary)
            {
                action(pair);
            }
        }
    }
}
