/*
 * Produces monument display names in two ways. Clean turns player text into a single line of at
 * most MaxLength characters without angle brackets. BiomeLabels groups monuments by the biome at
 * their position and numbers each group by distance from the world origin. NameKey is the hashed
 * ZDO key under which a name is stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalMonuments
{
    /// <summary>
    ///     Names for monuments: cleaned player text and automatic labels by biome.
    /// </summary>
    internal static class MonumentNames
    {
        /// <summary>
        /// Clean cuts longer names down to this many characters.
        /// </summary>
        public const int MaxLength = 24;

        /// <summary>
        ///     ZDO key of a monument's name.
        /// </summary>
        public static readonly int NameKey = "pm_name".GetStableHashCode();

        /// <summary>
        ///     Single line without angle brackets, trimmed to MaxLength. Empty input returns empty.
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            // Removing < and > keeps the text from forming rich-text tags, and line breaks become
            // spaces. Example: a 30-character name is cut to 24 and trimmed again, so a cut that
            // lands after a space leaves no trailing blank.
            string name = text.Replace("\n", " ").Replace("\r", " ").Replace("<", "").Replace(">", "").Trim();
            return name.Length <= MaxLength ? name : name.Substring(0, MaxLength).Trim();
        }

        /// <summary>
        ///     Automatic names by biome: "Meadows #1" ... "Meadows #N", numbered by distance from the world center.
        /// </summary>
        public static Dictionary<string, string> BiomeLabels(Dictionary<string, MonumentRegistry.Info> monuments)
        {
            Dictionary<string, string> labels = new Dictionary<string, string>();
            WorldGenerator generator = WorldGenerator.instance;
            // Without a world generator no biome can be looked up, so an empty map is returned.
            if (generator == null)
            {
                return labels;
            }

            Dictionary<Heightmap.Biome, List<KeyValuePair<string, MonumentRegistry.Info>>> byBiome =
                new Dictionary<Heightmap.Biome, List<KeyValuePair<string, MonumentRegistry.Info>>>();
            foreach (KeyValuePair<string, MonumentRegistry.Info> pair in monuments)
            {
                Heightmap.Biome biome = generator.GetBiome(pair.Value.Position);
                if (!byBiome.TryGetValue(biome, out List<KeyValuePair<string, MonumentRegistry.Info>> list))
                {
                    byBiome[biome] = list = new List<KeyValuePair<string, MonumentRegistry.Info>>();
                }

                list.Add(pair);
            }

            foreach (KeyValuePair<Heightmap.Biome, List<KeyValuePair<string, MonumentRegistry.Info>>> group in byBiome)
            {
                // Sorted by XZ distance from the origin, with ordinal id order breaking ties, so
                // the same list always gets the same numbering.
                group.Value.Sort((a, b) =>
                {
                    int byDistance = Utils.DistanceXZ(a.Value.Position, Vector3.zero)
                        .CompareTo(Utils.DistanceXZ(b.Value.Position, Vector3.zero));
                    return byDistance == 0 ? string.CompareOrdinal(a.Key, b.Key) : byDistance;
                });
                // The lower-cased biome enum name forms the localization key; for example,
                // BlackForest becomes $biome_blackforest.
                string biomeName = Localization.instance.Localize("$biome_" + group.Key.ToString().ToLower());
                for (int i = 0; i < group.Value.Count; i++)
                {
                    // Numbers start at 1, so the monument closest to the origin in each biome gets
                    // #1.
                    labels[group.Value[i].Key] = biomeName + " #" + (i + 1);
                }
            }

            return labels;
        }
    }
}
