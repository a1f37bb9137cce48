/*
 * Records landmark finds per world as one semicolon-joined string in the local player's custom
 * data, under a key built from a fixed prefix and the world UID. Add appends an entry only when
 * IsDiscovered finds none with the same id, and GetAll parses the entries back into positions.
 * Without a local player or network instance, reads return empty and writes do nothing.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PortalMonuments
{
    // per-world discovery state, stored in the player's custom data
    internal static class MonumentDiscovery
    {
        private const string KeyPrefix = "PortalMonuments.Discovered.";

        public static bool IsDiscovered(string monumentId)
        {
            if (string.IsNullOrEmpty(monumentId)) return false;
            foreach (string entry in GetRawEntries())
                if (entry.StartsWith(monumentId + "@", System.StringComparison.Ordinal)) return true;
            return false;
        }

        // entries keep the first discovered position; two int coords plus a rounded height
        // keep the serialized string small
        public static void Add(string monumentId, Vector3 position)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || string.IsNullOrEmpty(monumentId)) return;
            // Returning early keeps the first recorded position and stops ids from repeating.
            if (IsDiscovered(monumentId)) return;

            // Example: id "a" at (12.6, 31.456, -4.4) gives "a@13,31.46,-4".
            string entry =
                monumentId + "@" +
                Mathf.RoundToInt(position.x).ToString(CultureInfo.InvariantCulture) + "," +
                position.y.ToString("0.##", CultureInfo.InvariantCulture) + "," +
                Mathf.RoundToInt(position.z).ToString(CultureInfo.InvariantCulture);

            string raw = GetRaw();
            // Only the first entry skips the ";" separator, so no empty entry is written.
            player.m_customData[GetKey()] = raw.Length == 0 ? entry : raw + ";" + entry;
        }

        public class Entry
        {
            public string Id;
            public Vector3 Position;
            /// <summary>
            /// False for two-coordinate entries, whose Position has a y of 0.
            /// </summary>
            public bool HasHeight;
        }

        public static List<Entry> GetAll()
        {
            List<Entry> result = new List<Entry>();
            foreach (string raw in GetRawEntries())
            {
                int at = raw.IndexOf('@');
                // Skips entries with no "@" or with an empty id.
                if (at <= 0) continue;
                string[] coords = raw.Substring(at + 1).Split(',');
                float[] values = new float[coords.Length];
                // Two values are read as x and z; any other count, or any value that fails to
                // parse, drops the entry.
                bool allValid = coords.Length == 2 || coords.Length == 3;
                for (int i = 0; allValid && i < coords.Length; i++)
                { allValid = float.TryParse(coords[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]); }
                if (!allValid) continue;

                bool hasHeight = coords.Length == 3;
                result.Add(new Entry
                {
                    Id = raw.Substring(0, at),
                    Position = hasHeight ? new Vector3(values[0], values[1], values[2]) : new Vector3(values[0], 0f, values[1]),
                    HasHeight = hasHeight
                });
            }
            return result;
        }

        private static string[] GetRawEntries()
        {
            return GetRaw().Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        private static string GetRaw()
        {
            Player player = Player.m_localPlayer;
            // GetKey needs ZNet.instance, so this check must come before the call to it.
            if (player == null || ZNet.instance == null) return "";
            return player.m_customData.TryGetValue(GetKey(), out string value) ? value : "";
        }

        private static string GetKey()
        {
            return KeyPrefix + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
        }
    }
}
