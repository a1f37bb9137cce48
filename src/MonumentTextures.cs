/*
 * Builds every texture in code, pixel by pixel, on the CPU. The circular pattern is a brightness
 * field. PatternIntensity takes the strongest gaussian glow among the rings, the rune of the
 * point's band sector and the spoke of its 45-degree sector. It measures distance to glyph
 * segments after ToLocal rotates the point into that sector's frame. CreatePattern turns the field
 * into opaque colour, and CreatePatternCutout turns it into alpha over one tint, with wider lines.
 * The pin sprite layers signed-distance shapes through Paint and Over, while the beam and mote
 * textures are separate closed-form fills.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PortalMonuments
{
    /// <summary>
    /// Procedurally generated textures and sprites for the monuments.
    /// </summary>
    internal static class MonumentTextures
    {
        /// <summary>
        /// Base glow hue, shared by ToGlow and the cutout tint; both lerp it toward white.
        /// </summary>
        static readonly Color Blue = new Color(0.2f, 0.55f, 1f);

        // Pattern geometry.
        const float OuterRing = 0.97f;
        /// <summary>
        /// Radii are fractions of the pattern radius, which is 1 at the texture's edge midpoints.
        /// The rune band lies between this ring and OuterRing, and RuneRadius is its middle: (0.8 +
        /// 0.97) / 2 = 0.885.
        /// </summary>
        const float BandInnerRing = 0.8f;
        const float Hub = 0.11f;
        const float RuneRadius = 0.885f;
        /// <summary>
        /// A rune spans RuneRadius ± RuneHalfHeight radially, 0.83 to 0.94, so it stays inside the
        /// band.
        /// </summary>
        const float RuneHalfWidth = 0.035f;
        const float RuneHalfHeight = 0.055f;
        /// <summary>
        /// These are gaussian widths before widthScale; with the default 2.5 a ring falls to about
        /// 0.37 brightness at 0.007 × 2.5 = 0.0175 from its centre.
        /// </summary>
        const float RuneLine = 0.004f;
        const float SpokeLine = 0.006f;
        const float RingLine = 0.007f;

        // The pin's mark is a spiral: r = SpiralStart + SpiralGrowth * theta.
        const float SpiralStart = 1f;
        /// <summary>
        /// With these values the spiral starts at radius 1 and grows 3.2 pin units a turn, so after
        /// two turns it ends at 1 + SpiralGrowth × 4π = 7.4 pin units.
        /// </summary>
        const float SpiralGrowth = 3.2f / (2f * Mathf.PI);
        const float SpiralTurns = 2f;
        const float LineWidthScale = 2.5f;

        /// <summary>
        /// One straight segment of a glyph.
        /// </summary>
        struct Seg
        {
            public Vector2 A, B;
            public Seg(float ax, float ay, float bx, float by) { A = new Vector2(ax, ay); B = new Vector2(bx, by); }
        }

        /// <summary>
        /// Reads the values as a polyline of x, y points and yields one segment per pair of
        /// neighbouring points. For six values, i takes 0 and 2, giving p0–p1 and p1–p2. A trailing
        /// odd value is dropped, and fewer than four values yield nothing.
        /// </summary>
        static IEnumerable<Seg> Line(params float[] p)
        {
            for (int i = 0; i + 3 < p.Length; i += 2) yield return new Seg(p[i], p[i + 1], p[i + 2], p[i + 3]);
        }

        /// <summary>
        /// A circle drawn as twelve chords.
        /// </summary>
        static IEnumerable<Seg> Circle(float cx, float cy, float r)
        {
            // Chord i runs from i × 30° to (i + 1) × 30°, so the last chord ends where the first
            // begins.
            const int n = 12;
            for (int i = 0; i < n; i++)
            {
                float a = i * 2f * Mathf.PI / n, b = (i + 1) * 2f * Mathf.PI / n;
                yield return new Seg(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r,
                                    cx + Mathf.Cos(b) * r, cy + Mathf.Sin(b) * r);
            }
        }

        /// <summary>
        /// Joins several segment runs into one glyph.
        /// </summary>
        static Seg[] Shape(params IEnumerable<Seg>[] parts)
        {
            // ToArray runs the lazy Line and Circle iterators once, so the glyph tables hold fixed
            // arrays built during static initialisation.
            var list = new List<Seg>();
            foreach (var p in parts) list.AddRange(p);
            return list.ToArray();
        }

        /// <summary>
        /// The glyphs around the band, one per sector, in a box from -1 to 1 on each axis.
        /// </summary>
        static readonly Seg[][] Runes =
        {
            Shape(Line(-.5f, -1, -.5f, 1), Line(-.5f, .3f, .5f, 1), Line(-.5f, -.2f, .5f, .5f)),
            Shape(Line(-.5f, -1, -.5f, 1, .5f, .4f, .5f, -1)),
            Shape(Line(-.5f, -1, -.5f, 1), Line(-.5f, .5f, .4f, 0, -.5f, -.5f)),
            Shape(Line(-.5f, -1, -.5f, 1), Line(-.5f, 1, .5f, .4f), Line(-.5f, .4f, .5f, -.2f)),
            Shape(Line(-.5f, -1, -.5f, 1, .5f, .5f, -.5f, 0, .5f, -1)),
            Shape(Line(.4f, .8f, -.4f, 0, .4f, -.8f)),
            Shape(Line(-.6f, 1, .6f, -1), Line(.6f, 1, -.6f, -1)),
            Shape(Line(-.5f, -1, -.5f, 1, .5f, .5f, -.5f, 0)),
            Shape(Line(-.5f, -1, -.5f, 1), Line(.5f, -1, .5f, 1), Line(-.5f, .4f, .5f, -.4f)),
            Shape(Line(0, -1, 0, 1), Line(-.5f, .4f, .5f, -.2f)),
            Shape(Line(0, -1, 0, 1)),
            Shape(Line(-.05f, .8f, -.55f, .2f, -.05f, -.4f), Line(.05f, .4f, .55f, -.2f, .05f, -.8f)),
            Shape(Line(0, -1, 0, 1), Line(0, 1, .5f, .6f), Line(0, -1, -.5f, -.6f)),
            Shape(Line(-.5f, -1, -.5f, 1), Line(-.5f, .9f, .4f, .4f, .6f, .9f), Line(-.5f, -.9f, .4f, -.4f, .6f, -.9f)),
            Shape(Line(0, -1, 0, 1), Line(0, .2f, -.6f, .9f), Line(0, .2f, .6f, .9f)),
            Shape(Line(.4f, 1, -.4f, .3f, .4f, -.3f, -.4f, -1)),
            Shape(Line(0, -1, 0, 1), Line(-.6f, .4f, 0, 1, .6f, .4f)),
            Shape(Line(-.5f, -1, -.5f, 1, .5f, .5f, -.5f, 0, .5f, -.5f, -.5f, -1)),
            Shape(Line(-.5f, -1, -.5f, 1, 0, .4f, .5f, 1, .5f, -1)),
            Shape(Line(-.5f, -1, -.5f, 1), Line(.5f, -1, .5f, 1), Line(-.5f, 1, .5f, .2f), Line(.5f, 1, -.5f, .2f)),
            Shape(Line(-.4f, -1, -.4f, 1, .4f, .5f)),
            Shape(Line(0, .6f, .5f, 0, 0, -.6f, -.5f, 0, 0, .6f)),
            Shape(Line(-.5f, 1, -.5f, -1, .5f, 1, .5f, -1, -.5f, 1)),
            Shape(Line(0, 1, .55f, .4f, -.5f, -1), Line(0, 1, -.55f, .4f, .5f, -1)),
        };

        /// <summary>
        /// One ornament per spoke, in the spoke's local frame. Eight of them: the hub carries
        /// a spoke every 45 deg.
        /// </summary>
        static readonly Seg[][] SpokeOrnaments =
        {
            Shape(Line(-.08f, .66f, .08f, .66f), Line(-.08f, .66f, -.08f, .73f), Line(.08f, .66f, .08f, .73f), Line(0, .7f, 0, .75f), Line(-.05f, .5f, .05f, .5f), Line(-.05f, .56f, .05f, .56f)),
            Shape(Line(-.06f, .6f, .06f, .6f), Line(-.06f, .65f, .06f, .65f), Line(-.06f, .7f, .06f, .7f), Circle(0, .42f, .03f)),
            Shape(Line(0, .62f, -.07f, .73f), Line(0, .62f, .07f, .73f), Line(-.04f, .4f, -.08f, .45f, -.04f, .5f), Line(.04f, .4f, .08f, .45f, .04f, .5f)),
            Shape(Line(-.09f, .66f, -.09f, .7f, .09f, .7f, .09f, .66f), Line(-.04f, .55f, .04f, .55f), Line(-.04f, .6f, .04f, .6f)),
            Shape(Circle(0, .735f, .03f), Line(0, .52f, -.06f, .58f), Line(0, .52f, .06f, .58f)),
            Shape(Line(-.08f, .7f, .08f, .7f), Line(-.08f, .7f, -.08f, .65f), Line(.08f, .7f, .08f, .65f), Line(-.04f, .7f, -.04f, .66f), Line(.04f, .7f, .04f, .66f), Line(0, .46f, .07f, .5f, .06f, .56f)),
            Shape(Line(-.07f, .66f, -.07f, .62f, .07f, .62f, .07f, .66f), Line(-.07f, .74f, -.07f, .7f, .07f, .7f, .07f, .74f)),
            Shape(Line(-.07f, .62f, .07f, .62f), Circle(-.09f, .62f, .02f), Circle(.09f, .62f, .02f), Line(0, .4f, .04f, .45f, 0, .5f, -.04f, .45f, 0, .4f)),
        };

        /// <summary>
        /// The pattern as opaque glow colour on black.
        /// </summary>
        public static Texture2D CreatePattern(int size = 1024)
        {
            // Unity stores texture rows bottom to top, so v grows upward like the pattern's y
            // axis.
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps pixel centres onto -1..1. For size 1024, x = 0 gives u ≈ -0.999, so the
                    // unit circle touches the edge midpoints and the corners fall outside it.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    // ToGlow fixes alpha at 1, so the background is opaque black, not transparent.
                    pixels[y * size + x] = ToGlow(Mathf.Clamp01(PatternIntensity(new Vector2(u, v), LineWidthScale)));
                }
            }

            // Apply uploads the pixels set here and builds the mip levels.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true);
            // Clamp stops filtering at one edge from pulling in pixels from the opposite edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// The pattern as a single alpha mask in a light blue tint, with wider lines so it
        /// still reads at small sizes.
        /// </summary>
        /// <param name="size">Square resolution, power of two.</param>
        public static Texture2D CreatePatternCutout(int size = 256)
        {
            // The tint is about (0.64, 0.80, 1). Every pixel shares it, so the shape lives in
            // alpha alone.
            Color tint = Color.Lerp(Blue, Color.white, 0.55f);
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float i = Mathf.Clamp01(PatternIntensity(new Vector2(u, v), 4f));
                    pixels[y * size + x] = new Color(tint.r, tint.g, tint.b, i);
                }
            }

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// A map pin: a base plate, a coloured inner shape with a spiral mark, and an outlined frame.
        /// </summary>
        /// <param name="dim">Grey instead of blue.</param>
        public static Sprite CreatePinSprite(bool dim = false, int size = 256)
        {
            // All pin colours are opaque; transparency comes only from Paint's edge ramps over the
            // clear starting colour.
            var baseCol = new Color(0.14f, 0.15f, 0.17f, 1f);
            var edge = new Color(0.48f, 0.49f, 0.51f, 1f);
            var shade = new Color(0.33f, 0.35f, 0.37f, 1f);
            var inner = dim ? new Color(0.22f, 0.23f, 0.24f, 1f) : new Color(0.11f, 0.23f, 0.36f, 1f);
            var glow = dim ? new Color(0.55f, 0.57f, 0.6f, 1f) : new Color(0.49f, 0.78f, 1f, 1f);
            // rim rounds the plate's corners and grows it by 1.5 units. mark is the half-width of
            // the spiral stroke and of the frame's dark outline, so each is 2.5 units wide.
            const float rim = 1.5f;
            const float mark = 1.25f;

            // Shapes are laid out in a 64-unit space at any size. unit is one pixel's width in
            // that space, 0.25 at size 256, and sets the width of Paint's antialiasing ramp.
            float unit = 64f / size;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // With Unity's bottom-up rows, this flip makes pin y grow downward from the
                    // top row. The 2.5 offset moves the whole design up by 2.5 units.
                    var p = new Vector2((x + 0.5f) * unit, 64f - (y + 0.5f) * unit + 2.5f);
                    var col = Color.clear;

                    // Subtracting rim turns the rectangle spanning x 9–55 and y 52–59 into one 1.5
                    // larger with rounded corners.
                    float d = BoxDistance(p, 9f, 52f, 55f, 59f) - rim;
                    // The plate is laid down grown by 1 in base colour, then shrunk by 1 in shade,
                    // leaving a 2-unit dark border round a lighter plate.
                    col = Paint(col, baseCol, d - 1f, unit);
                    col = Paint(col, shade, d + 1f, unit);

                    // Min is a union: a 20-wide column from y 30 to 53, with its top rounded by a
                    // radius-10 disc at (32, 30).
                    float innerShape = Mathf.Min(BoxDistance(p, 22f, 30f, 42f, 53f), Vector2.Distance(p, new Vector2(32f, 30f)) - 10f);
                    col = Paint(col, inner, innerShape, unit);

                    // The spiral mark, drawn over the inner shape.
                    col = Paint(col, glow, SpiralDistance(p - new Vector2(32f, 39f)) - mark, unit);

                    // Max with -innerShape cuts the inner shape out of a larger union: a box spanning x
                    // 14–50 and y 28–53, plus a radius-18 disc at (32, 28). This leaves a frame
                    // around the inner shape.
                    float frame = Mathf.Max(
                        Mathf.Min(BoxDistance(p, 14f, 28f, 50f, 53f), Vector2.Distance(p, new Vector2(32f, 28f)) - 18f),
                        -innerShape);
                    // A grown base layer and then a shrunk edge layer give a light frame with a
                    // dark outline. Painted last, the frame covers whatever lies under it.
                    col = Paint(col, baseCol, frame - mark, unit);
                    col = Paint(col, edge, frame + mark, unit);

                    pixels[y * size + x] = col;
                }
            }

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Paints one layer over what is below it, with its edge antialiased over a pixel.
        /// </summary>
        static Color Paint(Color bottom, Color top, float distance, float unitsPerPixel)
        {
            // Alpha ramps over one pixel around the boundary: distance -unit/2 gives 1, 0 gives
            // 0.5 and +unit/2 gives 0.
            top.a = Mathf.Clamp01(0.5f - distance / unitsPerPixel);
            return Over(top, bottom);
        }

        /// <summary>
        /// Signed distance from one point to a rectangle, negative inside.
        /// </summary>
        static float BoxDistance(Vector2 p, float left, float top, float right, float bottom)
        {
            Vector2 center = new Vector2(left + right, top + bottom) * 0.5f;
            Vector2 extent = new Vector2(right - left, bottom - top) * 0.5f;
            // q is how far p lies past each half-extent. Outside the box, the result is the length
            // of q's positive parts. Inside, both parts are negative, and the larger one is the
            // depth to the nearest edge. For a box spanning 0..10 on both axes, (13, 5) gives q =
            // (3, -5) and a distance of 3, while (5, 5) gives -5.
            Vector2 q = new Vector2(Mathf.Abs(p.x - center.x) - extent.x, Mathf.Abs(p.y - center.y) - extent.y);
            return new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f);
        }

        /// <summary>
        /// Radial distance to `SpiralTurns` turns of `r = SpiralStart + SpiralGrowth * theta`,
        /// with the outer end rounded off.
        /// </summary>
        static float SpiralDistance(Vector2 p)
        {
            float r = p.magnitude;
            // Repeat maps Atan2's -π..π into 0..2π, so angle 0, where the spiral starts, lies on
            // the +x axis.
            float theta = Mathf.Repeat(Mathf.Atan2(p.y, p.x), 2f * Mathf.PI);

            float best = float.MaxValue;
            for (int k = 0; k < (int)SpiralTurns; k++)
            {
                // At θ = 0, turn 0 is at radius 1 and turn 1 is at about 4.2, and the nearer one
                // is kept. The distance is measured along the radius only.
                float rk = SpiralStart + SpiralGrowth * (theta + k * 2f * Mathf.PI);
                best = Mathf.Min(best, Mathf.Abs(r - rk));
            }
            // The outer end is at θ = 2π on the last turn, at about (7.4, 0). Taking distance to
            // that point as well gives the stroke a round cap.
            var end = new Vector2(SpiralStart + SpiralGrowth * 2f * Mathf.PI * SpiralTurns, 0f);
            return Mathf.Min(best, Vector2.Distance(p, end));
        }

        /// <summary>
        /// Source-over composite of two straight-alpha colors. `top` with zero alpha leaves
        /// `bottom` unchanged.
        /// </summary>
        static Color Over(Color top, Color bottom)
        {
            // Example: white at alpha 0.5 over opaque black gives a = 1 and 0.5 grey. The Vector4
            // sums also mix alpha, but only c's colour parts are kept.
            float a = top.a + bottom.a * (1 - top.a);
            // When both colours are fully transparent, this return avoids dividing by zero.
            if (a <= 0f) return Color.clear;
            Vector4 c = ((Vector4)top * top.a + (Vector4)bottom * bottom.a * (1 - top.a)) / a;
            return new Color(c.x, c.y, c.z, a);
        }

        /// <summary>
        /// Gaussian in d: 1 on the line, about 0.37 at d = w × widthScale, and near 0 beyond three
        /// times that.
        /// </summary>
        static float Glow(float d, float w, float widthScale)
        {
            float g = d / (w * widthScale);
            return Mathf.Exp(-g * g);
        }

        /// <summary>
        /// The pattern's brightness at one point: rings, runes around the band, and eight
        /// ornamented spokes, each as a gaussian glow around its lines.
        /// </summary>
        static float PatternIntensity(Vector2 p, float widthScale = LineWidthScale)
        {
            float r = p.magnitude;
            // Points outside the unit circle, including the texture corners, stay black.
            if (r >= 1f) return 0f;
            float theta = Mathf.Atan2(p.y, p.x);
            float intensity = 0f;

            // Layers combine with Max, not a sum, so crossings never exceed the brighter line.
            intensity = Mathf.Max(intensity, Glow(Mathf.Abs(r - OuterRing), RingLine, widthScale));
            intensity = Mathf.Max(intensity, Glow(Mathf.Abs(r - BandInnerRing), RingLine, widthScale));
            intensity = Mathf.Max(intensity, Glow(Mathf.Abs(r - Hub), SpokeLine, widthScale));

            // Each point tests either the rune of its band sector or the spoke of its 45° sector,
            // never both; the split at 0.78 is just inside BandInnerRing.
            if (r > 0.78f)
            {
                float step = 2f * Mathf.PI / Runes.Length;
                // Picks the nearest of 24 sectors, 15° each, counted clockwise from the top. θ =
                // π/2 gives 0, and θ = 0 gives (π/2) / step = 6. Just left of the top, rounding
                // gives 24, and % wraps it to 0.
                int band = Mathf.RoundToInt(Mathf.Repeat(Mathf.PI / 2f - theta, 2f * Mathf.PI) / step) % Runes.Length;
                float angle = Mathf.PI / 2f - band * step;
                // Normalised so one glyph keeps the same proportions wherever it sits,
                // rather than squashing near the hub.
                var rp = ToLocal(p, angle, RuneRadius);
                // Dividing by the half sizes here and multiplying by them in DistanceToShape
                // leaves rp unchanged. So d is in pattern units like the ring distances, while the
                // glyph's ±1 box stretches to ±0.035 across and ±0.055 along the radius.
                float d = DistanceToShape(new Vector2(rp.x / RuneHalfWidth, rp.y / RuneHalfHeight), Runes[band], RuneHalfWidth, RuneHalfHeight);
                intensity = Mathf.Max(intensity, Glow(d, RuneLine, widthScale));
            }
            else if (r > Hub)
            {
                float step = Mathf.PI / 4f;
                // Same nearest-sector rounding as for runes, with eight 45° sectors; the index
                // also selects the ornament.
                int spoke = Mathf.RoundToInt(Mathf.Repeat(Mathf.PI / 2f - theta, 2f * Mathf.PI) / step) % 8;
                float angle = Mathf.PI / 2f - spoke * step;

                // A spoke is a straight run in local space, so it is tested as one.
                Vector2 sp = ToLocal(p, angle, 0f);
                // Local y is the distance outward from the centre, so the stick runs from the hub
                // ring at 0.11 out to 0.72.
                float stick = DistanceToSegment(sp, new Vector2(0f, Hub), new Vector2(0f, 0.72f));
                // Scale 1 keeps ornament coordinates in plain pattern units, about 0.4 to 0.77
                // along the spoke.
                float glyph = DistanceToShape(sp, SpokeOrnaments[spoke], 1f, 1f);
                // Only the nearer of stick and ornament counts, so both share one line width.
                intensity = Mathf.Max(intensity, Glow(Mathf.Min(stick, glyph), SpokeLine, widthScale));
            }

            // A faint glow at the centre.
            intensity = Mathf.Max(intensity, 0.25f * Glow(r, 0.03f, LineWidthScale));

            // Fades out over the last 2% of the radius so the edge is not cut hard.
            return intensity * Mathf.Clamp01((1f - r) / 0.02f);
        }

        /// <summary>
        /// Brings a point into the local frame of the spoke at `angle`, so each glyph is drawn
        /// once at a fixed size.
        /// </summary>
        static Vector2 ToLocal(Vector2 p, float angle, float originRadius)
        {
            // dir points outward and side is dir turned a quarter turn clockwise, so local x runs
            // sideways and local y outward. At angle π/2, dir = (0, 1) and side = (1, 0), giving
            // (p.x, p.y − originRadius).
            var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var side = new Vector2(dir.y, -dir.x);
            var d = p - dir * originRadius;
            return new Vector2(Vector2.Dot(d, side), Vector2.Dot(d, dir));
        }

        /// <summary>
        /// The shortest distance to a glyph, in the frame its `Seg` coordinates are drawn in and
        /// stretched by `sx` and `sy`.
        /// </summary>
        static float DistanceToShape(Vector2 p, Seg[] shape, float sx, float sy)
        {
            // The point and every segment are scaled alike, so the distance is measured in the
            // stretched frame. An empty shape returns float.MaxValue, which Glow turns into 0.
            var s = new Vector2(sx, sy);
            var q = Vector2.Scale(p, s);
            float d = float.MaxValue;
            foreach (var seg in shape)
                d = Mathf.Min(d, DistanceToSegment(q, Vector2.Scale(seg.A, s), Vector2.Scale(seg.B, s)));
            return d;
        }

        static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // t is p's projection onto ab, clamped to the segment's ends. The 1e-8 floor stops a
            // zero-length segment from dividing by zero, so it acts as a point.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-8f));
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>
        /// Colour scales with intensity, so 0 is black. At 1 the lerp goes 0.6 toward white, about
        /// (0.68, 0.82, 1); squaring keeps dim edges blue.
        /// </summary>
        static Color ToGlow(float intensity)
        {
            // Core pixels go toward white so the lines still read as light.
            Color c = Color.Lerp(Blue, Color.white, intensity * intensity * 0.6f) * intensity;
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// A white texture for the beam whose alpha varies between 0.7 and 1 with a handful of
        /// slightly offset sine rings, so it does not read as a flat gradient.
        /// </summary>
        public static Texture2D CreateBeamTexture(int sizeU = 64, int sizeV = 128)
        {
            // A fixed seed gives the same band frequencies and phases on every call, so each call
            // yields the same texture.
            var rng = new System.Random(99);
            var rings = new int[12];
            var phases = new float[12];
            for (int k = 0; k < rings.Length; k++)
            {
                // Next(3) returns 0 to 2, so each band has 1 to 3 whole sine cycles along v and
                // the texture tiles vertically.
                rings[k] = 1 + rng.Next(3);
                phases[k] = (float)rng.NextDouble();
            }

            var pixels = new Color[sizeU * sizeV];
            for (int v = 0; v < sizeV; v++)
            {
                float y = (v + 0.5f) / sizeV;
                for (int u = 0; u < sizeU; u++)
                {
                    // Interpolated between the two rings either side so it at least tiles.
                    float wave = (u + 0.5f) / sizeU * rings.Length;
                    // The 12 bands each cover sizeU / 12 columns, and Min keeps k0 at most 11.
                    int k0 = Mathf.Min((int)wave, rings.Length - 1);
                    // The last band blends toward band 0, so the right edge meets the left edge
                    // when the texture repeats. For sizeU 64, u = 63 gives wave ≈ 11.91, k0 = 11,
                    // k1 = 0 and f ≈ 0.91.
                    int k1 = (k0 + 1) % rings.Length;
                    float f = wave - k0;
                    float s0 = 0.5f + 0.5f * Mathf.Sin((rings[k0] * y + phases[k0]) * Mathf.PI * 2f);
                    float s1 = 0.5f + 0.5f * Mathf.Sin((rings[k1] * y + phases[k1]) * Mathf.PI * 2f);
                    float w = Mathf.Lerp(s0, s1, f);

                    pixels[v * sizeU + u] = new Color(1f, 1f, 1f, 0.7f + 0.3f * w);
                }
            }

            var tex = new Texture2D(sizeU, sizeV, TextureFormat.RGBA32, mipChain: true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Particle texture: white, with a gaussian alpha falloff that reaches zero at the rim.
        /// </summary>
        public static Texture2D CreateMoteTexture(int size = 32)
        {
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // A gaussian of width 0.4 times a linear fade from r 0.9 to 1. r = 0.4 gives
                    // about 0.37, and r ≥ 1, which includes the corners, gives 0.
                    float i = Mathf.Exp(-(r / 0.4f) * (r / 0.4f)) * Mathf.Clamp01((1f - r) / 0.1f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, i);
                }
            }

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }
    }
}
