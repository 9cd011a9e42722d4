/*
 * Passes a chosen player name from one part of the app to another: Set stores it and raises an
 * event, and Consume returns it once and clears it.
 */
using System;

namespace ScumDBTool.Services
{
    public static class SelectedPlayerNavigation
    {
        public static event Action<string>? PendingPlayerNameSet;

        public static string? PendingPlayerName { get; private set; }

        public static void Set(string playerName)
        {
            playerName = (playerName ?? "").Trim();
            // Blank or null names are ignored, so they neither overwrite a pending name nor raise
            // the event.
            if (playerName.Length == 0) return;

            PendingPlayerName = playerName;
            PendingPlayerNameSet?.Invoke(playerName);
        }

        public static string? Consume()
        {
            var v = PendingPlayerName;
            PendingPlayerName = null;
            return v;
        }
    }
}
