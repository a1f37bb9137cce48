/*
 * Lets the player pick a destination while standing at a monument, then teleports there. Open
 * stores the current monument and checks the carried items. It then shows either pins on the large
 * map or a button list, filled from the synced monument list or, when that list is stale, from the
 * last known list while a new one is requested; the list callbacks refresh or close the view as
 * answers arrive. A pin click or a list button goes through TryTeleport, which checks the list and
 * the items again, leaves selection mode and plays the dust before TeleportTo. The Harmony patches
 * and the LateUpdate component read MapOpen and _targets, and switching the map out of Large mode
 * closes everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace PortalMonuments
{
    // Teleport to a known monument: the large map shows a pin for each destination,
    // or, when no map is available, a button list is shown instead.
    //
    // Before the teleport starts, the chosen monument is checked against the
    // server's list, so a stale entry can not send the player away.
    internal static class MonumentTeleport
    {
        /// <summary>
        /// Added to the target height, so a stored y of 30 puts the player at 30.5.
        /// </summary>
        private const float ArrivalHeight = 0.5f;

        private static bool _active;           // a minimap mode or the map list is up
        private static bool _listMode;         // the button list is shown instead of the map
        private static string _currentId;      // the monument the player is standing in
        /// <summary>
        /// Stored before CanTravel in Open, so the check in TryTeleport later uses the same
        /// allowance.
        /// </summary>
        private static bool _sourceAllowsAll;  // the monument itself allows all items

        /// <summary>
        /// Maps each pin added here to its monument id; its keys decide which pins are clicked,
        /// pulsed and kept visible, and they are the only pins RemoveOurPins deletes.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, string> _targets = new Dictionary<Minimap.PinData, string>();

        /// <summary>
        /// Private Minimap members reached by reflection: the click prefix uses them to turn the
        /// pointer into a world point and to read the game's pin pick radius, and the other code
        /// uses them to walk every pin on the map.
        /// </summary>
        private static readonly MethodInfo ScreenToWorldPoint = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly MethodInfo PinInteractRadius = AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        private static Sprite _pinSprite;
        /// <summary>
        /// Built on first use and then cached; the Unity null check also rebuilds it if the sprite
        /// object was destroyed.
        /// </summary>
        public static Sprite PinSprite => _pinSprite != null ? _pinSprite : (_pinSprite = MonumentTextures.CreatePinSprite(false, 256));

        /// <summary>
        /// True only for the large-map view, so the patches stay inactive in list mode and when
        /// nothing is open.
        /// </summary>
        private static bool MapOpen => _active && !_listMode;

        // A known monument was picked, on one of the two maps.
        public static void Open(string currentId, bool allItemsAllowed)
        {
            // Without a minimap nothing opens, not even the list.
            var minimap = Minimap.instance;
            if (minimap == null)
            {
                return;
            }
            // Set before CanTravel because CanTravel reads it; a refusal leaves any earlier view
            // as it was and shows the item message.
            bool earlierAllowsAll = _sourceAllowsAll;
            _sourceAllowsAll = allItemsAllowed;
            if (Player.m_localPlayer != null && !CanTravel(Player.m_localPlayer))
            {
                _sourceAllowsAll = earlierAllowsAll;
                return;
            }

            // Clears any earlier view and its pins first, so opening twice never stacks pins.
            Close();
            _currentId = currentId;
            _active = true;
            // Read on every open, so a change to this setting applies from the next open.
            _listMode = MonumentSettings.NoMapActive;

            // With a current list the view fills at once; otherwise the map stays without pins and
            // the list shows the last known entries until OnListReceived rebuilds them.
            if (MonumentSync.IsCurrent)
            {
                Refresh();
            }
            else
            {
                if (_listMode)
                {
                    RefreshList();
                } // show the known list until the new one came
                MonumentSync.Request();
            }

            if (!_listMode)
            {
                // Because _active is already set, the SetMapMode postfix sees MapOpen with Large
                // mode and does not close the view.
                minimap.SetMapMode(Minimap.MapMode.Large);
            }
        }

        // The button list is closed by escape or the map key.
        public static void CloseList()
        {
            // Does nothing in map mode, where closing goes through SetMapMode.
            if (_listMode)
            {
                Close();
            }
        }

        /// <summary>
        /// Ignored while nothing is open; otherwise the view is rebuilt from whatever list arrived,
        /// even an older one.
        /// </summary>
        public static void OnListReceived()
        {
            if (!_active)
            {
                return;
            }
            Refresh();
            if (!MonumentSync.IsCurrent)
            {
                MonumentSync.Request();
            } // an older answer: ask again
        }

        /// <summary>
        /// Asks for a new list only while a view is open; the shown entries stay until the new list
        /// comes.
        /// </summary>
        public static void OnListOutdated()
        {
            if (_active)
            {
                MonumentSync.Request();
            }
        }

        /// <summary>
        /// With no list at all, the list view closes and the player is told; in map mode the map
        /// stays open without pins.
        /// </summary>
        public static void OnListUnavailable()
        {
            if (!_active)
            {
                return;
            }
            if (MonumentSync.GetList() != null)
            {
                Refresh(); // the old list is better than silence
                return;
            }
            if (_listMode)
            {
                Close();
            }
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$portal_monument_list_unavailable");
            }
        }

        private static void Refresh()
        {
            if (_listMode)
            {
                RefreshList();
            }
            else
            {
                RefreshPins();
            }
        }

        // The monuments the player may travel to: found, or activated when activation is shared.
        private static IEnumerable<KeyValuePair<string, MonumentRegistry.Info>> Destinations(Dictionary<string, MonumentRegistry.Info> monuments)
        {
            // Discovered ids go into a set, so each monument needs only a quick lookup; the method
            // yields lazily, so this runs when the caller starts iterating.
            var discovered = new HashSet<string>();
            foreach (var entry in MonumentDiscovery.GetAll())
            {
                discovered.Add(entry.Id);
            }
            bool shared = MonumentSettings.SharedActivation.Value;
            foreach (var pair in monuments)
            {
                // The monument the player stands at is never offered.
                if (pair.Key == _currentId)
                {
                    continue;
                }
                // With shared activation off, an activated but undiscovered monument is left out;
                // with it on, that monument is offered.
                if (discovered.Contains(pair.Key) || (shared && pair.Value.Activated))
                {
                    yield return pair;
                }
            }
        }

        // Without a map, the choices are listed as buttons, sorted by label.
        private static void RefreshList()
        {
            var monuments = MonumentSync.GetList();
            if (monuments == null)
            {
                MonumentListUI.Show(null, null);
                return;
            }

            var biomes = MonumentNames.BiomeLabels(monuments);
            var entries = new List<MonumentListUI.Entry>();
            foreach (var pair in Destinations(monuments))
            {
                biomes.TryGetValue(pair.Key, out string biome);
                string name = MonumentSync.GetName(pair.Key);
                // A non-empty name becomes the label with the biome as subtitle; otherwise the
                // biome is the label, or "?" when the biome is missing too.
                entries.Add(new MonumentListUI.Entry
                {
                    Id = pair.Key,
                    Position = pair.Value.Position,
                    Label = name.Length > 0 ? name : biome ?? "?",
                    Subtitle = name.Length > 0 ? biome : null
                });
            }
            // Labels Swamp, Plains #10 and Plains #9 end up in the order Plains #9, Plains #10,
            // Swamp.
            entries.Sort((a, b) => CompareLabels(a.Label, b.Label));
            // Each button passes its id and position to TryTeleport, which checks them again
            // against the list.
            MonumentListUI.Show(entries, entry => TryTeleport(entry.Id, entry.Position));
        }

        // "Plains #9" belongs with "Plains #10": compare a trailing number as such.
        private static int CompareLabels(string a, string b)
        {
            SplitNumber(a, out string textA, out int numberA);
            SplitNumber(b, out string textB, out int numberB);
            // Text compares by culture and ignores case; the numbers only break a tie.
            int text = string.Compare(textA, textB, StringComparison.CurrentCultureIgnoreCase);
            return text != 0 ? text : numberA.CompareTo(numberB);
        }

        private static void SplitNumber(string label, out string text, out int number)
        {
            // "Plains #10" splits at index 6 into "Plains" and 10; "Plains" or "Plains #x" keeps
            // the whole label with number 0, and a label that starts with " #" is not split
            // because split must be above zero.
            int split = label.LastIndexOf(" #", StringComparison.Ordinal);
            if (split > 0 && int.TryParse(label.Substring(split + 2), out number))
            {
                text = label.Substring(0, split);
                return;
            }
            text = label;
            number = 0;
        }

        // Teleport pins on the large map, only for the destinations of this monument
        // (unknown monuments are not pinned).
        private static void RefreshPins()
        {
            // Old pins go first, so a refresh replaces them and does not add more.
            RemoveOurPins();

            var monuments = MonumentSync.GetList();
            if (monuments == null || Minimap.instance == null)
            {
                return;
            }

            foreach (var pair in Destinations(monuments))
            {
                // Added with an empty name, neither saved nor checked; the icon is then replaced
                // by the shared pin sprite.
                Minimap.PinData pin = Minimap.instance.AddPin(pair.Value.Position, Minimap.PinType.Icon4, "", false, false);
                pin.m_icon = PinSprite;
                // Keyed by the pin object itself, which the click and update code compare against.
                _targets[pin] = pair.Key;
            }
        }

        private static void RemoveOurPins()
        {
            if (Minimap.instance != null)
            {
                // Every pin is taken off the map before the dictionary is cleared; without a
                // minimap only the dictionary is cleared.
                foreach (var pin in _targets.Keys)
                {
                    Minimap.instance.RemovePin(pin);
                }
            }
            _targets.Clear();
        }

        private static void SetPinShown(Minimap.PinData pin, bool shown)
        {
            // Changes the active state only when it differs, since this runs every frame from
            // LateUpdate.
            if (pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf != shown)
            {
                pin.m_uiElement.gameObject.SetActive(shown);
            }
            GameObject name = pin.m_NamePinData?.PinNameGameObject;
            // A name is hidden with its pin, but showing the pin again does not turn the name back
            // on.
            if (!shown && name != null)
            {
                name.SetActive(false);
            }
        }

        private static void Close()
        {
            // Read before the flags drop, because MapOpen is false afterwards and the hidden
            // markers would stay hidden.
            bool wasOpen = MapOpen;
            _active = false;
            _listMode = false;
            RemoveOurPins();
            MonumentListUI.Hide();
            if (wasOpen && Minimap.instance != null)
            {
                // Every map pin is shown again, also those that were never hidden.
                foreach (var pin in MapPins(Minimap.instance))
                {
                    SetPinShown(pin, true); // the other markers come back
                }
            }
        }

        // The items carried may forbid the teleport: tell the player.
        private static bool CanTravel(Player player)
        {
            // Passes true when either the setting or the source monument allows all items.
            if (player.IsTeleportable(MonumentSettings.AllowAllItems.Value || _sourceAllowsAll))
            {
                return true;
            }
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }

        // Leave target selection: the list closes, the large map goes back to the small one.
        private static void EndTeleportMode()
        {
            // In map mode this only switches to the small map; the SetMapMode postfix then calls
            // Close.
            if (_listMode)
            {
                Close();
                return;
            }
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }

        /// <summary>
        /// Logs the whole exception and shows its type and throwing method, such as
        /// "InvalidOperationException in Minimap.SetMapMode", or "?" when the method is unknown.
        /// </summary>
        public static void ReportError(string step, Exception e)
        {
            Jotunn.Logger.LogError($"Error while {step} (skipped, the teleport goes on): {e}");
            var site = e.TargetSite;
            string cause = site == null ? "?" : site.DeclaringType != null ? $"{site.DeclaringType.FullName}.{site.Name}" : site.Name;
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"Portal Monuments: error while {step}\n{e.GetType().Name} in {cause}");
            }
        }

        private static void TryTeleport(string id, Vector3 position)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            var monuments = MonumentSync.GetList();
            // An id no longer in the synced list stops here with a message and leaves the view
            // open.
            if (monuments == null || !monuments.ContainsKey(id))
            {
                player.Message(MessageHud.MessageType.Center, "$portal_monument_missing");
                return;
            }
            // The items are checked again when the choice is made; a refusal still ends the
            // selection.
            if (!CanTravel(player))
            {
                EndTeleportMode();
                return;
            }
            // A failure while closing is only reported, so the teleport still goes on.
            try
            {
                EndTeleportMode();
            }
            catch (Exception e)
            {
                ReportError("closing the map", e);
            }
            // Taken now, so the player arrives facing the way they faced when choosing.
            Quaternion rotation = player.transform.rotation;
            // The teleport starts from the callback given to MonumentDust.Play, at the target
            // raised by ArrivalHeight.
            MonumentDust.Play(player, () => StartTeleport(player, position + Vector3.up * ArrivalHeight, rotation));
        }

        private static bool StartTeleport(Player player, Vector3 position, Quaternion rotation)
        {
            // A false result means the game refused the request; it is logged and shown to the
            // player.
            if (player.TeleportTo(position, rotation, false))
            {
                return true;
            }
            Jotunn.Logger.LogWarning($"The game refused the teleport to {position} (cooldown, already teleporting, or another mod)");
            player.Message(MessageHud.MessageType.Center, "Teleport was blocked");
            return false;
        }

        // Only our pins are clickable on the map; the other markers, except the player
        // icon, are hidden while our map is up.
        internal class ShowOnlyOurPins : MonoBehaviour
        {
            /// <summary>
            /// Hides the markers again on every frame while the map is open, so markers that show
            /// up during that time are hidden too.
            /// </summary>
            private void LateUpdate()
            {
                if (!MonumentTeleport.MapOpen || Minimap.instance == null)
                {
                    return;
                }
                foreach (var pin in MapPins(Minimap.instance))
                {
                    if (!MonumentTeleport._targets.ContainsKey(pin) && pin.m_type != Minimap.PinType.Player)
                    {
                        SetPinShown(pin, false);
                    }
                }

                // Our pins pulse around the configured size.
                float size = MonumentSettings.MapPinSize.Value * (1f + PulseAmount * Mathf.Sin(Time.unscaledTime * PulseSpeed));
                // With a size setting of 1, the scale swings between 0.94 and 1.06, one cycle
                // about every 2.1 seconds (2π/3); unscaled time keeps the pulse running when the
                // time scale is zero.
                foreach (var pin in MonumentTeleport._targets.Keys)
                {
                    if (pin.m_uiElement != null)
                    {
                        pin.m_uiElement.localScale = new Vector3(size, size, 1f);
                    }
                }
            }
        }

        /// <summary>
        /// The relative swing of the pin pulse and its speed in radians per second.
        /// </summary>
        private const float PulseAmount = 0.06f;
        private const float PulseSpeed = 3f;

        // A double click would add a pin at the cursor.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapDblClick))]
        private static class BlockDoubleClick
        {
            /// <summary>
            /// Returning false skips the game's method while the map view is open.
            /// </summary>
            private static bool Prefix()
            {
                return !MonumentTeleport.MapOpen;
            }
        }

        // And the right click would remove the pin without a word.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePinUnderPointer))]
        private static class BlockRightClick
        {
            private static bool Prefix()
            {
                return !MonumentTeleport.MapOpen;
            }
        }

        // While our map is up, only our pins answer the click.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
        private static class ClickPin
        {
            private static bool Prefix(Minimap __instance)
            {
                if (!MonumentTeleport.MapOpen)
                {
                    return true;
                }

                // Reflection returns boxed values, which these casts unbox.
                Vector3 world = (Vector3)ScreenToWorldPoint.Invoke(__instance, new object[] { ZInput.pointerPosition });
                // The click radius grows with the marker size.
                float radius = (float)PinInteractRadius.Invoke(__instance, null)
                               * Mathf.Max(1f, MonumentSettings.MapPinSize.Value * 0.6f);

                // The nearest target pin, not the nearest pin.
                Minimap.PinData nearest = null;
                // Only pins closer than the radius count: a base radius r and a size of 2.5 give r
                // × max(1, 1.5) = 1.5r, and sizes below about 1.67 keep r.
                float nearestDistance = radius;
                foreach (var pin in MonumentTeleport._targets)
                {
                    float distance = Utils.DistanceXZ(world, pin.Key.m_pos);
                    if (distance < nearestDistance)
                    {
                        nearest = pin.Key;
                        nearestDistance = distance;
                    }
                }
                if (nearest == null)
                {
                    return true; // elsewhere on the map: move the map
                }
                // Returning false keeps the game from handling the click.
                MonumentTeleport.TryTeleport(MonumentTeleport._targets[nearest], nearest.m_pos);
                return false;
            }
        }

        // Closing the map any other way (map key, escape) must not leave our pins behind.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
        private static class EndOnMapClose
        {
            private static void Postfix(Minimap __instance)
            {
                // Any mode but Large ends the view, including the small map set by
                // EndTeleportMode.
                if (MonumentTeleport.MapOpen && __instance.m_mode != Minimap.MapMode.Large)
                {
                    MonumentTeleport.Close();
                }
            }
        }
    }
}
