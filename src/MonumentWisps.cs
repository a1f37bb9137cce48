/*
 * Builds the blue swirl and flash shown around the player during a monument teleport. The first
 * construction searches the loaded prefabs for a wisp, copies it once, strips it down to its
 * visuals and recolours it blue, and later swirls reuse that cached copy. Each instance makes
 * eight copies and a point light, and they stay invisible until Pose and SetFlash are called. Pose
 * must then be called every frame to move the copies along two opposite strands climbing the
 * player's axis. Destroy removes the copies and the light.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalMonuments
{
    /// A swirl of blue wisps around the player during the teleport. A vanilla wisp is borrowed for
    /// the shape and its colours are moved onto blue's axis, keeping its own brightness.
    internal class MonumentWisps
    {
        /// <summary>
        /// Eight wisps divided by four per strand gives two strands, index 0 to 3 on the first and
        /// 4 to 7 on the second.
        /// </summary>
        private const int PerStrand = 4;

        /// Spacing between the wisps of one strand, in meters of travel along the world axis.
        public const float Spacing = 0.22f;
        /// <summary>
        /// Turns of twist per metre of height, so wisps lower on a strand trail behind the lead one
        /// around the axis.
        /// </summary>
        private const float TurnsPerMeter = 0.9f;
        private const float WispScale = 0.35f;
        private const float WispLightScale = 0.5f;
        /// <summary>
        /// Peak flash intensity, reached when SetFlash gets a strength of 1.
        /// </summary>
        private const float FlashIntensity = 6f;
        private const float FlashRange = 8f;
        private const float FlashHeight = 1.2f;
        /// <summary>
        /// Cap in seconds on the template's trail lengths, so a trail fades within 0.3 s of the
        /// wisp passing.
        /// </summary>
        private const float MaxTrailSeconds = 0.3f;

        /// <summary>
        /// Every recoloured colour is this one scaled by the original colour's brightest channel.
        /// </summary>
        private static readonly Color Tint = new Color(0.45f, 0.75f, 1f);
        private static readonly string[] ColorProperties =
            { "_Color", "_TintColor", "_MainColor", "_BaseColor", "_EmissionColor" };
        private const string PreferredWisp = "LuredFaderEmber";

        /// <summary>
        /// Cached stripped and tinted copy shared by all swirls; it stays null if the search found
        /// no wisp.
        /// </summary>
        private static GameObject _template;
        /// <summary>
        /// Set before the first search, so a failed search is not repeated for later swirls.
        /// </summary>
        private static bool _searched;

        private readonly Transform _player;
        private readonly List<Transform> _wisps = new List<Transform>();
        private readonly List<Light> _lights = new List<Light>();
        private readonly List<TrailRenderer> _trails = new List<TrailRenderer>();
        private readonly List<ParticleSystem> _particles = new List<ParticleSystem>();
        /// <summary>
        /// Target intensity for each entry of _lights at the same index, already halved by
        /// WispLightScale.
        /// </summary>
        private readonly List<float> _lightIntensity = new List<float>();
        private readonly Light _flash;
        /// <summary>
        /// Accumulated rotation around the axis in radians, carried across Pose calls.
        /// </summary>
        private float _spin;

        public MonumentWisps(Player player)
        {
            _player = player.transform;

            GameObject template = GetTemplate();
            if (template != null)
            {
                // Scale starts at zero so the copy stays invisible until the first Pose sets a
                // size.
                for (int i = 0; i < 8; i++)
                {
                    GameObject instance = UnityEngine.Object.Instantiate(template);
                    instance.transform.localScale = Vector3.zero;
                    _wisps.Add(instance.transform);
                    foreach (Light light in instance.GetComponentsInChildren<Light>())
                    {
                        _lights.Add(light);
                        // Stored per light so Pose can scale intensity by visibility without
                        // losing the original.
                        _lightIntensity.Add(light.intensity * WispLightScale);
                    }
                    _trails.AddRange(instance.GetComponentsInChildren<TrailRenderer>());
                    _particles.AddRange(instance.GetComponentsInChildren<ParticleSystem>());
                }
            }

            var flashObject = new GameObject("PortalMonumentsFlash");
            _flash = flashObject.AddComponent<Light>();
            _flash.type = LightType.Point;
            _flash.color = Color.Lerp(Tint, Color.white, 0.4f);
            _flash.range = FlashRange;
            _flash.intensity = 0f;
            _flash.enabled = false;
        }

        /// Poses every wisp on a strand reaching from the player up to the world axis, endlessly
        /// climbing it as one rotating column of strands.
        /// <param name="lead">Metres of travel: one wisp sits at it, the rest spread out below.</param>
        /// <param name="radius">Distance from the axis, metres.</param>
        /// <param name="visibility">Fade in and out at either end of the swirl.</param>
        /// <param name="spinSpeed">Turns per second around the axis.</param>
        public void Pose(float lead, float radius, float visibility, float spinSpeed, float dt)
        {
            // Turns per second become radians this frame, so a spinSpeed of 1 completes a full
            // circle each second.
            _spin += spinSpeed * Mathf.PI * 2f * dt;

            Vector3 center = _player.position;
            for (int i = 0; i < _wisps.Count; i++)
            {
                Transform wisp = _wisps[i];
                if (wisp == null) continue;
                // Wisps fill strands in order, so index 5 is strand 1, position 1.
                int strand = i / PerStrand;
                int position = i % PerStrand;

                // Each position is 0.22 m below the one before it, so with lead 1.0 the four wisps
                // sit at 1.0, 0.78, 0.56 and 0.34 m.
                float height = lead - position * Spacing;
                // Strand 1 is offset by π, half a turn, so the two strands face each other across
                // the player. At 0.56 m the twist term is about −3.17 rad, so that wisp sits
                // roughly half a turn behind the one at height zero.
                float angle = _spin + strand * Mathf.PI - height * TurnsPerMeter * Mathf.PI * 2f;
                // never dip into the player's feet: a wisp that far down reads as standing on them
                wisp.position = center + new Vector3(Mathf.Cos(angle) * radius, Mathf.Max(height, 0.1f), Mathf.Sin(angle) * radius);
                // Visibility 0 shrinks the wisp to nothing and 1 gives full scale 0.35. Particle
                // systems use hierarchy scaling, so their particles shrink with it.
                wisp.localScale = Vector3.one * (WispScale * visibility);
            }

            for (int i = 0; i < _lights.Count; i++)
            {
                if (_lights[i] != null) _lights[i].intensity = _lightIntensity[i] * visibility;
            }
            foreach (TrailRenderer trail in _trails)
            {
                // Trails stop emitting near zero visibility so a fading wisp doesn't leave fresh
                // streaks.
                if (trail != null) trail.emitting = visibility > 0.05f;
            }
        }

        /// Trails keep their old path for a moment, which smears a fresh swirl diagonally across
        /// the screen when it's spawned mid-flight. Clear them after moving the wisps.
        public void ClearTrails()
        {
            foreach (TrailRenderer trail in _trails)
            {
                if (trail != null) trail.Clear();
            }
            foreach (ParticleSystem particles in _particles)
            {
                if (particles != null) particles.Clear();
            }
        }

        /// A bright blast of blue around the player, fading as the portal arrives.
        public void SetFlash(float strength)
        {
            if (_flash == null) return;
            // Placed 1.2 m above the player's position each call, so the flash follows the player.
            _flash.transform.position = _player.position + Vector3.up * FlashHeight;
            _flash.intensity = strength * FlashIntensity;
            // Strength 1 gives intensity 6. The light switches off below 0.001, so it is not left
            // enabled at zero intensity.
            _flash.enabled = strength > 0.001f;
        }

        public void Destroy()
        {
            foreach (Transform wisp in _wisps)
            {
                if (wisp != null) UnityEngine.Object.Destroy(wisp.gameObject);
            }
            _wisps.Clear();
            if (_flash != null) UnityEngine.Object.Destroy(_flash.gameObject);
        }

        /// The wisp is taken from a vanilla prefab that spawns wisps, preferring the named one.
        /// Only the wisp itself is copied, never the spawner's whole prefab.
        private static GameObject GetTemplate()
        {
            // Later calls return the cached template, or null if the first search failed.
            if (_searched) return _template;
            _searched = true;

            GameObject source = null;
            if (ZNetScene.instance != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    WispSpawner spawner = prefab != null ? prefab.GetComponentInChildren<WispSpawner>(true) : null;
                    if (spawner == null || spawner.m_wispPrefab == null) continue;
                    // The first spawner found is used unless a later one carries the preferred
                    // wisp. Once that wisp is chosen, other spawners don't replace it.
                    if (source == null || spawner.m_wispPrefab.name == PreferredWisp)
                    {
                        source = spawner.m_wispPrefab;
                    }
                }
            }
            if (source == null)
            {
                Jotunn.Logger.LogWarning("Wisps: couldn't find a vanilla wisp, the teleport effect plays without wisps");
                return null;
            }

            var holder = new GameObject("PortalMonumentsWispTemplate");
            // The holder is inactive and survives scene loads, so the template under it stays
            // hidden and is not destroyed with the world.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _template = UnityEngine.Object.Instantiate(source, holder.transform);
            _template.name = "PortalMonumentsWisp";

            // Stripping comes before tinting, so only the remaining visual components are
            // recoloured.
            Strip(_template);
            TintBlue(_template);
            return _template;
        }

        /// Leaves only the visuals: scripts, joints, colliders, audio and rigidbodies are removed.
        private static void Strip(GameObject go)
        {
            // Two passes over a freshly fetched list, walked backwards, give any behaviour that
            // survived the first pass a second attempt.
            for (int pass = 0; pass < 2; pass++)
            {
                MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = behaviours.Length - 1; i >= 0; i--)
                {
                    // Billboard is what keeps the sparks facing the camera. Everything else goes.
                    if (behaviours[i] != null && !(behaviours[i] is Billboard))
                    {
                        UnityEngine.Object.DestroyImmediate(behaviours[i]);
                    }
                }
            }
            foreach (Component component in go.GetComponentsInChildren<Component>(true))
            {
                // Removes physics and sound from the visual copy, so the wisps neither collide
                // with anything nor play the source's audio.
                if (component is Joint || component is Collider || component is AudioSource)
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
            foreach (Rigidbody rigidbody in go.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rigidbody);
            }
        }

        /// Moves every colour in every particle system, trail, light and material a wisp uses onto
        /// blue's axis.
        private static void TintBlue(GameObject go)
        {
            // Start colours, colour over lifetime, colour by speed and particle trails are all
            // recoloured. The optional modules change only when enabled.
            foreach (ParticleSystem particles in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.startColor = TintGradient(main.startColor);
                // a trail behind a wisp needs to stay where it was put, not drag through its host
                // system's motion
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // Hierarchy scaling lets the localScale set in Pose grow and shrink the particles.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                ParticleSystem.ColorOverLifetimeModule overLifetime = particles.colorOverLifetime;
                if (overLifetime.enabled) overLifetime.color = TintGradient(overLifetime.color);
                ParticleSystem.ColorBySpeedModule bySpeed = particles.colorBySpeed;
                if (bySpeed.enabled) bySpeed.color = TintGradient(bySpeed.color);
                ParticleSystem.TrailModule trails = particles.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = TintGradient(trails.colorOverLifetime);
                    trails.colorOverTrail = TintGradient(trails.colorOverTrail);
                }
            }
            foreach (TrailRenderer trail in go.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.colorGradient = TintGradient(trail.colorGradient);
                // Shortens long trails to 0.3 s and leaves shorter ones unchanged.
                trail.time = Mathf.Min(trail.time, MaxTrailSeconds);
            }
            // lights carry no renderer, so the material tinting below passes over them
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                light.color = Tint;
            }
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Only the listed colour properties a material actually has are changed. The
                // others are left as they are.
                foreach (Material material in renderer.materials)
                {
                    foreach (string property in ColorProperties)
                    {
                        if (material.HasProperty(property)) material.SetColor(property, TintColor(material.GetColor(property)));
                    }
                }
            }
        }

        private static ParticleSystem.MinMaxGradient TintGradient(ParticleSystem.MinMaxGradient gradient)
        {
            // Rebuilds the gradient in its own mode with each colour passed through TintColor.
            switch (gradient.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(TintColor(gradient.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(TintColor(gradient.colorMin), TintColor(gradient.colorMax));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(TintGradient(gradient.gradientMin), TintGradient(gradient.gradientMax));
                default:
                    // Covers the remaining gradient-based modes, so the original mode is copied
                    // back onto the rebuilt value.
                    return new ParticleSystem.MinMaxGradient(TintGradient(gradient.gradient)) { mode = gradient.mode };
            }
        }

        private static Gradient TintGradient(Gradient gradient)
        {
            // A missing gradient stays missing rather than being replaced.
            if (gradient == null) return null;
            GradientColorKey[] keys = gradient.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = TintColor(keys[i].color);
            var tinted = new Gradient { mode = gradient.mode };
            // Only the colour keys are tinted. Alpha keys and blend mode carry over, so fades keep
            // their timing.
            tinted.SetKeys(keys, gradient.alphaKeys);
            return tinted;
        }

        private static Color TintColor(Color color)
        {
            // Brightness is the largest channel, so (0.4, 0.2, 0.1) becomes (0.18, 0.3, 0.4) and a
            // pure white becomes the full tint. Alpha is kept.
            float brightness = color.maxColorComponent;
            return new Color(Tint.r * brightness, Tint.g * brightness, Tint.b * brightness, color.a);
        }
    }
}
