/*
 * Builds and animates a glowing beam over a monument. Create assembles an inactive object tree
 * with a generated column mesh, a mote particle system and this component, and every beam shares
 * one mesh and two materials. Awake runs once the object is activated: it finds those children by name
 * and copies the mesh so this beam can edit it alone. Each LateUpdate moves a fade level toward
 * the Wanted state and the beam setting, scales the column by camera distance, rewrites vertex
 * alphas by viewing angle and pushes tint and texture scroll through a property block. Gone tells
 * the owner when the beam is fully faded and its motes have drained.
 */
using System;
using UnityEngine;

namespace PortalMonuments
{
    /// <summary>
    /// Child object holding the monument's sky-piercing beam: a tall, slowly pulsing column with an inner light
    /// core plus white motes drifting up from its base.
    /// </summary>
    internal class MonumentBeam : MonoBehaviour
    {
        /// <summary>
        /// Create and AddMotes name the children with these constants and Awake finds them by the
        /// same names, so a rename must stay consistent or Transform.Find returns null.
        /// </summary>
        private const string ColumnName = "Column";
        private const string MotesName = "Motes";

        // Dimensions. The column is one mesh: several quad-strip layers of different radius with a vertical
        // brightness profile. Its shading comes from the vertex alphas, set per frame by UpdateFacing as a function
        // of the angle to the camera.
        private const float Height = 70f;         // max height at the crown (m above the monument origin)
        /// <summary>
        /// With 20 segments each ring has 21 vertices; the extra one sits at angle 2π with u equal
        /// to StreakAround, so the texture wraps around the column without jumping from 2 back to
        /// 0.
        /// </summary>
        private const int Segments = 20;          // points around each ring (the last duplicates the first to close the seams)
        private const float StreakAround = 2f;    // texture streak count around a full circle
        private const float StreakRepeat = 8f;    // height (m) over which the texture repeats once
        /// <summary>
        /// Subtracted from the texture's vertical offset each second: 0.12 UV units per second,
        /// times StreakRepeat's 8 m per unit, makes the streaks climb about 0.96 m per second.
        /// </summary>
        private const float StreakSpeed = 0.12f;  // texture scroll speed, bottom to top
        private static readonly Color Pale = new Color(0.75f, 0.85f, 1f); // pale blue-white (additive, so darks = transparent)

        // Brightness is a multiplier on the material color. Times are 0-1.
        private const float PulseSeconds = 4f;       // brightness cycle length
        private const float PulseAmount = 0.12f;     // brightness pulse amplitude
        private const float NightStrength = 1f;      // color multiplier at midnight
        private const float DayStrength = 0.75f;     // color multiplier at midday
        private const float Intensity = 1.5f;        // global brightness knob (soft glow)
        private const float NearDistance = 80f;      // camera distance at which the column starts widening
        private const float MaxDistanceScale = 10f;  // upper limit of that widening
        private const float DistanceBrightening = 0.5f; // extra intensity fraction per unit of widening
        private const float MaxBrighteningScale = 3f;   // widening beyond which the beam gets no brighter
        private const float CloseFadeStart = 7f;     // distance from the camera (m) within which the beam starts to fade
        private const float CloseFadeEnd = 2f;        // distance at which the beam is faded most.
        private const float CloseStrength = 0.35f;   // strength of the beam when the camera is right beside it
        private const float FadeInSeconds = 1f;      // time for the beam to fade in
        private const float FadeOutSeconds = 2.5f;   // time for the beam to fade out

        // Shared by every monument so they needn't each keep materials and textures alive.
        private static Material _columnMaterial;
        private static Material _moteMaterial;
        private static Mesh _columnMesh; // the source that each beam's Awake copies
        /// <summary>
        /// Set only after both textures are assigned; it stays false if an Awake runs before Create
        /// has made the materials, so a later Awake tries again.
        /// </summary>
        private static bool _texturesReady;

        private Transform _column;
        private MeshRenderer _columnRenderer;
        private ParticleSystem _motes;
        private ParticleSystemRenderer _motesRenderer;
        private MaterialPropertyBlock _block;
        private float _fade; // current fade level: 1 = full strength, 0 = off
        private float _phase; // random offset so beams don't pulse in sync
        private Mesh _mesh;
        private Vector3[] _vertices;  // column mesh vertices, parallel to _normals and _colors
        private Vector3[] _normals;   // column mesh outward normals
        private Color[] _colors;      // column mesh vertex colors
        private float[] _baseAlpha;   // each vertex's alpha before facing attenuation
        private float[] _sharpness;   // per-vertex sharpness: the falloff as a power of the facing cosine

