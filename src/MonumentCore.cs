/*
 * Builds the monument prefab in code. Create first clears the empty prefab's own mesh and collider
 * and adds a PortalMonument component. AddStonework then generates stepped rings of stones, grout
 * fills and foundation courses, collecting them through MeshBuilder into one mesh per material,
 * along with convex cylinder colliders for each tier. Create then adds a hidden pattern disc, a
 * hidden point light, a beam and a silent looping hum, and clones the ward's activation sound
 * once. The pattern material is static and shared by every prefab, so EnsureTextures only has an
 * effect after the first Create has made it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PortalMonuments
{
    internal static class MonumentCore
    {
        /// <summary>
        /// Names given to the generated prefab roots and to specific child objects.
        /// </summary>
        public const string PrefabName = "PortalMonument_Core";
        public const string GraustenPrefabName = "PortalMonument_GraustenCore";
        public const string PatternName = "FloorPattern";
        public const string LightName = "BlueGlow";
        public const string FoundationColliderName = "FoundationCollider";

        /// <summary>
        /// The dais curb row ends at this radius, which is also where the first ring's tread
        /// begins.
        /// </summary>
        private const float DaisRadius = 1.25f;
        /// <summary>
        /// Height of the centre stone's top face and of the beam's base.
        /// </summary>
        private const float DaisTop = 0.24f;

        // concentric tiers around the dais, from the inside out
        private static readonly Ring[] Rings = new Ring[] {
            new Ring(DaisRadius, 1.75f, 0.16f),
            new Ring(1.75f, FootprintRadius, 0.08f),
        };

        /// <summary>
        /// Per-channel multiplier on the plain floor tint; blue is raised most, shifting the stones
        /// slightly toward blue.
        /// </summary>
        private static readonly Color StoneColorAdjust = new Color(1.04f, 1.08f, 1.14f);

        /// <summary>
        /// Radial width of the curb row that forms the outer edge of each ring.
        /// </summary>
        private const float CurbWidth = 0.16f;
        /// <summary>
        /// Curbs stand this much above their tread; grout discs are also pulled in from the ring
        /// edge by the same amount.
        /// </summary>
        private const float CurbRaise = 0.02f;

        /// <summary>
        /// One tier of the platform: the tread spans Inner to Outer radius, and its top face sits
        /// at height Top.
        /// </summary>
        private struct Ring
        {
            public float Inner;
            public float Outer;
            public float Top;

            public Ring(float inner, float outer, float top)
            {
                Inner = inner;
                Outer = outer;
                Top = top;
            }
        }

        // centre-line course lengths on every tread
        private const float CurbLengthMin = 0.2f;
        private const float CurbLengthMax = 0.45f;
        private const float PavingLengthMin = 0.4f;
        private const float PavingLengthMax = 0.9f;
        /// <summary>
        /// Spacing between neighbouring stones along a row, and between rows that lie next to each
        /// other.
        /// </summary>
        private const float Gap = 0.025f;
        /// <summary>
        /// Tier colliders start this far below the root, so they reach slightly into the ground;
        /// curbs, the centre stone and the grout reach down as far.
        /// </summary>
        private const float Sink = 0.05f;

        // extruded foundation under the Footprint
        private const float FoundationDepth = 1f;
        private const float FoundationThickness = 0.3f;
        /// <summary>
        /// Length range for the foundation stones, used like the paving and curb ranges.
        /// </summary>
        private const float FoundationLengthMin = 0.6f;
        private const float FoundationLengthMax = 1.1f;
        /// <summary>
        /// Foundation stones use the stone colour scaled by this factor, so they come out darker.
        /// </summary>
        private const float FoundationShade = 0.8f;

        /// <summary>
        /// Chance that any given stone goes into the cracked mesh instead of the plain one.
        /// </summary>
        private const double CrackedChance = 0.2;

        // mean gray of the plain stone texture and of the grausten texture
        private const float StoneTextureGray = 0.51f;
        /// <summary>
        /// The plain tint is multiplied by 0.51 / 0.417, about 1.22, because it is applied to the
        /// darker grausten texture.
        /// </summary>
        private const float GraustenTextureGray = 0.417f;

        /// <summary>
        /// Same value as the outer radius of the last ring and of the foundation collider.
        /// </summary>
        public const float FootprintRadius = 2.3f;
        private const float LightHeight = 3.5f;
        private const float LightIntensity = 3f;
        private const float LightRange = 12f;
        private const float GlowBrightness = 5f;
        /// <summary>
        /// With linear rolloff, the hum plays at full volume within 3 units and fades to silence at
        /// 14.
        /// </summary>
        private const float HumMinDistance = 3f;
        private const float HumMaxDistance = 14f;

        /// <summary>
        /// Filled on the first Create that finds a suitable ward effect; it is shared by both
        /// prefabs and stays null when nothing is found.
        /// </summary>
        public static EffectList ActivateSound;
        /// <summary>
        /// Made once from the additive particle material and reused by every monument created
        /// afterwards.
        /// </summary>
        private static Material _patternMaterial;
        private static bool _texturesReady;

        /// <summary>
        /// Builds a complete monument prefab under the given name. When grausten is true, the
        /// monument allows all items, uses the grausten display key and keeps the untinted grausten
        /// stone colour. Otherwise the stones get the tint taken from the plain stone floor.
        /// </summary>
        public static GameObject Create(string prefabName, bool grausten)
        {
            GameObject root = PrefabManager.Instance.CreateEmptyPrefab(prefabName);
            // Removes the root's own renderer, filter and collider, so only the generated child
            // objects are drawn and collide.
            UnityEngine.Object.DestroyImmediate(root.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(root.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(root.GetComponent<Collider>());

            PortalMonument monument = root.AddComponent<PortalMonument>();
            monument.AllItemsAllowed = grausten;
            monument.DisplayNameKey = grausten ? "$piece_portal_monument_grausten" : "$piece_portal_monument";
            AddStonework(root, grausten);

            // glowing floor pattern on top of the dais, hidden until activation
            Material baseMaterial = FindAdditiveMaterial();
            // Only the first call creates the material. A grey of 0.5 times 5 gives 2.5 in every
            // channel, alpha included, for a bright additive glow.
            if (_patternMaterial == null)
            {
                _patternMaterial = new Material(baseMaterial);
                _patternMaterial.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f) * GlowBrightness);
            }
            // This is 0.015 above DaisTop, so the disc does not fight with the centre stone's top
            // face. Its 1.025 radius lies inside that stone, which ends at 1.09 minus Gap, or
            // 1.065.
            float patternY = 0.255f;
            GameObject pattern = AddMesh(root, PatternName, CreateDisc(1.025f, 64),
                _patternMaterial, new Vector3(0f, patternY, 0f), false);
            pattern.SetActive(false);

            AddBlueLight(root);
            // The beam gets the same additive source material and starts at the dais top.
            MonumentBeam.Create(root, baseMaterial, new Vector3(0f, DaisTop, 0f));
            AddAmbientSound(root);

            root.GetComponent<ZNetView>().m_distant = true;

            // The lookup runs again on a later Create if an earlier one found nothing.
            if (ActivateSound == null)
                ActivateSound = FindActivateSound();

            return root;
        }

        /// <summary>
        /// Call this after Create. It does nothing until the pattern material exists, then builds
        /// the 1024-pixel pattern texture a single time.
        /// </summary>
        public static void EnsureTextures()
        {
            if (_texturesReady || _patternMaterial == null)
                return;

            _patternMaterial.mainTexture = MonumentTextures.CreatePattern(1024);
            _texturesReady = true;
        }

        /// <summary>
        /// Lays out the platform from the centre outward: the centre stone and dais curb, then for
        /// each ring a paving row and a curb row with grout beneath, then two courses of foundation
        /// stones. Colliders are added along the way, and the five meshes are attached at the end.
        /// </summary>
        private static void AddStonework(GameObject root, bool grausten)
        {
            // Each material is a copy, so the changes made here leave the game's own grausten
            // floor material untouched.
            Material stone = new Material(FindGraustenMaterial("Grausten_mat"));
            MakeSolid(stone);
            Material cracked = new Material(FindGraustenMaterial("Grausten_Broken_mat"));
            MakeSolid(cracked);
            if (!grausten)
            {
                // The plain stone floor's tint, scaled up for the darker grausten texture.
                Color stoneMix = PrefabManager.Cache.GetPrefab<GameObject>("stone_floor_2x2")
                        .transform.Find("new/high").GetComponent<MeshRenderer>().sharedMaterial.color
                    * (StoneTextureGray / GraustenTextureGray) * StoneColorAdjust;
                // Multiplying by the float also scaled the alpha, so it is set back to 1 for an
                // opaque stone.
                stoneMix.a = 1f;
                stone.color = stoneMix;
                cracked.color = stoneMix;
            }
            // Copied after any tinting, then darkened for the joints between the stones.
            Material grout = new Material(stone);
            grout.SetColor("_Color", new Color(0.3f, 0.3f, 0.32f));

            float floorTop = DaisTop;
            // Curbs, the centre stone and the grout reach down to here, just below the ground.
            float bottom = -Sink;

            MeshBuilder plainStones = new MeshBuilder();
            MeshBuilder crackedStones = new MeshBuilder();
            MeshBuilder groutBuilder = new MeshBuilder();
            MeshBuilder centerStones = new MeshBuilder();

            // fixed seeds, so every monument gets the same stone layout
            System.Random order = new System.Random(4242);
            System.Random crack = new System.Random(777);

            // centre stone inside a curb row that forms the dais edge
            float centerRadius = 1.09f;
            centerStones.AddSectorRing(0f, centerRadius - Gap, DaisTop, bottom, 0f, Mathf.PI * 2f,
                64, order);
            AddStoneRow(plainStones, crackedStones, crack, centerRadius, DaisRadius,
                DaisTop + CurbRaise, bottom, CurbLengthMin, CurbLengthMax, order);
            AddGrout(groutBuilder, DaisRadius, floorTop);

            AddTierCollider(root, "DaisCollider", DaisRadius, floorTop);

            // For ring 0 (1.25 to 1.75, top 0.16), curbInner is 1.59. Paving fills 1.275 to 1.565
            // from 0.16 down to 0.10, and the curb fills 1.59 to 1.75 from 0.18 down to -0.05.
            for (int i = 0; i < Rings.Length; i++)
            {
                Ring ring = Rings[i];
                float curbInner = ring.Outer - CurbWidth;
                float innerEdgeFrom = ring.Inner + Gap;
                float innerEdgeTo = curbInner - Gap;

                // Paving stones are only 0.06 thick because they rest on the grout disc, whose top
                // is 0.015 below the tread.
                AddStoneRow(plainStones, crackedStones, crack, innerEdgeFrom, innerEdgeTo, ring.Top, ring.Top - 0.06f, PavingLengthMin, PavingLengthMax, order);
                AddStoneRow(plainStones, crackedStones, crack, curbInner, ring.Outer, ring.Top + CurbRaise, bottom, CurbLengthMin, CurbLengthMax, order);
                AddGrout(groutBuilder, ring.Outer, ring.Top);

                // Each collider is a full disc from the centre, so the tier colliders nest inside
                // one another, each ending at its own ring's outer edge and height.
                AddTierCollider(root, "RingCollider" + i, ring.Outer, ring.Top);
            }

            // two courses of foundation stones below the outer edge of the Footprint
            MeshBuilder foundationBuilder = new MeshBuilder();
            System.Random foundationRandom = new System.Random(1234);
            float outerFoundation = 2f;
            float foundationRow = 0.475f;
            // Row 0 runs from -0.075 down to -0.525 and row 1 from -0.55 down to -1.0, both
            // between radii 2.0 and 2.3. Bottom faces are added so the underside is closed.
            for (int i = 0; i < 2; i++)
            {
                float rowTop = bottom - i * foundationRow - Gap;
                float rowBottom = bottom - (i + 1) * foundationRow;
                // Both builder arguments are the same, so the crack roll changes nothing visible.
                // It still draws from the shared foundation stream.
                AddStoneRow(foundationBuilder, foundationBuilder, foundationRandom, outerFoundation,
                    FootprintRadius, rowTop, rowBottom, FoundationLengthMin, FoundationLengthMax, foundationRandom, true);
            }
            // grout fill behind the foundation stones
            groutBuilder.AddSectorRing(0f, outerFoundation - CurbRaise, bottom, -FoundationDepth, 0f,
                Mathf.PI * 2f, 64, null, true);
            Material foundationMat = new Material(stone);
            Color foundationColor = stone.color * FoundationShade;
            foundationColor.a = 1f;
            foundationMat.color = foundationColor;

            // A cylinder covering the foundation's depth below the tiers.
            AddFoundationCollider(root);

            // one mesh per material
            AddMesh(root, "Stones", plainStones.ToMesh("MonumentStones"), stone, Vector3.zero, true);
            AddMesh(root, "Foundation", foundationBuilder.ToMesh("MonumentFoundation"), foundationMat, Vector3.zero, true);
            AddMesh(root, "CrackedStones", crackedStones.ToMesh("MonumentCrackedStones"), cracked, Vector3.zero, true);
            AddMesh(root, "Grout", groutBuilder.ToMesh("MonumentGrout"), grout, Vector3.zero, true);
            AddMesh(root, "CenterStone", centerStones.ToMesh("MonumentCenterStone"), stone, Vector3.zero, true);
        }

        // a closed ring of stones of random length between two radii, with a gap between the stones;
        // each stone is plain or cracked at random
        private static void AddStoneRow(MeshBuilder plain, MeshBuilder cracked, System.Random crackRandom,
            float inner, float outer, float top, float bottom, float lengthMin, float lengthMax, System.Random random,
            bool bottomFace = false)
        {
            // Lengths are measured along the row's centre line. For the dais curb, 1.09 to 1.25,
            // the radius is 1.17 and the circumference about 7.351.
            float radius = (inner + outer) / 2f;
            float circumference = Mathf.PI * 2f * radius;

            List<float> lengths = new List<float>();
            float used = 0f;
            // Keeps drawing lengths until the next stone plus its gap would overshoot. The total
            // kept therefore never exceeds the circumference. If even the first stone does not
            // fit, the row stays empty.
            while (true)
            {
                float length = Mathf.Lerp(lengthMin, lengthMax, (float)random.NextDouble());
                if (used + length + Gap > circumference)
                    break;

                lengths.Add(length);
                used += length + Gap;
            }

            // The stones are stretched so the row closes with one gap after each stone.
            float growth = (circumference - lengths.Count * Gap) / lengths.Sum();
            // A random start angle keeps the joints of neighbouring rows from lining up.
            float angle = (float)random.NextDouble() * Mathf.PI * 2f;
            foreach (float length in lengths)
            {
                float angularLength = length * growth / radius;
                // One segment per 5 degrees of arc, with a minimum of two.
                int segments = Mathf.Max(2, Mathf.CeilToInt(angularLength / (Mathf.PI * 2f / 72f)));

                bool isCracked = crackRandom.NextDouble() < CrackedChance;
                (isCracked ? cracked : plain).AddSectorRing(inner, outer, top, bottom, angle, angle + angularLength,
                    segments, random, bottomFace);
                // The gap is converted to an angle at the centre radius, so it is wider on the
                // outside edge. The angles add up to exactly 2π: (sum × growth + count × Gap) /
                // radius = circumference / radius.
                angle += angularLength + Gap / radius;
            }
        }

        /// <summary>
        /// A solid disc under a tier whose top sits 0.015 below the given height, so it shows
        /// through the gaps between stones as dark joints. It stops 0.02 short of the ring's edge.
        /// </summary>
        private static void AddGrout(MeshBuilder grout, float radius, float top)
        {
            grout.AddSectorRing(0f, radius - CurbRaise, top - 0.015f, -Sink, 0f, Mathf.PI * 2f, 64, null);
        }

        /// <summary>
        /// A convex cylinder placed at -Sink with height top + Sink, so its top is level with the
        /// tier's top at the given height.
        /// </summary>
        private static void AddTierCollider(GameObject root, string name, float radius, float top)
        {
            GameObject colliderObject = new GameObject(name)
            {
                layer = LayerMask.NameToLayer("piece"),
            };
            colliderObject.transform.SetParent(root.transform, false);
            colliderObject.transform.localPosition = new Vector3(0f, -Sink, 0f);
            MeshCollider collider = colliderObject.AddComponent<MeshCollider>();
            collider.sharedMesh = CreateCylinder(radius, top + Sink, 32);
            collider.convex = true;
        }

        /// <summary>
        /// Spans from -1 up to -0.05, which meets the tier colliders, across the full footprint
        /// radius.
        /// </summary>
        private static void AddFoundationCollider(GameObject root)
        {
            GameObject colliderObject = new GameObject(FoundationColliderName)
            {
                layer = LayerMask.NameToLayer("piece"),
            };
            colliderObject.transform.SetParent(root.transform, false);
            colliderObject.transform.localPosition = new Vector3(0f, -FoundationDepth, 0f);
            MeshCollider collider = colliderObject.AddComponent<MeshCollider>();
            collider.sharedMesh = CreateCylinder(FootprintRadius, FoundationDepth - Sink, 32);
            collider.convex = true;
        }

        /// <summary>
        /// Sets the cutoff to zero and turns off alpha testing, so texture alpha cannot cut holes
        /// in the copied stone materials.
        /// </summary>
        private static void MakeSolid(Material material)
        {
            if (material.HasProperty("_Cutoff"))
                material.SetFloat("_Cutoff", 0f);
            material.DisableKeyword("_ALPHATEST_ON");
        }

        /// <summary>
        /// Returns the first material with this name on any renderer of the grausten floor piece.
        /// LINQ First throws if there is none.
        /// </summary>
        private static Material FindGraustenMaterial(string materialName)
        {
            return PrefabManager.Cache.GetPrefab<GameObject>("Piece_grausten_floor_2x2")
                .GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(r => r.sharedMaterials)
                .First(m => m != null && m.name == materialName);
        }

        /// <summary>
        /// Takes the first particle material on the wooden portal that uses the legacy additive
        /// particle shader. It throws if there is none.
        /// </summary>
        private static Material FindAdditiveMaterial()
        {
            return PrefabManager.Cache.GetPrefab<GameObject>("portal_wood")
                .GetComponentsInChildren<ParticleSystemRenderer>(true)
                .SelectMany(r => r.sharedMaterials)
                .First(m => m != null && m.shader != null
                    && m.shader.name == "Legacy Shaders/Particles/Additive");
        }

        /// <summary>
        /// Adds a child object that renders the mesh at the given local position, with shadow
        /// casting and receiving both on or both off.
        /// </summary>
        private static GameObject AddMesh(GameObject root, string name, Mesh mesh, Material material, Vector3 position, bool shadows)
        {
            GameObject meshObject = new GameObject(name);
            meshObject.transform.SetParent(root.transform, false);
            meshObject.transform.localPosition = position;
            meshObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = meshObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = shadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = shadows;
            return meshObject;
        }

        /// <summary>
        /// Collider mesh with a top cap and a side wall but no bottom cap. A convex MeshCollider
        /// builds its hull from the points anyway. With 32 segments it has 97 vertices. Because the
        /// cap and wall use separate vertices, RecalculateNormals keeps the cap normals up and the
        /// wall normals outward.
        /// </summary>
        private static Mesh CreateCylinder(float radius, float height, int segments)
        {
            // Vertices: a centre and a ring for the top cap, then a top and a bottom ring for the wall.
            Vector3[] vertices = new Vector3[1 + segments + (segments * 2)];
            List<int> triangles = new List<int>();

            vertices[0] = new Vector3(0f, height, 0f);
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                vertices[1 + i] = new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);

                triangles.Add(0);
                // Centre, next, current: this winding turns the cap face upward.
                triangles.Add(1 + ((i + 1) % segments));
                triangles.Add(1 + i);
            }

            int bottomOffset = 1 + segments;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                Vector3 rim = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                vertices[bottomOffset + i] = rim * radius + Vector3.up * height;
                vertices[bottomOffset + segments + i] = rim * radius;

                // The modulo closes the wall by joining the last quad back to the first column.
                int next = (i + 1) % segments;
                triangles.Add(bottomOffset + i);
                triangles.Add(bottomOffset + next);
                triangles.Add(bottomOffset + segments + i);
                triangles.Add(bottomOffset + next);
                triangles.Add(bottomOffset + segments + next);
                triangles.Add(bottomOffset + segments + i);
            }

            Mesh mesh = new Mesh
            {
                name = "MonumentCollider",
                vertices = vertices,
                triangles = triangles.ToArray(),
            };
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Flat disc in which each triangle has its own three vertices, so per-vertex colours can
        /// be set one triangle at a time, the layout SetSweep expects. The UVs map the disc onto
        /// the full 0–1 square, centred at 0.5.
        /// </summary>
        private static Mesh CreateDisc(float radius, int segments)
        {
            Vector3[] vertices = new Vector3[segments * 3];
            Vector2[] uvs = new Vector2[segments * 3];
            int[] triangles = new int[segments * 3];
            Vector2 center = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < segments; i++)
            {
                float angle0 = i * Mathf.PI * 2f / segments;
                float angle1 = (i + 1) * Mathf.PI * 2f / segments;
                int v = i * 3;
                vertices[v] = Vector3.zero;
                vertices[v + 1] = new Vector3(Mathf.Cos(angle0) * radius, 0f, Mathf.Sin(angle0) * radius);
                vertices[v + 2] = new Vector3(Mathf.Cos(angle1) * radius, 0f, Mathf.Sin(angle1) * radius);
                uvs[v] = center;
                uvs[v + 1] = new Vector2(Mathf.Cos(angle0), Mathf.Sin(angle0)) * 0.5f + center;
                uvs[v + 2] = new Vector2(Mathf.Cos(angle1), Mathf.Sin(angle1)) * 0.5f + center;

                triangles[v] = v;
                triangles[v + 1] = v + 2;
                triangles[v + 2] = v + 1;
            }

            Mesh mesh = new Mesh
            {
                name = "MonumentDisc",
                vertices = vertices,
                uv = uvs,
                triangles = triangles,
            };
            mesh.RecalculateNormals();
            return mesh;
        }

        // fades the triangles in from the last to the first as progress rises,
        // with softness as the width of the fading band
        public static void SetSweep(Color[] colors, float progress, float softness)
        {
            int triangleCount = colors.Length / 3;
            for (int i = 0; i < triangleCount; i++)
            {
                float sweep = (float)(triangleCount - 1 - i) / triangleCount;
                float white = Mathf.Clamp01((progress * (1f + softness) - sweep) / softness);
                Color value = new Color(white, white, white, white);
                colors[i * 3] = colors[i * 3 + 1] = colors[i * 3 + 2] = value;
            }
        }

        /// <summary>
        /// Blue point light without shadows, 3.5 above the root, with intensity 3 and range 12.
        /// </summary>
        private static void AddBlueLight(GameObject root)
        {
            GameObject lightObject = new GameObject(LightName);
            // until the monument is activated
            lightObject.SetActive(false);
            lightObject.transform.SetParent(root.transform, false);
            lightObject.transform.localPosition = new Vector3(0f, LightHeight, 0f);
            Light blueLight = lightObject.AddComponent<Light>();
            blueLight.type = LightType.Point;
            blueLight.color = new Color(0.2f, 0.5f, 1f);
            blueLight.intensity = LightIntensity;
            blueLight.range = LightRange;
            blueLight.shadows = LightShadows.None;
        }

        /// <summary>
        /// Picks the first effect prefab in the ward's activation effect that has a ZSFX anywhere
        /// beneath it. It clones that prefab, registers the clone under its own name, and wraps it
        /// in an EffectList holding only the clone. It returns null if no such prefab exists.
        /// </summary>
        private static EffectList FindActivateSound()
        {
            GameObject sfxPrefab = PrefabManager.Cache.GetPrefab<GameObject>("guard_stone")
                .GetComponent<PrivateArea>().m_activateEffect.m_effectPrefabs
                .Select(e => e.m_prefab)
                .FirstOrDefault(p => p != null && p.GetComponentInChildren<ZSFX>(true) != null);
            if (sfxPrefab == null)
                return null;

            // The full clone would also show the ward's visuals; only what carries the audio is kept.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab("PortalMonument_ActivateSfx", sfxPrefab);
            StripVisuals(clone.transform);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));

            EffectList effects = new EffectList();
            effects.m_effectPrefabs = new[]
            {
                new EffectList.EffectData
                {
                    m_prefab = clone,
                },
            };
            return effects;
        }

        // removes every child without audio and the visual components on the rest
        private static void StripVisuals(Transform t)
        {
            // Goes backwards because destroying a child shifts the indices of the ones after it. A
            // child is kept if any object beneath it has an AudioSource, and it is then stripped
            // in turn.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Transform child = t.GetChild(i);
                if (child.GetComponentInChildren<AudioSource>(true) == null)
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                else
                    StripVisuals(child);
            }
            foreach (LightFlicker flicker in t.GetComponents<LightFlicker>())
                UnityEngine.Object.DestroyImmediate(flicker);
            foreach (Light light in t.GetComponents<Light>())
                UnityEngine.Object.DestroyImmediate(light);
            foreach (ParticleSystemRenderer particles in t.GetComponents<ParticleSystemRenderer>())
                UnityEngine.Object.DestroyImmediate(particles);
            foreach (ParticleSystem particles in t.GetComponents<ParticleSystem>())
                UnityEngine.Object.DestroyImmediate(particles);
            foreach (MeshRenderer mesh in t.GetComponents<MeshRenderer>())
                UnityEngine.Object.DestroyImmediate(mesh);
            foreach (MeshFilter mesh in t.GetComponents<MeshFilter>())
                UnityEngine.Object.DestroyImmediate(mesh);
        }

        /// <summary>
        /// Copies the clip and mixer group of the ward's first AudioSource that has a clip; it
        /// throws if there is none. The hum is fully 3D, sits 1 above the root, and starts at zero
        /// volume without playing on its own.
        /// </summary>
        private static void AddAmbientSound(GameObject root)
        {
            AudioSource wardHum = PrefabManager.Cache.GetPrefab<GameObject>("guard_stone")
                .GetComponentsInChildren<AudioSource>(true).First(a => a.clip != null);

            GameObject humObject = new GameObject("AmbientHum");
            humObject.transform.SetParent(root.transform, false);
            humObject.transform.localPosition = new Vector3(0f, 1f, 0f);
            AudioSource hum = humObject.AddComponent<AudioSource>();
            hum.clip = wardHum.clip;
            hum.outputAudioMixerGroup = wardHum.outputAudioMixerGroup;
            hum.loop = true;
            hum.playOnAwake = false;
            hum.spatialBlend = 1f;
            hum.rolloffMode = AudioRolloffMode.Linear;
            hum.minDistance = HumMinDistance;
            hum.maxDistance = HumMaxDistance;
            hum.volume = 0f;
        }

        /// <summary>
        /// Collects vertices, UVs and triangles from many sectors into one mesh. Triangle indices
        /// are absolute positions in the shared vertex list.
        /// </summary>
        private class MeshBuilder
        {
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();

            /// <summary>
            /// Adds one stone-shaped annular sector: a top face, an optional bottom face, an outer
            /// wall, an inner wall when inner &gt; 0, and end faces when the angle span is less
            /// than a full circle. UVs are planar on x and z at half scale, so the texture repeats
            /// every 2 units.
            /// </summary>
            public void AddSectorRing(float inner, float outer, float top, float bottom, float angleFrom, float angleTo, int segments, System.Random random, bool bottomFace = false)
            {
                Vector3 Point(float radius, float angle, float y)
                {
                    return new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
                }

                float AngleAt(int i) => Mathf.Lerp(angleFrom, angleTo, (float)i / segments);
                // The tolerance absorbs float rounding when the span is meant to be exactly 2π. A
                // full circle keeps a seam of matching but separate first and last vertices.
                bool isFullCircle = (angleTo - angleFrom >= Mathf.PI * 2f - 0.0001f);
                int topStartIndex = _vertices.Count;
                // a random texture offset per ring, so neighbouring stones don't look alike
                Vector2 offset = random != null
                    ? new Vector2((float)random.NextDouble(), (float)random.NextDouble())
                    : Vector2.zero;

                // Steps 0 through segments each add an inner and an outer vertex, so the quad for
                // step i uses indices 2i to 2i + 3.
                for (int i = 0; i <= segments; i++)
                {
                    Vector3 innerPoint = Point(inner, AngleAt(i), top);
                    Vector3 outerPoint = Point(outer, AngleAt(i), top);
                    AddVertex(innerPoint, new Vector2(innerPoint.x, innerPoint.z) * 0.5f + offset);
                    AddVertex(outerPoint, new Vector2(outerPoint.x, outerPoint.z) * 0.5f + offset);
                }

                for (int i = 0; i < segments; i++)
                {
                    int ai = topStartIndex + (i * 2);
                    int bi = ai + 1;
                    int ci = ai + 2;
                    int di = ai + 3;

                    // This winding faces the top up; the bottom face further down uses the
                    // opposite winding.
                    AddTriangle(ai, di, bi);
                    AddTriangle(ai, ci, di);
                }

                // the lower face, wound the other way round
                if (bottomFace)
                {
                    int bottomStartIndex = _vertices.Count;
                    for (int i = 0; i <= segments; i++)
                    {
                        Vector3 innerPoint = Point(inner, AngleAt(i), bottom);
                        Vector3 outerPoint = Point(outer, AngleAt(i), bottom);
                        AddVertex(innerPoint, new Vector2(innerPoint.x, innerPoint.z) * 0.5f + offset);
                        AddVertex(outerPoint, new Vector2(outerPoint.x, outerPoint.z) * 0.5f + offset);
                    }
                    for (int i = 0; i < segments; i++)
                    {
                        int ai = bottomStartIndex + (i * 2);
                        int bi = ai + 1;
                        int ci = ai + 2;
                        int di = ai + 3;

                        AddTriangle(ai, bi, di);
                        AddTriangle(ai, di, ci);
                    }
                }

                AddWall(outer, top, bottom, segments, AngleAt, Point, offset, true);
                // A sector that starts at the centre has no inner wall to show.
                if (inner > 0f)
                {
                    AddWall(inner, top, bottom, segments, AngleAt, Point, offset, false);
                }

                if (!isFullCircle)
                {
                    AddEnd(inner, outer, top, bottom, angleFrom, Point, offset, isStart: true);
                    AddEnd(inner, outer, top, bottom, angleTo, Point, offset, isStart: false);
                }
            }

            /// <summary>
            /// Builds one curved wall from segments + 1 top and bottom vertex pairs. u is the arc
            /// length at half scale and v is the height at half scale, which keeps the texture
            /// scale close to that of the top face. facesOut picks the winding, so the outer wall
            /// faces away from the centre and the inner wall faces toward it.
            /// </summary>
            private void AddWall(float radius, float top, float bottom, int segments, Func<int, float> angleAt, Func<float, float, float, Vector3> point, Vector2 offset, bool facesOut)
            {
                int startIndex = _vertices.Count;
                for (int i = 0; i <= segments; i++)
                {
                    float u = angleAt(i) * radius * 0.5f;
                    AddVertex(point(radius, angleAt(i), top), new Vector2(u, top * 0.5f) + offset);
                    AddVertex(point(radius, angleAt(i), bottom), new Vector2(u, bottom * 0.5f) + offset);
                }

                for (int i = 0; i < segments; i++)
                {
                    int a = startIndex + (i * 2);
                    int b = a + 1;
                    int c = a + 2;
                    int d = a + 3;

                    if (facesOut)
                    {
                        AddTriangle(a, c, b);
                        AddTriangle(c, d, b);
                    }
                    else
                    {
                        AddTriangle(a, b, c);
                        AddTriangle(c, b, d);
                    }
                }
            }

            /// <summary>
            /// Flat quad across the sector at one angle. The start and end faces are wound
            /// oppositely, so each faces away from the stone.
            /// </summary>
            private void AddEnd(float inner, float outer, float top, float bottom, float angle, Func<float, float, float, Vector3> point, Vector2 offset, bool isStart)
            {
                int startIndex = _vertices.Count;
                AddVertex(point(inner, angle, top), new Vector2(inner, top) * 0.5f + offset);
                AddVertex(point(outer, angle, top), new Vector2(outer, top) * 0.5f + offset);
                AddVertex(point(outer, angle, bottom), new Vector2(outer, bottom) * 0.5f + offset);
                AddVertex(point(inner, angle, bottom), new Vector2(inner, bottom) * 0.5f + offset);

                if (isStart)
                {
                    AddTriangle(startIndex, startIndex + 1, startIndex + 2);
                    AddTriangle(startIndex, startIndex + 2, startIndex + 3);
                }
                else
                {
                    AddTriangle(startIndex, startIndex + 2, startIndex + 1);
                    AddTriangle(startIndex, startIndex + 3, startIndex + 2);
                }
            }

            private void AddVertex(Vector3 position, Vector2 uv)
            {
                _vertices.Add(position);
                _uvs.Add(uv);
            }

            private void AddTriangle(int a, int b, int c)
            {
                _triangles.Add(a);
                _triangles.Add(b);
                _triangles.Add(c);
            }

            public Mesh ToMesh(string name)
            {
                Mesh mesh = new Mesh
                {
                    name = name,
                };

                // A 16-bit index buffer can address at most 65535 vertices, so large meshes switch
                // to 32-bit indices.
                if (_vertices.Count > 65000)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }

                mesh.SetVertices(_vertices);
                mesh.SetUVs(0, _uvs);
                mesh.SetTriangles(_triangles, 0);
                // Vertices are shared only within a face, wall or end, so the recalculated normals
                // stay sharp at the stone edges.
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
