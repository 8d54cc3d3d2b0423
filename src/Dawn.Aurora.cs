/*
 * Builds and animates the aurora. SetupAurora makes one dynamic mesh with a fixed triangle layout,
 * zero-filled vertex arrays and a texture painted once with rays and a height fade. TickAurora
 * decides from the night index whether tonight has one, fades it in once the sun is well below the
 * horizon and dims it under a bright moon, then about 30 times a second rewrites every position,
 * UV and colour in the shared arrays and pushes them to the mesh. Vertices lie just inside the
 * unit sky sphere under _skyRoot, so SetupNightSky has to succeed first.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using LightType = UnityEngine.LightType;
using LightShadows = UnityEngine.LightShadows;
using Object = UnityEngine.Object;

public partial class DawnPlugin
{
    // A few curtains of light to the north, built as one mesh of columns and rows and moved a little
    // every frame. They sit on the same sky sphere as the stars.
    private const int AuroraColumns = 160;
    /// <summary>
    /// Vertices per column from bottom to top: each curtain has 160 × 6 = 960 vertices, so three
    /// curtains give 2880.
    /// </summary>
    private const int AuroraRows = 6;
    /// <summary>
    /// Only used for the curvature drop, in the same units as the offsets below: a point 400 units
    /// out sinks 400² / (2 × 6371) ≈ 12.6.
    /// </summary>
    private const float EarthRadius = 6371f;
    /// <summary>
    /// Every point is normalised onto the sky sphere afterwards, so these distances only set the
    /// angles the curtains span as seen from the camera.
    /// </summary>
    private const float AuroraNorthOffset = 80f;
    private const float AuroraBottom = 100f;
    private const float AuroraHeight = 150f;
    private const float AuroraLength = 2400f;
    private Mesh _auroraMesh;
    private Material _auroraMaterial;
    private MeshRenderer _auroraRenderer;
    private Texture2D _auroraTexture;
    private Vector3[] _auroraVertices;
    private Vector2[] _auroraUvs;
    private Color32[] _auroraColors;
    private float _nextAuroraUpdate;

    /// <summary>
    /// Per curtain offsets along the turned north and east axes, a lift added to the bottom,
    /// multipliers on AuroraHeight and AuroraLength, a seed that shifts its waves, and a tint
    /// written as its vertex colour.
    /// </summary>
    private static readonly Curtain[] Curtains =
    {
        new Curtain { North = 70f, East = -150f, Lift = 10f, Height = 0.8f, Length = 0.8f, Seed = 0.37f, Tint = new Color(0.8f, 1f, 0.9f) },
        new Curtain { North = 0f, East = 0f, Lift = 0f, Height = 1f, Length = 1f, Seed = 0.11f, Tint = Color.white },
        new Curtain { North = -55f, East = 200f, Lift = 5f, Height = 0.7f, Length = 0.6f, Seed = 0.73f, Tint = new Color(0.9f, 0.85f, 1f) }
    };

    private struct Curtain
    {
        public float North;
        public float East;
        public float Lift;
        public float Height;
        public float Length;
        public float Seed;
        public Color Tint;
    }

    /// <summary>
    /// Without a sky root there is no sphere to sit on, so the aurora is skipped and TickAurora
    /// returns at once. The vertex arrays stay zero until the first tick fills them, and the
    /// renderer starts disabled.
    /// </summary>
    private void SetupAurora()
    {
        if (_skyRoot == null) return;

        const int columns = AuroraColumns, rows = AuroraRows;
        int vertexCount = Curtains.Length * columns * rows;
        _auroraVertices = new Vector3[vertexCount];
        _auroraUvs = new Vector2[vertexCount];
        _auroraColors = new Color32[vertexCount];

        // Every curtain goes into the same mesh, so the aurora is a single draw call.
        int[] triangles = new int[Curtains.Length * (columns - 1) * (rows - 1) * 6];
        int triangle = 0;
        for (int cu = 0; cu < Curtains.Length; cu++)
            for (int i = 0; i < columns - 1; i++)
                for (int j = 0; j < rows - 1; j++)
                {
                    // Vertex (curtain cu, column i, row j) sits at (cu × columns + i) × rows + j,
                    // and w is the same row one column on. For cu 0, i 2, j 3: v = 15 and w = 21.
                    // The two triangles cover the cell between rows j, j+1 of columns i, i+1.
                    int v = (cu * columns + i) * rows + j, w = v + rows;
                    triangles[triangle++] = v;
                    triangles[triangle++] = v + 1;
                    triangles[triangle++] = w + 1;
                    triangles[triangle++] = v;
                    triangles[triangle++] = w + 1;
                    triangles[triangle++] = w;
                }

        _auroraMesh = new Mesh
        {
            name = "Dawn Aurora"
        };
        // Marked dynamic because every vertex is rewritten many times a second.
        _auroraMesh.MarkDynamic();
        _auroraMesh.vertices = _auroraVertices;
        _auroraMesh.uv = _auroraUvs;
        _auroraMesh.colors32 = _auroraColors;
        _auroraMesh.triangles = triangles;

        _auroraTexture = PaintAurora();
        // Additive, and queue 2989 puts it just ahead of the stars at 2990, the shooting star at
        // 2992 and the moon at 2993.
        _auroraMaterial = NewSkyMaterial(_auroraTexture, true, 2989);
        _auroraRenderer = NewSkyRenderer("Aurora", _skyRoot.transform, _auroraMesh, _auroraMaterial);
    }

    private void TeardownAurora()
    {
        DestroyAll(_auroraMesh, _auroraMaterial, _auroraTexture);
        _auroraMesh = null;
        _auroraMaterial = null;
        _auroraTexture = null;
        _auroraRenderer = null;
    }

    private static Texture2D PaintAurora()
    {
        // The rays and the fade with height are painted once, so each frame only moves vertices.
        var texture = new Texture2D(512, 128, TextureFormat.RGBA32, true)
        {
            name = "Dawn Aurora",
            wrapModeU = TextureWrapMode.Repeat,
            wrapModeV = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4
        };

        // A fixed seed gives the same ray pattern on every load.
        var random = new System.Random(4096);
        int[] waveNumbers = { 3, 5, 8, 13, 21, 34, 55, 89 };
        var phase = new float[waveNumbers.Length];
        for (int i = 0; i < phase.Length; i++) phase[i] = (float)random.NextDouble() * Mathf.PI * 2f;

        // One ray strength per texture column. Wave k repeats k times across the width with weight
        // 1/√k, so wave 3 weighs about 0.58 and wave 89 about 0.11. Dividing by the summed weights
        // keeps the sum in 0..1; below 0.25 becomes 0, above 0.85 becomes 1, and the power of 1.8
        // sharpens the peaks.
        var wave = new float[512];
        for (int x = 0; x < 512; x++)
        {
            float sum = 0f, weight = 0f;
            for (int i = 0; i < waveNumbers.Length; i++)
            {
                float amplitude = 1f / Mathf.Sqrt(waveNumbers[i]);
                sum += amplitude * (0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2f * waveNumbers[i] * x / 512f + phase[i]));
                weight += amplitude;
            }
            // Thresholding a summed wave is what stops it looking like sine waves.
            wave[x] = Mathf.Pow(Mathf.Clamp01((sum / weight - 0.25f) / 0.6f), 1.8f);
        }

        var green = new Color(0.25f, 1f, 0.55f);
        var magenta = new Color(0.75f, 0.3f, 0.7f);

        var pixels = new Color32[512 * 128];
        for (int line = 0; line < 128; line++)
        {
            // Faded in over the bottom five per cent, brightest low down, magenta toward the top.
            float height = line / 127f;
            // Zero at the very bottom, about 0.9 at height 0.05, falling to about 0.06 at the top
            // row.
            float vertical = Ramp(0f, 0.05f, height) * (Mathf.Exp(-height * 2.6f) * 0.85f + 0.15f * Ramp(1f, 0.4f, height));
            Color above = Color.Lerp(green, magenta, Ramp(0.35f, 0.95f, height));
            for (int x = 0; x < 512; x++)
            {
                Color pixel = above;
                // The lerp weight grows from 0.35 at the bottom to 0.95 at the top, so the rays
                // barely show low down and break the curtain into strands higher up.
                pixel.a = Mathf.Clamp01(vertical * Mathf.Lerp(1f, 0.35f + 0.65f * wave[x], 0.35f + 0.6f * height));
                pixels[line * 512 + x] = pixel;
            }
        }
        texture.SetPixels32(pixels);
        // Mipmaps are built here and the CPU copy is then released, so the pixels cannot be read
        // back later.
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>
    /// Day 5 at 23:00 and day 6 at 03:00 both give night 5.
    /// </summary>
    private int NightIndex()
    {
        // A night counts from the evening, so the choice does not change at midnight.
        return _day - (_hour < 12f ? 1 : 0);
    }

    /// <summary>
    /// Fractional part of a large multiple of a sine, giving a repeatable value in 0..1 for each
    /// night; a different salt gives a different value for the same night.
    /// </summary>
    private static float NightRandom(int night, float salt)
    {
        return Mathf.Repeat(Mathf.Sin(night * 12.9898f + salt) * 43758.547f, 1f);
    }

    private bool AuroraTonight()
    {
        if (_aurora.Value == AuroraMode.EveryNight) return true;
        if (_aurora.Value == AuroraMode.Off) return false;
        // Under Sometimes, nights whose value falls below 0.34, about a third of them, get an
        // aurora.
        return NightRandom(NightIndex(), 4.1f) < 0.34f;
    }

    private void TickAurora()
    {
        if (_auroraRenderer == null) return;
        float now = Time.unscaledTime;

        // Zero until the sun is 10 degrees below the horizon and full at 16 below, then swaying by
        // up to 35% over roughly two minutes (period 2π / 0.05 ≈ 126 s) and dimmed by up to 40%
        // under a full moon high in the sky.
        float strength = AuroraTonight()
            ? Ramp(-10f, -16f, _sunElevation) * (0.65f + 0.35f * Mathf.Sin(now * 0.05f)) * (1f - 0.4f * Moonlight)
            : 0f;
        _auroraRenderer.enabled = strength > 0.01f;
        if (!_auroraRenderer.enabled) return;

        // Brightness is written every frame; geometry is only rebuilt at the rate below.
        _auroraMaterial.SetColor(BaseColor, new Color(1f, 1f, 1f, strength));

        if (now < _nextAuroraUpdate) return;
        _nextAuroraUpdate = now + 1f / 30f;

        // With the default noon azimuth of 180, north is +z and east is +x.
        Vector3 north = Direction(_noonAzimuth.Value + 180f, 0f);
        Vector3 east = Direction(_noonAzimuth.Value - 90f, 0f);
        // Each night turns the whole display by a repeatable angle between -70 and +70 degrees.
        var spin = Quaternion.AngleAxis(NightRandom(NightIndex(), 7.3f) * 140f - 70f, Vector3.up);
        Vector3 along = spin * east;
        Vector3 toward = spin * north;
        Vector3 northCenter = north * AuroraNorthOffset;

        const int columns = AuroraColumns, rows = AuroraRows;
        // A full turn, so the multipliers inside each sine below count whole waves along the
        // curtain.
        float phase = Mathf.PI * 2f;

        for (int cu = 0; cu < Curtains.Length; cu++)
        {
            var curtain = Curtains[cu];
            float seed = curtain.Seed;
            float length = AuroraLength * curtain.Length;
            Vector3 center = northCenter + toward * curtain.North + along * curtain.East;

            for (int i = 0; i < columns; i++)
            {
                float t = i / (float)(columns - 1);
                // Three sines sway the curtain sideways by at most 45 + 18 + 6 = 69 units, each
                // drifting at its own speed.
                float across = 45f * Mathf.Sin(phase * (1.1f * t + 0.017f * now + seed))
                             + 18f * Mathf.Sin(phase * (3.3f * t - 0.04f * now + seed * 2f))
                             + 6f * Mathf.Sin(phase * (7.9f * t + 0.07f * now));
                Vector3 ground = center + along * ((t - 0.5f) * length) + toward * across;

                // Lowered by the curvature of the earth, so the far ends sink toward the horizon.
                float radius = ground.magnitude;
                // Lowered by its squared distance from the camera over twice EarthRadius.
                float drop = radius * radius / (2f * EarthRadius);

                float bottom = AuroraBottom + curtain.Lift + 5f
                             * Mathf.Sin(phase * (1.7f * t + 0.023f * now + seed)) - drop;
                float height = AuroraHeight * curtain.Height
                             * (0.75f + 0.25f * Mathf.Sin(phase * (0.9f * t + 0.011f * now + seed * 3f)));

                // Faded at both ends, with one slow ripple and one faster shimmer along the length.
                float brightness = Ramp(0f, 0.12f, t) * Ramp(1f, 0.88f, t)
                                 * (0.55f + 0.45f * Mathf.Sin(phase * (2.3f * t - 0.035f * now + seed)))
                                 * (0.75f + 0.25f * Mathf.Sin(phase * (6.1f * t + 0.09f * now)));
                // The texture repeats every 90 units along the curtain and drifts slowly with time
                // so the rays crawl; the seed shifts each curtain's pattern.
                float u = t * length / 90f + now * 0.012f + seed;

                Color tinted = curtain.Tint;
                tinted.a = Mathf.Clamp01(brightness);
                Color32 color = tinted;

                for (int j = 0; j < rows; j++)
                {
                    float v = j / (float)(rows - 1);
                    Vector3 point = ground + Vector3.up * (bottom + height * v);
                    int index = (cu * columns + i) * rows + j;
                    // Normalised to radius 0.995, just inside the stars at radius 1; the sky
                    // root's scale sizes it with the rest of the sky.
                    _auroraVertices[index] = point.normalized * 0.995f;
                    _auroraUvs[index] = new Vector2(u, v);
                    _auroraColors[index] = color;
                }
            }
        }

        _auroraMesh.vertices = _auroraVertices;
        _auroraMesh.uv = _auroraUvs;
        _auroraMesh.colors32 = _auroraColors;
        // Fixed bounds that cover the whole unit sphere, so moving vertices never make the
        // renderer culled.
        _auroraMesh.bounds = SkyBounds;
    }
}

/// <summary>
/// The menu casts the index of AuroraModes to this, so the order follows that list.
/// </summary>
public enum AuroraMode
{
    Sometimes,
    EveryNight,
    Off
}
