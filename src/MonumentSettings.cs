/*
 * Binds the user-facing monument options into the plugin's config file. The Portal Monument
 * section holds display, beam and map options plus server-side rules marked admin-only, and the
 * Multiplayer section holds shared activation. Ranged options use AcceptableValueRange, so
 * out-of-range values are clamped to the bounds. The fields stay null until Bind runs, and other
 * code reads them directly. A change to shared activation is pushed straight to the teleport list.
 */
using BepInEx.Configuration;

namespace PortalMonuments
{
    // Config bindings for the monument options (hum volume, pin size, light beam, map icons, no-map
    // mode, item filter, teleport lock, and shared activation in the Multiplayer section).
    internal static class MonumentSettings
    {
        /// <summary>
        /// Public and mutable so other classes read the Value directly; each is null until Bind has
        /// run.
        /// </summary>
        public static ConfigEntry<bool> SharedActivation;
        public static ConfigEntry<bool> AllowAllItems;
        public static ConfigEntry<bool> TeleportLock;
        public static ConfigEntry<float> AmbientVolume;
        public static ConfigEntry<float> MapPinSize;
        public static ConfigEntry<bool> Beam;
        public static ConfigEntry<float> BeamBrightness;
        public static ConfigEntry<float> BeamRange;
        public static ConfigEntry<bool> ShowOnMap;
        public static ConfigEntry<bool> NoMapMode;

        // No-map mode is on by the config option or automatically while the world has its map disabled
        // (the game's No Map world modifier).
        public static bool NoMapActive => (NoMapMode != null && NoMapMode.Value) || Game.m_noMap;

        public static void Bind(ConfigFile config)
        {
            // Default 0.3 of full volume; the allowed range is 0 to 1.
            AmbientVolume = config.Bind("Portal Monument", "AmbientVolume", 0.3f, new ConfigDescription(
                "Volume of the quiet hum heard near a Portal Monument.",
                new AcceptableValueRange<float>(0f, 1f),
                new ConfigurationManagerAttributes { DispName = "Portal Monument hum volume" }));
            // A value of 2 draws pins at twice the normal map pin size, and values are held
            // between 1 and 8.
            MapPinSize = config.Bind("Portal Monument", "MapPinSize", 2f, new ConfigDescription(
                "Size of the monument pins on the teleport map (1 = normal map pin size).",
                new AcceptableValueRange<float>(1f, 8f),
                new ConfigurationManagerAttributes { DispName = "Teleport map pin size" }));
            Beam = config.Bind("Portal Monument", "LightBeam", true, new ConfigDescription(
                "Show a column of light above Portal Monuments you haven't activated yet, so they're easier to find. It disappears once you activate the monument.",
                null, new ConfigurationManagerAttributes { DispName = "Light beam" }));
            // A multiplier from 0.2 to 2 applied to the beam's normal brightness.
            BeamBrightness = config.Bind("Portal Monument", "LightBeamBrightness", 1f, new ConfigDescription(
                "Brightness of the light beam (1 = normal). It's brighter at night and fainter during the day.",
                new AcceptableValueRange<float>(0.2f, 2f),
                new ConfigurationManagerAttributes { DispName = "Light beam brightness" }));
            // Distance in meters, 250 to 2000.
            BeamRange = config.Bind("Portal Monument", "LightBeamRange", 1000f, new ConfigDescription(
                "How far away (meters) you can see the light beams of generated monuments you haven't activated yet.",
                new AcceptableValueRange<float>(250f, 2000f),
                new ConfigurationManagerAttributes { DispName = "Light beam range" }));
            ShowOnMap = config.Bind("Portal Monument", "ShowOnMap", true, new ConfigDescription(
                "Show the monuments you've activated as small icons on the map and minimap.",
                null, new ConfigurationManagerAttributes { DispName = "Show activated monuments on the map" }));
            NoMapMode = config.Bind("Portal Monument", "NoMapMode", false, new ConfigDescription(
                "Use a list of destinations instead of the map when you use a Portal Monument, and allow renaming monuments so they're easy to find in the list. Turns on by itself when the world has no map (No Map world modifier).",
                null, new ConfigurationManagerAttributes { DispName = "No-map mode" }));
            // IsAdminOnly marks this as a server rule, together with the other admin-only entries
            // in this method.
            AllowAllItems = config.Bind("Portal Monument", "AllowAllItems", false, new ConfigDescription(
                "If enabled, players can carry every item through Portal Monuments, including ore and metals. "
                + "If disabled, the same items as with vanilla portals are blocked (except when leaving from a Grausten Portal Monument).",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, DispName = "Allow all items through monuments" }));
            TeleportLock = config.Bind("Portal Monument", "TeleportLock", true, new ConfigDescription(
                "If enabled, players can't move or act while they dissolve and reappear during a monument teleport, and take no damage until the effect is over (like vanilla portals while loading).",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, DispName = "Hold still and invulnerable while teleporting" }));

            // Only SharedActivation goes into this section; every other entry shares the Portal
            // Monument section.
            SharedActivation = config.Bind("Multiplayer", "SharedActivation", true, new ConfigDescription(
                "If enabled, a Portal Monument activated by any player can be used and teleported to by every player in the world. "
                + "If disabled, each player must activate a monument themselves before they can teleport to it.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, DispName = "Share activated monuments" }));
            // Changing the rule re-runs the list callback, so an open destination list is rebuilt
            // under the new rule.
            SharedActivation.SettingChanged += (sender, args) => MonumentTeleport.OnListReceived();
        }
    }
}
