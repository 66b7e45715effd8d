/*
 * Keeps the most recent log entries in memory, up to CAPACITY, and raises events when an entry is
 * added or the log is cleared. Add records any non-empty message whatever its category; IsEnabled
 * is a separate check against stored settings.
 */
using System;
using System.Collections.Generic;
using GameStruct;

namespace TordeTec
{
    public static class GameLog
    {
        public const int CAPACITY = 200;
        private static readonly List<GameLogEntry> _entries = new List<GameLogEntry>(CAPACITY);

        /// <summary>
        /// A read-only view of the live list, so it changes as entries are added.
        /// </summary>
        public static IReadOnlyList<GameLogEntry> Entries => _entries;

        public static event Action<GameLogEntry> OnLogAdded;
        public static event Action OnLogCleared;

        public static void Add(GameLogCategory category, string message, int colorIdx = -1)
        {
            // Empty messages are dropped without raising OnLogAdded.
            if (string.IsNullOrEmpty(message)) return;

            var entry = new GameLogEntry
            {
                Category = category,
                Message = message,
                ColorIdx = colorIdx,
                Time = DateTime.Now
            };

            _entries.Add(entry);
            // The 201st entry evicts the oldest one, so Count never goes above 200.
            if (_entries.Count > CAPACITY)
            {
                _entries.RemoveAt(0);
            }

            OnLogAdded?.Invoke(entry);
        }

        public static bool IsEnabled(GameLogCategory category)
        {
            var store = DataGame.Instance != null ? DataGame.Instance.clientStoredData : null;
            // With no stored settings available, every category counts as enabled.
            if (store == null) return true;
            return store.IsLogCategoryEnabled((int)category);
        }

        public static void Clear()
        {
            _entries.Clear();
            OnLogCleared?.Invoke();
        }
    }
}
