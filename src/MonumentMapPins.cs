/*
 * Keeps the minimap's pins in step with the set of found monuments. Update acts every 2 s of
 * unscaled time. It drops its pin records when the minimap instance changes and removes all pins
 * when map display is off. Otherwise it asks MonumentSync for a fresh list while its copy is
 * stale, then reconciles _pins against GetActivated: missing entries are removed, shifted ones are
 * moved and new ones are added. Pins are keyed by monument id, so each monument has at most one
 * pin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PortalMonuments
{
    /// <summary>
    ///     Map pins for the monuments the player has found, plus those activated by others when the
    ///     Shared Activation option is on.
    /// </summary>
    internal class MonumentMapPins : MonoBehaviour
    {
        private const float UpdateInterval = 2f;
        private const float RequestIntervalMapOpen = 3f;
        private const float RequestInterval = 10f;
        private const float PositionTolerance = 0.5f;

        /// <summary>
        /// Only the pins this component added, keyed by monument id; it never removes any other pin
        /// from the map.
        /// </summary>
        private readonly Dictionary<string, Minimap.PinData> _pins = new Dictionary<string, Minimap.PinData>();
        private Minimap _map;
        /// <summary>
        /// Starting at -999 makes the first request pass the interval check right away.
        /// </summary>
        private float _lastRequest = -999.0f;
        private float _nextUpdate;

        private void Update()
        {
            // Time.unscaledTime keeps this cadence running even when the game's time scale
            // changes.
            if (Time.unscaledTime < _nextUpdate)
            {
                return;
            }

            _nextUpdate = Time.unscaledTime + UpdateInterval;

            Minimap map = Minimap.instance;
            if (map != _map)
            {
                _pins.Clear(); // a new minimap destroyed the old pins with it
                _map = map;
            }

            if (map == null || Player.m_localPlayer == null)
            {
                return;
            }

            // When pins are hidden, the map's pins are cleared, but no sync request is made.
            if (!MonumentSettings.ShowOnMap.Value || MonumentSettings.NoMapActive)
            {
                RemoveAll();
                return;
            }

            AskForNewListIfNeeded(map);

            Dictionary<string, Vector3> activated = GetActivated();

            // removes and moves first
            List<string> stale = new List<string>();
            // Stale keys are collected here and removed in a second loop, because changing a
            // Dictionary while enumerating it throws.
            foreach (KeyValuePair<string, Minimap.PinData> pin in _pins)
            {
                // Entries missing from the new set are stale. Ones that shifted more than 0.5 m in
                // XZ are moved, and smaller drifts are ignored.
                if (!activated.TryGetValue(pin.Key, out Vector3 position))
                {
                    stale.Add(pin.Key);
                }
                else if (Utils.DistanceXZ(pin.Value.m_pos, position) > PositionTolerance)
                {
                    pin.Value.m_pos = position; // moved in place, without removing the pin
                }
            }

            foreach (string key in stale)
            {
                map.RemovePin(_pins[key]);
                _pins.Remove(key);
            }

            // then adds the new ones
            foreach (KeyValuePair<string, Vector3> monument in activated)
            {
                if (!_pins.ContainsKey(monument.Key))
                {
                    // Added with PinType.None and an empty label, and then given the monument
                    // sprite directly.
                    Minimap.PinData pin = map.AddPin(monument.Value, Minimap.PinType.None, "", false, false);
                    pin.m_icon = MonumentTeleport.PinSprite;
                    _pins[monument.Key] = pin;
                }
            }
        }

        private void RemoveAll()
        {
            if (_map != null)
            {
                foreach (Minimap.PinData pin in _pins.Values)
                {
                    _map.RemovePin(pin);
                }
            }

            _pins.Clear();
        }

        /// <summary>
        /// Requests are sent only while the synced list is stale, and they are throttled: every 3 s
        /// with the large map open, otherwise every 10 s.
        /// </summary>
        private void AskForNewListIfNeeded(Minimap map)
        {
            if (MonumentSync.IsCurrent)
            {
                return;
            }

            float interval = map.m_mode == Minimap.MapMode.Large ? RequestIntervalMapOpen : RequestInterval;
            if (Time.unscaledTime - _lastRequest < interval)
            {
                return;
            }

            _lastRequest = Time.unscaledTime;
            MonumentSync.Request();
        }

        /// <summary>
        ///     Found monuments shown on the large map: everything you found yourself, plus other
        ///     players' monuments when the Shared Activation option is on.
        /// </summary>
        public static Dictionary<string, Vector3> GetActivated()
        {
            // Without a synced list, only local discoveries count. With one, the list decides
            // everything. Your own ids show only if the list contains them, and their position is
            // taken from the list. Other players' entries also need Activated to be set and Shared
            // Activation to be on.
            Dictionary<string, Vector3> activated = new Dictionary<string, Vector3>();
            List<MonumentDiscovery.Entry> found = MonumentDiscovery.GetAll();
            Dictionary<string, MonumentRegistry.Info> sharedMonuments = MonumentSync.GetList();

            if (sharedMonuments == null)
            {
                foreach (MonumentDiscovery.Entry entry in found)
                {
                    activated[entry.Id] = entry.Position;
                }

                return activated;
            }

            HashSet<string> mine = new HashSet<string>();
            foreach (MonumentDiscovery.Entry entry in found)
            {
                mine.Add(entry.Id);
            }

            bool shared = MonumentSettings.SharedActivation.Value;
            foreach (KeyValuePair<string, MonumentRegistry.Info> pair in sharedMonuments)
            {
                if (mine.Contains(pair.Key) || shared && pair.Value.Activated)
                {
                    activated[pair.Key] = pair.Value.Position;
                }
            }

            return activated;
        }

        /// <summary>
        ///     Positions of the monuments you found (remembered locally), plus those activated by
        ///     others when the Shared Activation option is on.
        /// </summary>
        public static List<Vector3> GetActivatedPositions()
        {
            // Unlike GetActivated, local discoveries are always included and are not matched
            // against the synced list. Positions are not deduplicated, so a found monument that is
            // also activated in the synced list appears in both parts.
            List<Vector3> positions = new List<Vector3>();
            foreach (MonumentDiscovery.Entry entry in MonumentDiscovery.GetAll())
            {
                positions.Add(entry.Position);
            }

            Dictionary<string, MonumentRegistry.Info> sharedMonuments = MonumentSync.GetList();
            if (sharedMonuments != null && MonumentSettings.SharedActivation.Value)
            {
                foreach (MonumentRegistry.Info info in sharedMonuments.Values)
                {
                    if (info.Activated)
                    {
                        positions.Add(info.Position);
                    }
                }
            }

            return positions;
        }
    }
}
