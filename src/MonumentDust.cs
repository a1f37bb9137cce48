/*
 * Plays a teleport effect on one coroutine in three timed phases: the character's meshes are
 * sampled into anchor points that are projected to screen pixels and released as rising dust while
 * the character glows and is hidden, then the dust keeps floating while the game reports the
 * player as teleporting, then each point is drawn back to its anchor as the character reappears.
 * Play wraps Run in Guard, so an exception is reported and the teleport callback still runs if the
 * effect had not called it yet. Run writes per-point position, size and colour arrays on a
 * DustGraphic, and OnPopulateMesh reads them on each rebuild. Active blocks a second Play and
 * makes the Harmony patch hide the game's own swirl. Cleanup, run from Run's finally, clears
 * Active, releases MonumentTeleportLock, destroys the canvas and wisps, and shows the character
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace PortalMonuments
{
    // The departure effect: a blue flash across the screen, then hundreds of round, lit blue points springing off
    // the character and drifting up the screen in different sizes and brightness, while the character glows blue
    // and vanishes.
    //
    // The arrival is this, reversed: the dust gathers back onto the character and fades into him as he
    // reappears.
    //
    // One sheet of mesh draws it all, in screen pixels. Cost is bounded by construction: a fixed point count,
    // and the sheet only rebuilds while the effect runs.
    //
    // Player.ShowTeleportAnimation is patched by HideVanillaSwirl so the vanilla swirl is not shown while the
    // effect plays.
    internal static class MonumentDust
    {
        /// <summary>
        /// Base tint for the dust, the emission glow and the screen flash; each of these blends it
        /// toward white by a different amount.
        /// </summary>
        private static readonly Color Blue = new Color(0.2f, 0.55f, 1f);

        /// <summary>
        /// Upper bound on dust points; SampleCharacter shuffles its samples and trims them to this
        /// many.
        /// </summary>
        private const int Count = 300;
        /// <summary>
        /// Point size is the character's on-screen height divided by this, clamped to
        /// MinSize..MaxSize. For example, 480 px gives 4 px, and 1080 px gives 9, which is clamped
        /// to 6.
        /// </summary>
        private const float SizeDivider = 120f;
        private const float MinSize = 2f;
        private const float MaxSize = 6f;
        private const float FlashSeconds = 0.3f;
        private const float GlowInSeconds = 0.5f;
        /// <summary>
        /// Non-burst points release between ReleaseStart and ReleaseStart + ReleaseSpread, lowest
        /// points first, so all of them are out before VanishAt.
        /// </summary>
        private const float ReleaseStart = 0.2f;
        private const float ReleaseSpread = 0.8f;
        /// <summary>
        /// Departure time at which the flash peaks and the character's renderers are hidden.
        /// </summary>
        private const float VanishAt = 1.1f;
        private const float BurstShare = 0.4f;               // share that break together the instant he goes
        /// <summary>
        /// Length of the departure phase; startTeleport is called only after it ends.
        /// </summary>
        private const float LeaveSeconds = 1.6f;
        private const float FlashRise = 0.06f;
        private const float FlashFall = 0.35f;
        private const float ScreenFlashAlpha = 0.3f;
        private const float WispRadius = 0.8f;
        private const float WispSpinSlow = 0.8f;
        private const float WispSpinFast = 2.5f;
        private const float RiseMin = 50f;                   // each point floats up at its own speed
        private const float RiseMax = 140f;
        private const float LifeMin = 0.8f;                  // and only this long before it fades out
        private const float LifeMax = 6f;
        private const float FadeOutSeconds = 0.6f;
        /// <summary>
        /// Each point spends this long travelling home in the return phase.
        /// </summary>
        private const float GatherSeconds = 1.3f;
        /// <summary>
        /// Return-phase time at which the renderers are shown and the flash peaks. The phase ends
        /// at AppearAt plus the longest of the three fades, which is 2.85 s.
        /// </summary>
        private const float AppearAt = 2.25f;
        private const float AppearFadeSeconds = 0.4f;
        private const float GlowOutSeconds = 0.6f;
        /// <summary>
        /// Also used as the rate, in world units per second, at which the wisps keep climbing after
        /// VanishAt.
        /// </summary>
        private const float GlowStrength = 1.5f;
        private const float MaxWaitSeconds = 40f;            // the longest the dust floats while the teleport runs
        private const float MaxPointDistance = 2.5f;         // a sampled point further than this from the character is left out

        /// <summary>
        /// True from Run's first step until Cleanup.
        /// </summary>
        public static bool Active { get; private set; }

        public static void Play(Player player, Func<bool> startTeleport)
        {
            if (Active)
                return;
            // Records whether the effect reached startTeleport, so the error path calls it only
            // when the effect never did.
            var teleportCalled = false;
            Func<bool> teleport = () => { teleportCalled = true; return startTeleport(); };
            PortalMonuments.Instance.StartCoroutine(Guard(Run(player, teleport), () =>
            {
                // Runs only when Guard caught an exception. The teleport is skipped if the player
                // is gone or no longer the local player.
                if (!teleportCalled && player != null && Player.m_localPlayer == player)
                    teleport(); // the effect failed before asking - the player is never left stranded by it
            }));
        }

        private static IEnumerator Run(Player player, Func<bool> startTeleport)
        {
            Active = true;
            DustLayer layer = null;
            CharacterLook look = null;       // restored unconditionally when the effect ends
            MonumentWisps wisps = null;      // destroyed unconditionally when the effect ends
            try
            {
                var renderers = new List<Renderer>();
                // SampleCharacter also fills renderers with exactly the renderers it sampled;
                // CharacterLook hides and shows only these.
                var anchors = SampleCharacter(player, renderers);
                look = new CharacterLook(player, renderers);
                wisps = new MonumentWisps(player);
                layer = DustLayer.Create();
                var graphic = layer.Graphic;
                // n is at least 1, because SampleCharacter adds a fallback anchor when nothing
                // else survives.
                var n = anchors.Count;
                graphic.Resize(n);
                // These per-point arrays run in parallel with graphic.Positions, Sizes and Colors,
                // all indexed by i.
                var velocity = new Vector2[n];
                var height = new float[n];
                var jitter = new float[n];
                var burst = new bool[n];
                var phase = new float[n];
                var rise = new float[n];
                var life = new float[n];
                var gatherFrom = new Vector2[n];
                var returnAlpha = new float[n];
                var baseColor = new Color[n];
                // Scales speeds written in 1080p pixels to the actual screen; at 2160 px high,
                // unit is 2 and every speed doubles.
                var unit = Screen.height / 1080f;
                float heightLow = float.MaxValue, heightHigh = float.MinValue;
                foreach (var anchor in anchors)
                {
                    heightLow = Mathf.Min(heightLow, anchor.World.y);
                    heightHigh = Mathf.Max(heightHigh, anchor.World.y);
                }
                var size = Mathf.Clamp(ScreenBounds(anchors).height / SizeDivider, MinSize, MaxSize);
                // Height of the highest anchor above the player's feet, at least 1, plus a fixed
                // 0.86.
                var wispTop = Mathf.Max(heightHigh - player.transform.position.y, 1f) + 0.66f + 0.2f;
                for (var i = 0; i < n; i++)
                {
                    // 0 for the lowest anchor and 1 for the highest; if all anchors share one
                    // height, every point gets 0.5.
                    height[i] = heightHigh > heightLow
                        ? Mathf.Clamp01((anchors[i].World.y - heightLow) / (heightHigh - heightLow))
                        : 0.5f;
                    jitter[i] = Random.value * 0.08f;
                    // About 40% of points are burst points, which hold until the vanish and then
                    // fly off faster.
                    burst[i] = Random.value < BurstShare;
                    phase[i] = Random.value * 10f;
                    rise[i] = Random.Range(RiseMin, RiseMax) * unit;
                    life[i] = Random.Range(LifeMin, LifeMax);
                    // Each point's colour sits up to 40% of the way from Blue toward white.
                    baseColor[i] = Color.Lerp(Blue, Color.white, Random.value * 0.4f);
                    graphic.Sizes[i] = Mathf.Round(size * Random.Range(0.8f, 1.2f));
                    graphic.Positions[i] = Project(anchors[i].World);
                    // Clear colour keeps the point undrawn until its release, because
                    // OnPopulateMesh skips near-zero alpha.
                    graphic.Colors[i] = Color.clear;
                }
                // Screen centroid of the start positions; each released point is pushed away from
                // it.
                var charCenter = Average(graphic.Positions, n);

                var t = 0f;
                while (t < LeaveSeconds)
                {
                    if (Player.m_localPlayer != player)
                        yield break; // the player died or spawned away while the effect played
                    MonumentTeleportLock.Hold(player, true);
                    var delta = Time.deltaTime;
                    var flashing = Flash(t, VanishAt);
                    // The glow climbs to 1 over GlowInSeconds and adds the flash, so it peaks at 2
                    // at VanishAt.
                    look.SetGlow(Mathf.Clamp01(t / GlowInSeconds) + flashing);
                    if (t >= VanishAt)
                        look.HideAll();
                    wisps.SetFlash(flashing);
                    graphic.ScreenFlash = ScreenFlashAlpha * flashing;
                    var held = Mathf.Max(0f, t - VanishAt);
                    // The first argument climbs from 0 to wispTop between 0.1 s and VanishAt, then
                    // grows by GlowStrength per second. The second widens to 1.8 times WispRadius
                    // as the flash falls, and the third fades in over FlashSeconds and out as the
                    // flash falls.
                    wisps.Pose(Mathf.Lerp(0f, wispTop, Ramp(0.1f, VanishAt, t)) + held * GlowStrength,
                        Mathf.Lerp(WispRadius, WispRadius * 1.8f, Ramp(VanishAt, VanishAt + FlashFall, t)),
                        Ramp(0f, FlashSeconds, t) * (1f - Ramp(VanishAt, VanishAt + FlashFall, t)),
                        Mathf.Lerp(WispSpinSlow, WispSpinFast, Ramp(0f, VanishAt, t)), // they gather slowly and spin faster into the flash
                        delta);
                    for (var i = 0; i < n; i++)
                    {
                        // Burst points release up to 0.04 s after VanishAt; others release by
                        // height. For example, height 0.5 with jitter 0.04 gives 0.2 + 0.4 + 0.04
                        // = 0.64 s.
                        var threshold = burst[i]
                            ? VanishAt + jitter[i] * 0.5f
                            : ReleaseStart + height[i] * ReleaseSpread + jitter[i];
                        var age = t - threshold;
                        if (age < 0f)
                        {
                            // Re-projected every frame, so unreleased points follow the animated
                            // character and the camera.
                            graphic.Positions[i] = Project(anchors[i].World); // flush with the character until then
                            continue;
                        }
                        // A zero velocity marks a point not yet launched; the launch velocity
                        // always has an upward part, so it is never zero again.
                        if (velocity[i] == Vector2.zero)
                        {
                            var outward = (graphic.Positions[i] - charCenter).normalized;
                            var speed = burst[i] ? Random.Range(60f, 160f) : Random.Range(10f, 40f);
                            velocity[i] = (outward * speed + Vector2.up * Random.Range(30f, 80f)) * unit;
                        }
                        Rise(ref graphic.Positions[i], ref velocity[i], rise[i], phase[i], t, unit, delta);
                        // A freshly released point starts white and eases to its own colour over
                        // 0.3 s of age; Lerp clamps past that.
                        var color = Color.Lerp(Color.white, baseColor[i], age / 0.3f);
                        graphic.Colors[i] = Twinkle(color, phase[i], t);
                    }
                    graphic.SetVerticesDirty();
                    yield return null;
                    // Time advances after the yield, so the first frame runs at t = 0.
                    t += Time.deltaTime;
                }

                // Puts the character, wisps and flash into their resting state before the teleport
                // starts, whatever the last frame left.
                look.HideAll();
                wisps.Pose(0f, 0f, 0f, 0f, 0f);
                wisps.SetFlash(0f);
                graphic.ScreenFlash = 0f;
                // The only place the teleport is started. If it returns false, the wait loop is
                // skipped and the dust gathers back at once.
                var started = startTeleport();
                var waited = 0f;
                // Also ends when the game stops reporting a teleport, or after MaxWaitSeconds.
                while (started && player != null && player.IsTeleporting() && waited < MaxWaitSeconds)
                {
                    MonumentTeleportLock.Hold(player, true);
                    look.HideAll();
                    var delta = Time.deltaTime;
                    waited += delta;
                    for (var i = 0; i < n; i++)
                    {
                        // Offsets time by LeaveSeconds, so the Perlin wander continues from where
                        // the departure phase left it.
                        Rise(ref graphic.Positions[i], ref velocity[i], rise[i], phase[i], waited + LeaveSeconds, unit, delta);
                        var color = Twinkle(baseColor[i], phase[i], waited);
                        // A point fades once waited passes its life. For example, with a life of 2
                        // s it is fully lit until 2 s and gone by 2.6 s.
                        color.a *= FloatAlpha(waited, life[i]);
                        graphic.Colors[i] = color;
                    }
                    graphic.SetVerticesDirty();
                    yield return null;
                }
                if (Player.m_localPlayer != player)
                    yield break;

                // Clamps points above the screen to just over its top edge and records how bright
                // each point starts its way back.
                StartReturn(graphic.Positions, returnAlpha, life, waited, unit);
                // Snapshot of the start positions after that clamp; each point lerps from here to
                // its anchor.
                for (var i = 0; i < n; i++)
                    gatherFrom[i] = graphic.Positions[i];
                wisps.Pose(0f, WispRadius, 0f, 0f, 0f);
                wisps.ClearTrails();
                var end = AppearAt + Mathf.Max(AppearFadeSeconds, GlowOutSeconds, FadeOutSeconds);
                t = 0f;
                while (t < end)
                {
                    if (Player.m_localPlayer != player)
                        yield break;
                    // Passes true until AppearAt and false afterwards.
                    MonumentTeleportLock.Hold(player, t < AppearAt);
                    var delta = Time.deltaTime;
                    var flashing = Flash(t, AppearAt);
                    if (t >= AppearAt)
                        look.ShowAll();
                    // The glow starts at full and fades over GlowOutSeconds after AppearAt, plus
                    // the flash.
                    look.SetGlow(1f - Ramp(AppearAt, AppearAt + GlowOutSeconds, t) + flashing);
                    wisps.SetFlash(flashing);
                    graphic.ScreenFlash = ScreenFlashAlpha * flashing;
                    wisps.Pose(Mathf.Lerp(0f, wispTop, Ramp(0.65f, AppearAt, t)),
                        Mathf.Lerp(WispRadius, WispRadius * 2.2f, Ramp(AppearAt, 2.75f, t)),
                        Ramp(0f, FlashSeconds, t) * (1f - Ramp(AppearAt, 2.75f, t)),
                        Mathf.Lerp(WispSpinFast, WispSpinSlow, Ramp(0f, AppearAt, t)), // they unravel too, spinning down as they leave
                        delta);
                    for (var i = 0; i < n; i++)
                    {
                        // Non-burst points arrive by height, so the lowest land first, at about
                        // 1.3 s. Burst points land just before AppearAt. Each point moves over the
                        // GatherSeconds before its arrival time.
                        var arrive = burst[i]
                            ? AppearAt - jitter[i] * 0.5f
                            : GatherSeconds + height[i] * 0.8f + jitter[i];
                        var progress = Ramp(arrive - GatherSeconds, arrive, t);
                        graphic.Positions[i] = Vector2.Lerp(gatherFrom[i], Project(anchors[i].World), progress);
                        var color = Twinkle(baseColor[i], phase[i], t);
                        // Fades every point out over AppearFadeSeconds once the character is
                        // visible.
                        color.a *= 1f - Mathf.Clamp01((t - AppearAt) / AppearFadeSeconds);
                        // Starts at the brightness recorded by StartReturn and reaches full over
                        // 0.3 s, so points clamped to the top edge fade in from 0.
                        color.a *= Mathf.Lerp(returnAlpha[i], 1f, Mathf.Clamp01(t / 0.3f));
                        graphic.Colors[i] = color;
                    }
                    graphic.SetVerticesDirty();
                    yield return null;
                    t += Time.deltaTime;
                }
            }
            finally
            {
                // Reached on normal completion, on each yield break, and when an exception leaves
                // MoveNext.
                Cleanup(layer, look, wisps);
            }
        }

        /// <summary>
        /// Rises from 0 to 1 over FlashRise before `at`, then falls back to 0 over FlashFall. For
        /// example, at 0.03 s before `at` it is 0.5.
        /// </summary>
        private static float Flash(float t, float at)
        {
            // one bright moment for the character, the screen and the wisps alike
            if (t < at)
                return Ramp(at - FlashRise, at, t);
            return 1f - Ramp(at, at + FlashFall, t);
        }

        /// <summary>
        /// Gives 0 before a and 1 after b, with smoothstep between; a and b must differ.
        /// </summary>
        private static float Ramp(float a, float b, float t) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - a) / (b - a)));

        /// <summary>
        /// k = 1 - e^(-1.5·dt) makes the easing independent of frame rate; at 60 fps, k is about
        /// 0.025 per frame. The sideways target is Perlin noise in the range ±30·unit px/s.
        /// </summary>
        private static void Rise(ref Vector2 position, ref Vector2 velocity, float riseSpeed, float phase,
            float time, float unit, float dt)
        {
            // each point eases towards its own speed and its own horizontal wander rather than holding one set at spawn
            var k = 1f - Mathf.Exp(-1.5f * dt);
            velocity.y = Mathf.Lerp(velocity.y, riseSpeed, k);
            velocity.x = Mathf.Lerp(velocity.x, (Mathf.PerlinNoise(phase, time * 0.5f) - 0.5f) * 60f * unit, k);
            position += velocity * dt;
        }

        /// <summary>
        /// 1 until waited reaches life, then falls linearly to 0 over FadeOutSeconds.
        /// </summary>
        private static float FloatAlpha(float waited, float life)
            => 1f - Mathf.Clamp01((waited - life) / FadeOutSeconds);

        // A point that drifted above the screen comes back from just over its top edge, faded out; the others
        // come back from where they are, as bright as they still were.
        private static void StartReturn(Vector2[] positions, float[] returnAlpha, float[] life, float waited, float unit)
        {
            // 10 reference pixels above the top of the screen.
            var stop = Screen.height + 10f * unit;
            for (var i = 0; i < positions.Length; i++)
            {
                var above = positions[i].y > stop;
                if (above)
                    positions[i].y = stop;
                returnAlpha[i] = above ? 0f : FloatAlpha(waited, life[i]);
            }
        }

        /// <summary>
        /// Screen-pixel rectangle around the projected anchors; Run uses only its height.
        /// </summary>
        private static Rect ScreenBounds(List<Anchor> anchors)
        {
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            foreach (var anchor in anchors)
            {
                var p = Project(anchor.World);
                xMin = Mathf.Min(xMin, p.x);
                xMax = Mathf.Max(xMax, p.x);
                yMin = Mathf.Min(yMin, p.y);
                yMax = Mathf.Max(yMax, p.y);
            }
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        /// <summary>
        /// Accepts nulls, because an exception can come before any of the three objects is built.
        /// </summary>
        private static void Cleanup(DustLayer layer, CharacterLook look, MonumentWisps wisps)
        {
            Active = false;
            MonumentTeleportLock.Release();
            if (layer != null)
                UnityEngine.Object.Destroy(layer.gameObject);
            wisps?.Destroy();
            look?.Restore();
        }

        /// <summary>
        /// Collects points on the enabled, active mesh renderers under the player's visual, drops
        /// those too far away or off screen, and keeps a random subset of at most Count.
        /// </summary>
        private static List<Anchor> SampleCharacter(Player player, List<Renderer> renderers)
        {
            var anchors = new List<Anchor>();
            var baked = new Mesh();
            foreach (var renderer in player.GetVisual().GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))
                    continue;
                renderers.Add(renderer);
                // BakeMesh gives the vertices in their current pose. If it throws or yields
                // nothing, points are spread along the bones instead.
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    Vector3[] vertices = null;
                    try
                    {
                        skinned.BakeMesh(baked);
                        vertices = baked.vertices;
                    }
                    catch (Exception)
                    {
                    }
                    if (vertices != null && vertices.Length != 0)
                        AddBakedVertices(anchors, renderer.transform, vertices);
                    else
                        AddBones(anchors, skinned);
                }
                else
                {
                    var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                    if (mesh == null || mesh.vertexCount == 0)
                        continue;
                    // A mesh whose vertices cannot be read is represented by random points inside
                    // its bounds box.
                    if (mesh.isReadable)
                        AddVertices(anchors, renderer.transform, mesh.vertices);
                    else
                        AddBounds(anchors, renderer.transform, mesh.bounds);
                }
            }
            UnityEngine.Object.Destroy(baked);

            // Anchors more than MaxPointDistance from a point 1 unit above the feet are dropped;
            // with a camera, so are those behind it or outside the screen.
            var middle = player.transform.position + Vector3.up;
            var camera = Utils.GetMainCamera();
            anchors.RemoveAll(anchor =>
            {
                var world = anchor.World;
                if ((world - middle).sqrMagnitude > MaxPointDistance * MaxPointDistance)
                    return true;
                if (camera == null)
                    return false;
                var screen = camera.WorldToScreenPoint(world);
                return screen.z <= 0f || screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height;
            });
            // Partial Fisher–Yates shuffle: the first min(Count, total) slots become a random
            // sample without repeats.
            for (var i = 0; i < anchors.Count && i < Count; i++)
            {
                var j = Random.Range(i, anchors.Count);
                var picked = anchors[j];
                anchors[j] = anchors[i];
                anchors[i] = picked;
            }
            if (anchors.Count > Count)
                anchors.RemoveRange(Count, anchors.Count - Count);
            if (anchors.Count == 0)
                anchors.Add(new Anchor { Part = player.transform, Local = Vector3.up });
            return anchors;
        }

        /// <summary>
        /// One point per 8 vertices, clamped to 8..400. For example, 1000 vertices give 125 points,
        /// and 40 give 8.
        /// </summary>
        private static int PointsFor(int vertexCount) => Mathf.Clamp(vertexCount / 8, 8, 400);

        /// <summary>
        /// Samples vertices with replacement, so a vertex can be picked more than once.
        /// </summary>
        private static void AddVertices(List<Anchor> list, Transform part, Vector3[] vertices)
        {
            var points = PointsFor(vertices.Length);
            for (var i = 0; i < points; i++)
                list.Add(new Anchor { Part = part, Local = vertices[Random.Range(0, vertices.Length)] });
        }

        /// <summary>
        /// Places each baked vertex using the part's position and rotation, then stores it in the
        /// part's local space, so World follows the part as it moves.
        /// </summary>
        private static void AddBakedVertices(List<Anchor> list, Transform part, Vector3[] vertices)
        {
            var points = PointsFor(vertices.Length);
            for (var i = 0; i < points; i++)
            {
                var world = part.position + part.rotation * vertices[Random.Range(0, vertices.Length)];
                list.Add(new Anchor { Part = part, Local = part.InverseTransformPoint(world) });
            }
        }

        /// <summary>
        /// Asks for points as if each bone had 30 vertices; for example, 50 bones give 187
        /// attempts. Picks that land on a missing bone or a bone with no parent are skipped, so
        /// fewer points may be added.
        /// </summary>
        private static void AddBones(List<Anchor> list, SkinnedMeshRenderer skinned)
        {
            var bones = skinned.bones;
            if (bones == null || bones.Length == 0)
                return;
            for (var i = 0; i < PointsFor(bones.Length * 30); i++)
            {
                var bone = bones[Random.Range(0, bones.Length)];
                if (bone == null || bone.parent == null)
                    continue;
                // A random spot on the segment between the bone and its parent, offset by up to
                // 0.08 units.
                var world = Vector3.Lerp(bone.position, bone.parent.position, Random.value) + Random.insideUnitSphere * 0.08f;
                list.Add(new Anchor { Part = bone, Local = bone.InverseTransformPoint(world) });
            }
        }

        /// <summary>
        /// Adds 20 points spread uniformly inside the local bounds box.
        /// </summary>
        private static void AddBounds(List<Anchor> list, Transform part, Bounds bounds)
        {
            for (var i = 0; i < 20; i++)
            {
                var local = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)));
                list.Add(new Anchor { Part = part, Local = local });
            }
        }

        private static void SetVisible(List<Renderer> renderers, bool visible)
        {
            foreach (var renderer in renderers)
                SetVisible(renderer, visible);
        }

        private static void SetVisible(Renderer renderer, bool visible)
        {
            // Writes only when the state changes; destroyed renderers are skipped.
            if (renderer != null && renderer.enabled != visible)
                renderer.enabled = visible;
        }

        /// <summary>
        /// Returns screen pixels with the origin at bottom-left, matching the dust canvas. Without
        /// a camera, it returns the screen centre.
        /// </summary>
        private static Vector2 Project(Vector3 world)
        {
            var camera = Utils.GetMainCamera();
            if (camera == null)
                return new Vector2(Screen.width, Screen.height) * 0.5f;
            var screen = camera.WorldToScreenPoint(world);
            return new Vector2(screen.x, screen.y);
        }

        /// <summary>
        /// Returns zero when n is 0 or less.
        /// </summary>
        private static Vector2 Average(Vector2[] points, int n)
        {
            var sum = Vector2.zero;
            for (var i = 0; i < n; i++)
                sum += points[i];
            if (n <= 0)
                return sum;
            return sum / n;
        }

        /// <summary>
        /// Replaces the alpha with a value that swings between 0.5 and 1; the colour's own alpha is
        /// discarded.
        /// </summary>
        private static Color Twinkle(Color color, float phase, float time)
        {
            color.a = 0.75f + 0.25f * Mathf.Sin(time * 6f + phase * 3f);
            return color;
        }

        /// <summary>
        /// A point fixed to a transform. World is recomputed on each read, so it follows animation;
        /// once the transform is destroyed, it reads the world origin.
        /// </summary>
        private struct Anchor
        {
            public Transform Part;
            public Vector3 Local;

            public Vector3 World => Part != null ? Part.TransformPoint(Local) : Vector3.zero;
        }

        private class CharacterLook
        {
            private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

            private readonly GameObject _glowTarget;
            private readonly List<Renderer> _renderers;
            private bool _glowing;

            public CharacterLook(Player player, List<Renderer> renderers)
            {
                Component target = player.GetComponent<VisEquipment>();
                // The cast compares the reference only, skipping Unity's overloaded null check.
                if ((object)target == null)
                    target = player;
                _glowTarget = target.gameObject;
                _renderers = renderers;
            }

            public void HideAll() => SetVisible(_renderers, false);

            public void ShowAll() => SetVisible(_renderers, true);

            /// <summary>
            /// Above 0.001 it sets the emission to Blue × glow × GlowStrength; for example, glow 2
            /// gives Blue × 3. At or below that, it resets the value only if it had set one.
            /// </summary>
            public void SetGlow(float glow)
            {
                if (_glowTarget == null)
                    return;
                if (glow > 0.001f)
                {
                    MaterialMan.instance.SetValue(_glowTarget, EmissionColor, Blue * (glow * GlowStrength), false);
                    _glowing = true;
                    return;
                }
                if (_glowing)
                {
                    MaterialMan.instance.ResetValue(_glowTarget, EmissionColor);
                    _glowing = false;
                }
            }

            public void Restore()
            {
                SetVisible(_renderers, true);
                SetGlow(0f);
            }
        }

        /// <summary>
        /// All dust objects hang under one root, so destroying the root in Cleanup removes the
        /// canvas and the graphic together.
        /// </summary>
        private class DustLayer : MonoBehaviour
        {
            public DustGraphic Graphic;

            public static DustLayer Create()
            {
                var root = new GameObject("PortalMonumentsDust");
                // Keeps the dust alive across a scene load during travel.
                DontDestroyOnLoad(root);
                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Draws above overlay canvases with a lower sorting order.
                canvas.sortingOrder = 10000;
                var dust = new GameObject("Dust", typeof(RectTransform));
                dust.transform.SetParent(root.transform, false);
                var rect = (RectTransform)dust.transform;
                // Bottom-left anchoring with the screen's size makes local units equal screen
                // pixels, as Project returns them. The size is taken once, at creation.
                rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(Screen.width, Screen.height);
                var layer = root.AddComponent<DustLayer>();
                layer.Graphic = dust.AddComponent<DustGraphic>();
                // The dust never catches clicks or pointer events.
                layer.Graphic.raycastTarget = false;
                return layer;
            }
        }

        /// <summary>
        /// Run owns and writes these arrays each frame; the UI reads them whenever SetVerticesDirty
        /// triggers a rebuild.
        /// </summary>
        private class DustGraphic : MaskableGraphic
        {
            public float ScreenFlash;
            public Vector2[] Positions = new Vector2[0];
            public float[] Sizes = new float[0];
            public Color[] Colors = new Color[0];

            public void Resize(int n)
            {
                Positions = new Vector2[n];
                Sizes = new float[n];
                Colors = new Color[n];
            }

            protected override void OnPopulateMesh(VertexHelper vh)
            {
                // Rebuilds the whole mesh each time: first the flash quad, so the dust draws over
                // it, then one square per visible point.
                vh.Clear();
                if (ScreenFlash > 0.001f)
                {
                    var flash = Color.Lerp(Blue, Color.white, 0.7f);
                    flash.a = ScreenFlash;
                    AddQuad(vh, 0f, 0f, Screen.width, Screen.height, flash);
                }
                for (var i = 0; i < Positions.Length; i++)
                {
                    // This is how unreleased points, which have a clear colour, and fully faded
                    // points stay undrawn.
                    if (Colors[i].a <= 0.01f)
                        continue;
                    // Rounding to whole pixels keeps the squares sharp.
                    var x = Mathf.Round(Positions[i].x);
                    var y = Mathf.Round(Positions[i].y);
                    var half = Sizes[i] * 0.5f;
                    AddQuad(vh, x - half, y - half, x + half, y + half, Colors[i]);
                }
            }

            /// <summary>
            /// Four corners and two triangles make one solid square.
            /// </summary>
            private static void AddQuad(VertexHelper vh, float x0, float y0, float x1, float y1, Color color)
            {
                var start = vh.currentVertCount;
                vh.AddVert(new Vector3(x0, y0), color, Vector4.zero);
                vh.AddVert(new Vector3(x0, y1), color, Vector4.zero);
                vh.AddVert(new Vector3(x1, y1), color, Vector4.zero);
                vh.AddVert(new Vector3(x1, y0), color, Vector4.zero);
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 2, start + 3, start);
            }
        }

        [HarmonyPatch(typeof(Player), "ShowTeleportAnimation")]
        private static class HideVanillaSwirl
        {
            /// <summary>
            /// Overrides the game's answer to false while the effect is active.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (Active)
                    __result = false;
            }
        }

        /// <summary>
        /// Steps the effect by hand, because C# does not allow a yield return inside a try that has
        /// a catch. On an exception it reports it, runs onError once, and stops.
        /// </summary>
        private static IEnumerator Guard(IEnumerator effect, Action onError)
        {
            while (true)
            {
                var more = false;
                var failed = false;
                try
                {
                    more = effect.MoveNext();
                }
                catch (Exception e)
                {
                    MonumentTeleport.ReportError("playing the teleport effect", e);
                    failed = true;
                }
                if (failed)
                {
                    onError();
                    yield break;
                }
                if (!more)
                    yield break;
                // Passes the effect's own yield value on, so Unity waits exactly as the effect
                // asked.
                yield return effect.Current;
            }
        }
    }
}