        /// <summary>
        /// Whether the monument wants the beam. Setting false lets the beam fade out.
        /// </summary>
        public bool Wanted { get; set; }

        /// <summary>True once the beam is off and has no particles left, it may be destroyed.</summary>
        public bool Gone => !Wanted && _fade <= 0f && (_motes == null || _motes.particleCount == 0);

        /// <summary>
        /// Must run before any beam is activated, because it creates the shared materials that
        /// EnsureTextures and AddMotes rely on.
        /// </summary>
        public static void Create(GameObject root, Material additive, Vector3 localPosition)
        {
            // Built inactive; children are configured in Awake, which runs on activation.
            GameObject beam = new GameObject("Beam");
            // Adding MonumentBeam to an inactive object defers its Awake, so by the time it runs
            // the Column and Motes children it looks up already exist.
            beam.SetActive(false);
            beam.transform.SetParent(root.transform, false);
            beam.transform.localPosition = localPosition;

            // The materials are copies of the additive material, shared by every beam.
            if (_columnMaterial == null)
            {
                // Only the first call copies the material; later calls ignore their additive
                // argument and reuse these two.
                _columnMaterial = new Material(additive);
                _moteMaterial = new Material(additive);
            }
            GameObject columnObject = new GameObject(ColumnName);
            columnObject.transform.SetParent(beam.transform, false);
            // The first call builds the mesh and later calls share it; Awake later replaces it on
            // the filter with its own copy.
            if (_columnMesh == null) _columnMesh = CreateColumnMesh();
            columnObject.AddComponent<MeshFilter>().sharedMesh = _columnMesh;
            MeshRenderer columnRenderer = columnObject.AddComponent<MeshRenderer>();
            columnRenderer.sharedMaterial = _columnMaterial;
            columnRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            columnRenderer.receiveShadows = false;

            // Must come after the materials exist, because AddMotes assigns _moteMaterial to the
            // particle renderer.
            AddMotes(beam.transform);
            beam.AddComponent<MonumentBeam>();
        }

        private void Awake()
        {
            EnsureTextures();
            _column = transform.Find(ColumnName);
            _columnRenderer = _column.GetComponent<MeshRenderer>();
            _motes = transform.Find(MotesName).GetComponent<ParticleSystem>();
            _motesRenderer = _motes.GetComponent<ParticleSystemRenderer>();
            _block = new MaterialPropertyBlock();
            _phase = UnityEngine.Random.value * PulseSeconds;
            // The column starts hidden until the fade brings it in.
            _columnRenderer.enabled = false;
            // Emission starts off so no motes appear before LateUpdate decides the beam is shown.
            SetEmitting(false);

            // Keep a working copy of the mesh so each vertex's base alpha can be attenuated by its angle to the
            // camera; UpdateFacing does that each frame.
            MeshFilter filter = _column.GetComponent<MeshFilter>();
            // The copy belongs to this component alone and is destroyed in OnDestroy; rewriting
            // its vertex colors leaves the mesh built by Create untouched.
            _mesh = Instantiate(filter.sharedMesh);
            filter.sharedMesh = _mesh;
            _vertices = _mesh.vertices;
            _normals = _mesh.normals;
            _colors = _mesh.colors;
            _baseAlpha = new float[_colors.Length];
            _sharpness = new float[_colors.Length];
            // CreateColumnMesh stores each layer's sharpness in uv2.x, so this array lines up
            // index for index with the vertex colors.
            Vector2[] sharpness = _mesh.uv2;
            for (int i = 0; i < _colors.Length; i++)
            {
                _baseAlpha[i] = _colors[i].a;
                _sharpness[i] = sharpness[i].x;
            }
        }

        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
        }

