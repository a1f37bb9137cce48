/*
 * Defines the stone and Grausten monument build pieces and their configurable hammer recipes.
 * Register binds every option into the plugin's config file, including those of MonumentSettings
 * and MonumentLocation, and defers prefab creation until vanilla prefabs exist. Build runs once
 * and clones two core prefabs into hammer pieces with an icon, a place sound and ground paint. The
 * same cores are handed to world generation. The Piece components are kept in static fields so
 * that later changes to a recipe or the DisableBuilding option can be applied to the live pieces.
 * Recipe text is parsed into requirements, and text whose entries are all invalid falls back to
 * the default recipe.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalMonuments
{
    // Registers the stone and Grausten Portal Monument build pieces on the hammer, with configurable
    // recipes and an option to disable building them.
    internal static class MonumentPiece
    {
        /// <summary>
        /// These piece prefab names also appear in MonumentRegistry.BuiltPrefabs, so player-built
        /// monuments are found by those exact names.
        /// </summary>
        public const string PieceName = "piece_portal_monument";
        public const string GraustenPieceName = "piece_portal_monument_grausten";
        private const string DefaultRecipe = "GreydwarfEye:10, Stone:10, SurtlingCore:2";
        private const string DefaultGraustenRecipe = "GreydwarfEye:10, Grausten:10, MoltenCore:2";

        private static ConfigEntry<string> _recipe;
        private static ConfigEntry<string> _graustenRecipe;
        private static ConfigEntry<bool> _disableBuilding;
        /// <summary>
        /// Null until Build runs; ApplyBuildable and ApplyRecipe return early while either is null.
        /// </summary>
        private static Piece _piece;
        private static Piece _graustenPiece;

        public static void Register()
        {
            ConfigFile config = PortalMonuments.Instance.Config;
            MonumentSettings.Bind(config);
            MonumentLocation.BindConfig(config);
            _recipe = config.Bind("Portal Monument", "Recipe", DefaultRecipe, new ConfigDescription(
                "What building a Portal Monument costs: Item:amount pairs separated by commas, using item prefab "
                + "names (for example Stone, Wood, GreydwarfEye, SurtlingCore, Coins, Iron). Unknown items are "
                + "skipped (see the BepInEx log); if none is valid, the default recipe is used. "
                + "Leave empty to make it free.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, DispName = "Build recipe" }));
            // Before Build has run, _piece is null and this does nothing; Build reads the current
            // recipe value itself when it adds the piece to the hammer.
            _recipe.SettingChanged += (s, a) => ApplyRecipe(_piece, _recipe, DefaultRecipe);
            _graustenRecipe = config.Bind("Portal Monument", "GraustenRecipe", DefaultGraustenRecipe, new ConfigDescription(
                "What building a Grausten Portal Monument costs: same format as the Portal Monument recipe "
                + "(Item:amount pairs separated by commas, item prefab names). Unknown items are skipped (see the "
                + "BepInEx log); if none is valid, the default recipe is used. Leave empty to make it free.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, DispName = "Grausten build recipe" }));
            _graustenRecipe.SettingChanged += (s, a) => ApplyRecipe(_graustenPiece, _graustenRecipe, DefaultGraustenRecipe);
            _disableBuilding = config.Bind("Portal Monument", "DisableBuilding", false, new ConfigDescription(
                "If enabled, players can't build Portal Monuments (stone or Grausten) with the hammer. Existing and generated monuments keep working.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, DispName = "Disable building Portal Monuments" }));
            _disableBuilding.SettingChanged += (s, a) => ApplyBuildable();
            // Building is deferred because it clones prefabs and looks up stone_pillar and item
            // prefabs in the prefab cache, which needs the vanilla prefabs loaded.
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        private static void Build()
        {
            // Unsubscribing first means a later raise of the event does not create the prefabs a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;

            GameObject core = MonumentCore.Create(MonumentCore.PrefabName, false);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(core, false));
            GameObject graustenCore = MonumentCore.Create(MonumentCore.GraustenPrefabName, true);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(graustenCore, false));

            // The world-generated monuments use the same cores (see MonumentLocation.cs).
            MonumentLocation.Create(core, graustenCore);

            GameObject pieceObject = CreatePiece(PieceName, core, "$piece_portal_monument", "$piece_portal_monument_description");
            GameObject graustenPieceObject = CreatePiece(GraustenPieceName, graustenCore, "$piece_portal_monument_grausten", "$piece_portal_monument_grausten_description");

            // Kept so the config change handlers can edit the registered pieces later.
            _piece = pieceObject.GetComponent<Piece>();
            _graustenPiece = graustenPieceObject.GetComponent<Piece>();
            // Applies the DisableBuilding value as it stands now; before this point the handler
            // could not reach the pieces.
            ApplyBuildable();

            // The piece's m_name and m_description hold these keys with a "$" prefix, which the
            // game's localization resolves to the texts given here.
            PortalMonuments.Localization.AddTranslation("English", new Dictionary<string, string>
            {
                { PieceName, "Portal Monument" },
                { "piece_portal_monument_description", "An ancient stone dais carved with runes. Activate it, then use it to travel to any other activated Portal Monument." },
                { GraustenPieceName, "Grausten Portal Monument" },
                { "piece_portal_monument_grausten_description", "An ancient Grausten dais carved with runes. Activate it, then use it to travel to any other activated Portal Monument. Anything can be carried through it." },
                { "portal_monument_activate", "Activate" },
                { "portal_monument_missing", "This monument no longer exists" },
                { "portal_monument_list_unavailable", "Monument list unavailable" },
                { "portal_monument_rename", "Rename" },
                { "portal_monument_list_title", "Travel to..." },
                { "portal_monument_list_hint", "Click a destination to travel  ·  Esc to close" },
                { "portal_monument_list_rename_hint", "$KEY_AltPlace + $KEY_Use on a monument to rename it" },
                { "portal_monument_list_loading", "Loading..." },
                { "portal_monument_list_empty", "No other activated monuments yet." },
            });

            // The recipe is read at this moment; any later change reaches the piece only through
            // ApplyRecipe.
            AddToHammer(pieceObject, _recipe, DefaultRecipe);
            AddToHammer(graustenPieceObject, _graustenRecipe, DefaultGraustenRecipe);
        }

        private static GameObject CreatePiece(string pieceName, GameObject core, string nameKey, string descriptionKey)
        {
            GameObject pieceObject = PrefabManager.Instance.CreateClonedPrefab(pieceName, core);
            Piece piece = pieceObject.AddComponent<Piece>();
            piece.m_name = nameKey;
            piece.m_description = descriptionKey;
            // The icon is a render of the core; falls back to the stone pillar's icon if the render fails.
            Piece pillar = PrefabManager.Cache.GetPrefab<GameObject>("stone_pillar").GetComponent<Piece>();
            // Render can return null, in which case the stone pillar's icon is used instead.
            piece.m_icon = MonumentIcon.Render(core) ?? pillar.m_icon;
            // Same place sound as the vanilla stone pillar.
            piece.m_placeEffect = pillar.m_placeEffect;
            // Placement in water is refused, and the piece can be deconstructed with the hammer.
            piece.m_noInWater = true;
            piece.m_canBeRemoved = true;

            // Paints the ground around the piece without levelling or smoothing it.
            GameObject terrainMod = new GameObject("GrassClear");
            terrainMod.transform.SetParent(pieceObject.transform, false);
            TerrainModifier modifier = terrainMod.AddComponent<TerrainModifier>();
            modifier.m_level = false;
            modifier.m_smooth = false;
            modifier.m_paintCleared = true;
            modifier.m_paintType = TerrainModifier.PaintType.Paved;
            // The paved paint covers a 2.4 m radius around the piece's origin.
            modifier.m_paintRadius = 2.4f;
            return pieceObject;
        }

        private static void AddToHammer(GameObject pieceObject, ConfigEntry<string> recipe, string defaultRecipe)
        {
            CustomPiece custom = new CustomPiece(pieceObject, false, new PieceConfig
            {
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = BuildRequirementConfigs(recipe, defaultRecipe)
            });
            PieceManager.Instance.AddPiece(custom);
        }

        // Parses a recipe config string into requirement configs, falling back to defaultRecipe when
        // text is set but none of its entries are valid.
        private static RequirementConfig[] BuildRequirementConfigs(ConfigEntry<string> recipe, string defaultRecipe)
        {
            List<RequirementConfig> result = ParseRecipe(recipe.Value, out int entries);
            // Examples: "Stone:10" gives one requirement; "Foo:5" counts one entry but yields
            // none, so the default is used; "" or " , " counts zero entries and returns an empty
            // array, making the piece free.
            if (entries > 0 && result.Count == 0)
            {
                Jotunn.Logger.LogWarning("Portal Monument recipe (" + recipe.Definition.Key
                    + "): no valid entries, using the default recipe (" + defaultRecipe + ")");
                // Whatever remains valid from the default is used; if none of its items resolve
                // either, the result is empty.
                result = ParseRecipe(defaultRecipe, out _);
            }
            return result.ToArray();
        }

        // Parses an "Item:amount, Item:amount" recipe string into requirement configs, skipping (with a
        // warning) entries whose item isn't a prefab; reports how many entries had some text.
        private static List<RequirementConfig> ParseRecipe(string text, out int entries)
        {
            List<RequirementConfig> result = new List<RequirementConfig>();
            entries = 0;
            // Blank segments are skipped without being counted, so they never trigger the default
            // fallback.
            foreach (string raw in text.Split(','))
            {
                string entry = raw.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }
                entries++;
                string[] parts = entry.Split(':');
                string itemName = parts[0].Trim();
                // An entry is accepted only with exactly one colon, a positive integer amount, and
                // a prefab that has an ItemDrop. For example, "Stone:0" and "Stone:10:2" are both
                // rejected.
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int amount) || amount <= 0
                    || PrefabManager.Cache.GetPrefab<GameObject>(itemName)?.GetComponent<ItemDrop>() == null)
                {
                    Jotunn.Logger.LogWarning("Portal Monument recipe: '" + entry + "' skipped (use Item:amount with an item prefab name)");
                    continue;
                }
                // The recover flag returns the resources when the piece is deconstructed.
                result.Add(new RequirementConfig(itemName, amount, recover: true));
            }
            return result;
        }

        // Enables or disables both monument pieces in the hammer's build menu (DisableBuilding option).
        private static void ApplyBuildable()
        {
            if (_piece == null || _graustenPiece == null)
            {
                return;
            }
            // One flag drives both pieces; refreshing the build menu makes the change show up in
            // an open hammer menu.
            _piece.m_enabled = _graustenPiece.m_enabled = !_disableBuilding.Value;
            PortalMonuments.RefreshBuildMenu();
        }

        // Replaces a piece's resources with the given recipe (used when a recipe setting changes).
        private static void ApplyRecipe(Piece piece, ConfigEntry<string> recipe, string defaultRecipe)
        {
            // Item prefabs are resolved through ObjectDB, so nothing is changed until it exists.
            if (piece == null || ObjectDB.instance == null)
            {
                return;
            }
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            foreach (RequirementConfig config in BuildRequirementConfigs(recipe, defaultRecipe))
            {
                // Items that passed the prefab-cache check but are missing from ObjectDB are
                // dropped here without a warning.
                ItemDrop item = ObjectDB.instance.GetItemPrefab(config.Item)?.GetComponent<ItemDrop>();
                if (item != null)
                {
                    requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = config.Amount, m_recover = true });
                }
            }
            // The whole resource array is replaced, so items left out of the new recipe are no
            // longer required.
            piece.m_resources = requirements.ToArray();
        }
    }
}
