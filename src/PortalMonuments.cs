/*
 * Plugin entry point: binds the admin-only option that disables vanilla portals, registers the
 * monument piece, sync, commands and map components, and applies every Harmony patch in the
 * assembly. Two patches act on that option. One hides portal pieces whenever a piece table
 * updates, and the other refuses portal placement. The option's change event rebuilds the local
 * player's piece list, so the build menu follows the setting at once.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PortalMonuments
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class PortalMonuments : BaseUnityPlugin
    {
        public const string PluginGUID = "com.portalmonuments";
        public const string PluginName = "Portal Monuments";
        public const string PluginVersion = "1.1.1";

        public static PortalMonuments Instance { get; private set; }
        public static ConfigEntry<bool> DisablePortals;
        /// <summary>
        /// Created once when the class is first used.
        /// </summary>
        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        private void Awake()
        {
            Instance = this;
            Jotunn.Logger.LogInfo($"{PluginName} {PluginVersion} loaded");

            // Admin-only, so the server's value decides for every player; defaults to true.
            DisablePortals = Config.Bind("Portals", "DisablePortals", true, new ConfigDescription(
                "If enabled, players can't craft or place vanilla portals. Existing portals keep working.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, DispName = "Disable Vanilla Portals" }));
            DisablePortals.SettingChanged += (_, __) => RefreshBuildMenu();

            MonumentPiece.Register();
            MonumentSync.Register();
            MonumentCommands.Register();
            gameObject.AddComponent<MonumentFarBeams>();
            gameObject.AddComponent<MonumentMapPins>();
            gameObject.AddComponent<MonumentTeleport.ShowOnlyOurPins>();
            new Harmony(PluginGUID).PatchAll();
        }

        // A settings change doesn't reach the open build menu on its own, so the player's list of
        // available pieces is rebuilt directly.
        internal static void RefreshBuildMenu()
        {
            if (Player.m_localPlayer != null)
            {
                // The method is private to Player, so it is found and invoked by reflection.
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(Player.m_localPlayer, null);
            }
        }
    }

    internal static class PortalPatches
    {
        private static bool IsPortal(Piece piece)
        {
            // Any piece carrying a TeleportWorld counts as a portal, whether it comes from the
            // game or another mod.
            return piece != null && piece.GetComponent<TeleportWorld>() != null;
        }

        /// Keeps portals from showing up in the build menu while "Disable Vanilla Portals" is on,
        /// both vanilla and modded portal pieces. The piece's m_enabled flag is flipped right before the
        /// menu is filled: anything this patch set off is turned back on the moment the setting goes off.
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class HidePortalsInBuildMenu
        {
            /// <summary>
            /// Holds only the pieces this patch switched off, so a piece disabled for some other
            /// reason is never switched back on.
            /// </summary>
            private static readonly System.Collections.Generic.HashSet<Piece> _disabledByUs = new System.Collections.Generic.HashSet<Piece>();

            private static void Prefix(PieceTable __instance)
            {
                bool disable = PortalMonuments.DisablePortals.Value;
                foreach (GameObject recipe in __instance.m_pieces)
                {
                    Piece piece = recipe.GetComponent<Piece>();
                    if (!IsPortal(piece)) continue;
                    // Turning the option back on skips pieces that are already disabled, so they
                    // are not recorded as switched off here.
                    if (disable && piece.m_enabled)
                    {
                        piece.m_enabled = false;
                        _disabledByUs.Add(piece);
                    }
                    else if (!disable && _disabledByUs.Remove(piece))
                    {
                        piece.m_enabled = true;
                    }
                }
            }
        }

        /// Belt and braces for portals that got past the build menu.
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class BlockPortalPlacement
        {
            /// <summary>
            /// Returning false skips the game's placement and shows a message instead.
            /// </summary>
            private static bool Prefix(Player __instance, Piece piece)
            {
                if (PortalMonuments.DisablePortals.Value && IsPortal(piece))
                {
                    __instance.Message(MessageHud.MessageType.Center, "Portals are disabled on this server");
                    return false;
                }
                return true;
            }
        }
    }
}