        private void LateUpdate()
        {
            // Fade toward full while wanted, else out.
            bool show = Wanted && MonumentSettings.Beam.Value;
            // MoveTowards steps by deltaTime over the fade time: a full fade-in takes 1 s (about
            // 1/60 per frame at 60 fps), a full fade-out 2.5 s (0.4 per second). Reversing midway
            // continues from the current level.
            _fade = Mathf.MoveTowards(_fade, show ? 1f : 0f, Time.deltaTime / (show ? FadeInSeconds : FadeOutSeconds));

            // The motes emit only while the beam is shown; those already emitted live out their lifetime.
            SetEmitting(show);
            bool visible = _fade > 0f;
            if (_columnRenderer.enabled != visible) _columnRenderer.enabled = visible;
            // While motes are still draining, the update continues so their tint keeps being set
            // even though the column is hidden.
            if (!visible && _motes.particleCount == 0) return; // off and drained: nothing left to show

            // Far away the column widens so it stays visible; close up it fades so it doesn't blow out.
            float distanceScale = 1f;
            float closeFade = 1f;
            Camera cam = Utils.GetMainCamera();
            if (cam != null)
            {
                // Camera position in the column's rotated frame but without its scale, so
                // UpdateFacing can compare it with vertices it scales by hand.
                Vector3 cameraLocal = Quaternion.Inverse(_column.rotation) * (cam.transform.position - _column.position);
                // Only horizontal distance counts, so a camera straight above or below the column
                // is at distance 0 and sees the narrowest, most faded beam.
                float cameraDistance = new Vector2(cameraLocal.x, cameraLocal.z).magnitude;
                // Example: a camera 200 m away gives 200 / 80 = 2.5 times the radius; anything
                // under 80 m stays at 1, and from 800 m outward the scale stops at 10.
                distanceScale = Mathf.Clamp(cameraDistance / NearDistance, 1f, MaxDistanceScale);
                // Example: at 4.5 m InverseLerp gives 0.5 and closeFade 0.675; at 2 m or closer it
                // is 0.35, from 7 m outward 1.
                closeFade = Mathf.Lerp(CloseStrength, 1f, Mathf.InverseLerp(CloseFadeEnd, CloseFadeStart, cameraDistance));
                // Skipped while the beam is invisible.
                if (visible) UpdateFacing(cameraLocal, distanceScale);
            }
            // Without a camera this resets the scale to 1.
            _column.localScale = new Vector3(distanceScale, 1f, distanceScale);

            // The multiplier swings between 0.88 and 1.12 once every 4 s.
            float pulse = 1f + PulseAmount * Mathf.Sin((Time.time + _phase) * Mathf.PI * 2f / PulseSeconds);
            // A wider beam spreads its additive light thinner, so it is brightened in proportion to the widening.
            float distanceBrightening = 1f + DistanceBrightening * (Mathf.Min(distanceScale, MaxBrighteningScale) - 1f);
            // Example at midnight with the brightness setting at 1, the pulse at its mean and the
            // camera within 80 m: 1.5 × 1 × 1 × 1 × 1 = 1.5.
            float strength = Intensity * TimeOfDayStrength() * MonumentSettings.BeamBrightness.Value * pulse * distanceBrightening;

            Color tint = Pale * 0.7f;
            // Continuing that example beyond 7 m with the fade complete, alpha is 0.5 × 1.5 =
            // 0.75; right beside the column it drops to about 0.26.
            tint.a = 0.5f * strength * closeFade * _fade; // close-in fade and the show/hide fade multiply in

            _block.Clear();
            _block.SetColor("_TintColor", tint);
            // Scroll the texture over time (vertical offset in _MainTex_ST.w); negated so the pattern climbs up the column.
            _block.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0f, -Time.time * StreakSpeed));
            _columnRenderer.SetPropertyBlock(_block);

            // Clearing again keeps the column's texture scroll from carrying over to the motes
            // through the shared block.
            _block.Clear();
            // The motes take neither the close-in fade nor _fade, so motes still alive after the
            // beam is switched off keep full brightness while they drain.
            tint.a = 0.5f * strength;
            _block.SetColor("_TintColor", tint);
            _motesRenderer.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Attenuates each vertex's alpha by the horizontal cosine between its normal and the direction to the camera,
        /// raised to the vertex's sharpness. This only changes the colors; the vertex positions stay as they are.
        /// </summary>
        private void UpdateFacing(Vector3 cameraLocal, float distanceScale)
        {
            // Normals are horizontal unit vectors, so only x and z enter the dot product, but
            // dividing by the full 3D distance also dims vertices far above or below the camera.
            // Abs lights near and far walls alike, while walls seen edge-on get a facing near 0.
            // Example: facing 0.5 keeps 0.25 of the base alpha on the inner layer (sharpness 2)
            // and about 0.35 on the outer (1.5).
            for (int i = 0; i < _vertices.Length; i++)
            {
                // The column scales horizontally with distance, so the vertices are scaled the same way.
                Vector3 v = _vertices[i];
                Vector3 away = new Vector3(v.x * distanceScale - cameraLocal.x, v.y - cameraLocal.y, v.z * distanceScale - cameraLocal.z);
                float distance = away.magnitude;

                Vector3 n = _normals[i];
                // A vertex practically at the camera gets facing 0, and since both sharpness
                // values are positive its alpha becomes 0.
                float facing = distance > 0.001f ? Mathf.Abs(n.x * away.x + n.z * away.z) / distance : 0f;

                _colors[i].a = _baseAlpha[i] * Mathf.Pow(facing, _sharpness[i]);
            }
            // Only the color array is uploaded; positions and normals stay as built.
            _mesh.colors = _colors;
        }

        private void SetEmitting(bool on)
        {
            ParticleSystem.EmissionModule emission = _motes.emission;
            if (emission.enabled != on) emission.enabled = on;
        }

        /// <summary>
        /// Time-of-day strength: NightStrength at night, easing down to DayStrength around midday.
        /// </summary>
        private static float TimeOfDayStrength()
        {
            // Without an environment manager the result is 1, equal to NightStrength.
            if (EnvMan.instance == null) return 1f;
            float day = EnvMan.instance.GetDayFraction();
            // Example: day fraction 0.3 gives span 1 − 0.2 / 0.25 = 0.2, tripled to 0.6, smoothed
            // to 0.648, for a strength of 1 − 0.25 × 0.648 ≈ 0.84. The span is 0 before 0.25 and
            // after 0.75, and after tripling it saturates within about 0.167 of midday.
            float span = Mathf.Clamp01(1f - Mathf.Abs(day - 0.5f) / 0.25f); // triangle peaking at midday
            span = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(span * 3f)); // smooth the ramp
            return Mathf.Lerp(NightStrength, DayStrength, span);
        }

        /// <summary>
        /// Builds the column mesh: every layer a set of stacked rings joined by quad strips. Normals point radially
        /// outward; the UV is (around, up the column) scaled by the streak settings; uv2.x carries the layer's
        /// sharpness; vertex colors are white with the alpha set by the height profile times the layer's strength.
        /// </summary>
        private static Mesh CreateColumnMesh()
        {
            int ringVertices = Segments + 1;
            // The vertex count of one whole layer: 13 rows × 21 = 273.
            int layerVertices = Rows.Length * ringVertices;

            // Two layers give 546 vertices; the index array holds 2 × 12 × 20 × 6 = 2880 entries,
            // which is 960 triangles.
            Vector3[] vertices = new Vector3[Layers.Length * layerVertices];
            Vector3[] normals = new Vector3[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            Vector2[] sharpness = new Vector2[vertices.Length];
            Color[] colors = new Color[vertices.Length];
            int[] indices = new int[Layers.Length * (Rows.Length - 1) * Segments * 6];
            int index = 0;

            for (int l = 0; l < Layers.Length; l++)
            {
                Layer layer = Layers[l];
                for (int r = 0; r < Rows.Length; r++)
                {
                    float height = Rows[r];

                    // Ramps up over the first meter, then decays exponentially with height, and tapers to zero
                    // over the top 15 m.
                    float peakFade = height < 1f ? Mathf.Lerp(0.6f, 1f, height) : Mathf.Exp(-(height - 1f) / 40f);
                    // The taper reaches 0 at the 70 m crown; at 61 m it is 9/15 = 0.6.
                    peakFade *= Mathf.Clamp01((Height - height) / 15f);

                    for (int s = 0; s < ringVertices; s++)
                    {
                        float angle = s * Mathf.PI * 2f / Segments;
                        Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

                        // Vertices are laid out layer by layer, then ring by ring from the bottom,
                        // then around each ring.
                        int i = l * layerVertices + r * ringVertices + s;
                        vertices[i] = radial * layer.Radius + Vector3.up * height;
                        normals[i] = radial;
                        // v counts repeats of StreakRepeat, reaching 8.75 at the 70 m crown.
                        uvs[i] = new Vector2((float)s / Segments * StreakAround, height / StreakRepeat);
                        // Only x is used; Awake reads it back as the per-vertex sharpness.
                        sharpness[i] = new Vector2(layer.Sharpness, 0f);
                        // The outer layer's 0.35 strength makes it fainter by the same factor at
                        // every height.
                        colors[i] = new Color(1f, 1f, 1f, peakFade * layer.Strength);
                    }
                }

                for (int r = 0; r < Rows.Length - 1; r++)
                {
                    for (int s = 0; s < Segments; s++)
                    {
                        int i0 = l * layerVertices + r * ringVertices + s;
                        // i1 is the same segment one ring up. Each quad between the two rings
                        // becomes two triangles, and s stops at Segments − 1 because i0 + 1 at s =
                        // 19 is already the duplicated seam vertex.
                        int i1 = i0 + ringVertices;
                        indices[index++] = i0; indices[index++] = i1; indices[index++] = i0 + 1;
                        indices[index++] = i0 + 1; indices[index++] = i1; indices[index++] = i1 + 1;
                    }
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "MonumentBeam";
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.uv2 = sharpness;
            mesh.colors = colors;
            mesh.triangles = indices;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Small white motes drifting up from a ring around the column's base, fading in and out over their life.
        /// They are simulated in world space.
        /// </summary>
        private static void AddMotes(Transform parent)
        {
            GameObject motesObject = new GameObject(MotesName);
            motesObject.transform.SetParent(parent, false);

            ParticleSystem motes = motesObject.AddComponent<ParticleSystem>();
            motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = motes.main;
            main.loop = true;
            // With playOnAwake the system starts once the inactive beam is activated, while
            // SetEmitting decides whether it actually emits.
            main.playOnAwake = true;
            // At 4 per second and 6 s of life, about 24 motes are alive at once, under the 40 cap.
            main.startLifetime = 6f;
            // With no start speed, all motion comes from the 1.6 m/s upward velocity plus noise,
            // so a mote rises about 9.6 m over its life.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.startColor = Color.white;
            main.maxParticles = 40;
            // World simulation leaves emitted motes where they are if the monument moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = motes.emission;
            emission.rateOverTime = 4f;

            ParticleSystem.ShapeModule shape = motes.shape;
            shape.shapeType = ParticleSystemShapeType.Circle; // emitted from a ring around the column
            shape.radius = 0.7f;
            // The rotation turns the ring to lie flat around the column base; its 0.7 m radius
            // keeps it inside the 1.1 m inner layer.
            shape.rotation = new Vector3(90f, 0f, 0f);

            ParticleSystem.VelocityOverLifetimeModule velocity = motes.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = 0f;
            velocity.y = 1.6f;
            velocity.z = 0f;

            ParticleSystem.NoiseModule noise = motes.noise;
            noise.enabled = true;
            noise.strength = 0.25f;
            noise.frequency = 0.5f;

            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule colorFade = motes.colorOverLifetime;
            colorFade.enabled = true;
            colorFade.color = fade;

            ParticleSystemRenderer particleRenderer = motesObject.GetComponent<ParticleSystemRenderer>();
            particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            particleRenderer.sharedMaterial = _moteMaterial; // shared, assigned by Create
            particleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            particleRenderer.receiveShadows = false;
        }

        /// <summary>
        /// Assigns the streaked column texture and the soft mote texture to the shared materials, once per session rather than once per beam.
        /// </summary>
        private static void EnsureTextures()
        {
            // Returns without setting the flag while the materials don't exist, so the textures
            // are assigned by the first Awake that follows a Create.
            if (_texturesReady || _columnMaterial == null) return;
            _columnMaterial.mainTexture = MonumentTextures.CreateBeamTexture(64, 128);
            _moteMaterial.mainTexture = MonumentTextures.CreateMoteTexture(32);
            _texturesReady = true;
        }

        // Column profile: an inner layer and a wider, fainter outer layer. Rows are ring heights (m above the
        // monument origin), dense near the ground and sparser higher up.
        private struct Layer
        {
            public float Radius;
            public float Sharpness; // exponent applied to the facing cosine
            public float Strength;  // alpha multiplier of the layer
            public Layer(float radius, float sharpness, float strength)
            {
                Radius = radius;
                Sharpness = sharpness;
                Strength = strength;
            }
        }

        /// <summary>
        /// The outer radius of 2.6 m equals ColumnHalfWidth in MonumentClearance.
        /// </summary>
        private static readonly Layer[] Layers = new[]
        {
            new Layer(1.1f, 2f, 1f),
            new Layer(2.6f, 1.5f, 0.35f)
        };

        /// <summary>
        /// The last row equals Height, where the top taper makes alpha 0; the dense low rows
        /// resolve the ramp over the first meter.
        /// </summary>
        private static readonly float[] Rows = new[]
        {
            0f, 0.3f, 1f, 2.5f, 5f, 9f, 15f, 23f, 32f, 42f, 52f, 61f, Height
        };
    }
}
