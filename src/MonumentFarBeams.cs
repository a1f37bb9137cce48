/*
 * Light beams over generated monuments that are too far away to be loaded. Once a second it
 * collects the planned monument positions within the beam range of the local player, leaves out
 * those the player has activated (or sees as shared) and those whose zone is loaded, since the
 * monument itself then shows its own beam. Each wanted position gets a beam of its own under a
 * root object; a beam no longer wanted fades out and is destroyed once it is gone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PortalMonuments
{
    internal class MonumentFarBeams : MonoBehaviour
    {
        private const float UpdateInterval = 1f;
        /// <summary>An activated position this close to a planned one counts as that monument.</summary>
        private const float SameMonument = 5f;

        private readonly Dictionary<Vector3, MonumentBeam> _beams = new Dictionary<Vector3, MonumentBeam>();
        private float _nextUpdate;

        private void Update()
        {
            if (Time.time < _nextUpdate) return;
            _nextUpdate = Time.time + UpdateInterval;

            HashSet<Vector3> wanted = WantedPositions();
            foreach (Vector3 position in wanted)
            {
                if (!_beams.ContainsKey(position))
                {
                    _beams[position] = CreateBeam(position);
                }
            }

            // A beam that is not wanted fades first and is destroyed only once it is gone.
            foreach (Vector3 position in new List<Vector3>(_beams.Keys))
            {
                MonumentBeam beam = _beams[position];
                if (beam == null)
                {
                    _beams.Remove(position);
                    continue;
                }
                beam.Wanted = wanted.Contains(position);
                if (beam.Gone)
                {
                    Destroy(beam.transform.parent.gameObject);
                    _beams.Remove(position);
                }
            }
        }

        private static HashSet<Vector3> WantedPositions()
        {
            var wanted = new HashSet<Vector3>();
            Player player = Player.m_localPlayer;
            ZoneSystem zoneSystem = ZoneSystem.instance;
            // Nothing to see on a dedicated server or before a player and a world exist.
            if (player == null || zoneSystem == null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                return wanted;
            }

            List<Vector3> activated = MonumentMapPins.GetActivatedPositions();
            Vector3 from = player.transform.position;
            foreach (ZoneSystem.LocationInstance instance in MonumentLocation.GetInstances(zoneSystem))
            {
                Vector3 position = instance.m_position;
                if (Utils.DistanceXZ(position, from) > MonumentSettings.BeamRange.Value) continue;
                // A spawned monument in a loaded zone has its own beam.
                if (instance.m_placed && zoneSystem.IsZoneLoaded(ZoneSystem.GetZone(position))) continue;
                if (activated.Exists(p => Utils.DistanceXZ(p, position) < SameMonument)) continue;
                wanted.Add(position);
            }
            return wanted;
        }

        private static MonumentBeam CreateBeam(Vector3 position)
        {
            var root = new GameObject("PortalMonumentFarBeam");
            root.transform.position = position;
            // The beam's materials already exist from the monument cores, so no material is passed.
            MonumentBeam.Create(root, null, Vector3.zero);
            MonumentBeam beam = root.GetComponentInChildren<MonumentBeam>(true);
            beam.Wanted = true;
            beam.gameObject.SetActive(true);
            return beam;
        }
    }
}
