/*
 * Colours the sky and builds the night sky. SetupSky saves the scene's ambient light, reflection
 * intensity and skybox, then swaps in a copy of the skybox whose colours ApplySky picks each frame
 * from five keys by the sun's elevation. SetupNightSky builds stars, moon and shooting star as
 * separate meshes with particle materials under one root; TickNightSky moves that root to the
 * camera each LateUpdate, scales it inside the far plane and updates each part. The teardowns
 * destroy everything made here and write the saved skybox and lighting back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

public partial class DawnPlugin
{
    // ---- sky and stars --------------------------------------------------------------------------

    // The sky is a copy of the world's own skybox material with its gradient, horizon, halo and sun
    // disc colours driven by the sun's height. Stars, moon and shooting stars are meshes on a sphere
    // that follows the camera.
    private const float MoonSize = 0.021f;
    /// <summary>
    /// Every sky renderer is put on this layer.
    /// </summary>
    private const int SkyLayer = 24;
    private const int MoonTextureSize = 128;
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
    /// <summary>
    /// Covers the unit sphere with margin in local space; it is set on sky meshes so moving
    /// vertices never make them culled.
    /// </summary>
    private static readonly Bounds SkyBounds = new Bounds(Vector3.zero, Vector3.one * 2.2f);

    private ConfigEntry<float> _nightBrightness;
    private ConfigEntry<float> _shootingStarSeconds;
    private ConfigEntry<bool> _stars;
    private ConfigEntry<bool> _twinkle;
    private ConfigEntry<bool> _shootingStars;
    private ConfigEntry<int> _starCount;
    private ConfigEntry<AuroraMode> _aurora;
    private Material _originalSkybox;
    private Material _skybox;
    private static readonly int SkyTop = Shader.PropertyToID("_SkyGradientTop");
    private static readonly int SkyBottom = Shader.PropertyToID("_SkyGradientBottom");
    private static readonly int HorizonColor = Shader.PropertyToID("_HorizonLineColor");
    private static readonly int HorizonAmount = Shader.PropertyToID("_HorizonLineContribution");
    private static readonly int HaloColor = Shader.PropertyToID("_SunHaloColor");
    private static readonly int HaloAmount = Shader.PropertyToID("_SunHaloContribution");
    private static readonly int SunDiscColor = Shader.PropertyToID("_SunDiscColor");
    private static readonly int SunDiscMultiplier = Shader.PropertyToID("_SunDiscMultiplier");

    /// <summary>
    /// The keys rise in elevation, -14 for night, -6, 0, 6 and 15 for day, and SkyAt depends on
    /// that order.
    /// </summary>
    private static readonly SkyKey BlueHourSky = new SkyKey
    {
        Elevation = -6f,
        Top = new Color(0.1f, 0.14f, 0.32f),
        Bottom = new Color(0.36f, 0.32f, 0.5f),
        Horizon = new Color(0.48f, 0.36f, 0.5f),
        HorizonAmount = 0.3f,
        Halo = new Color(0.7f, 0.45f, 0.5f),
        HaloAmount = 0f
    };
    private static readonly SkyKey SunsetSky = new SkyKey
    {
        Elevation = 0f,
        Top = new Color(0.3f, 0.42f, 0.68f),
        Bottom = new Color(1f, 0.58f, 0.38f),
        Horizon = new Color(1f, 0.52f, 0.32f),
        HorizonAmount = 0.45f,
        Halo = new Color(1f, 0.55f, 0.3f),
        HaloAmount = 0.5f
    };
    private static readonly SkyKey GoldenHourSky = new SkyKey
    {
        Elevation = 6f,
        Top = new Color(0.48f, 0.72f, 0.88f),
        Bottom = new Color(0.98f, 0.86f, 0.7f),
        Horizon = new Color(1f, 0.8f, 0.58f),
        HorizonAmount = 0.3f,
        Halo = new Color(1f, 0.78f, 0.5f),
        HaloAmount = 0.25f
    };

    private SkyKey _daySky;
    /// <summary>
    /// The last colours from SkyAt, reused by the water.
    /// </summary>
    private SkyKey _currentSky;
    /// <summary>
    /// Index 0 is rewritten every frame by ApplySky.
    /// </summary>
    private readonly SkyKey[] _skyKeys = new SkyKey[5];
    private Color _originalSunDiscColor;
    private float _originalSunDiscMultiplier;

    private float _originalReflection;
    private SphericalHarmonicsL2 _originalAmbient;
    /// <summary>
    /// Ambient is only written back when it was saved in this setup.
    /// </summary>
    private bool _ambientSaved;
    private Scene _skyScene;
    private Light _sunLight;
    private readonly Color[] _lightColorKeys = new Color[5];

    private Quaternion _originalSunRotation;
    private Color _originalSunColor;
    private float _originalSunIntensity;
    private float _originalShadowStrength;
    private readonly List<TintedColor> _tintedColors = new List<TintedColor>();
    private readonly List<LightColorFlag> _lightColorFlags = new List<LightColorFlag>();
    private readonly List<LightColorFlag> _fireLightFlags = new List<LightColorFlag>();
    private readonly List<FireBands> _fireBands = new List<FireBands>();
    private readonly List<ToonShadeStep> _toonSteps = new List<ToonShadeStep>();
    private readonly List<SwappedShader> _swappedShaders = new List<SwappedShader>();
    /// <summary>
    /// Materials already sorted by ScanMaterials; cleared on teardown so the next world scans
    /// everything again.
    /// </summary>
    private readonly HashSet<Material> _seenMaterials = new HashSet<Material>();
    private readonly HashSet<string> _loggedPortraitCameras = new HashSet<string>();
    /// <summary>
    /// Height of the directional light's direction, from ApplySun, which drives the toon shade
    /// scale.
    /// </summary>
    private float _lightHeight = 1f;
    private Shader _unlitShader;
    private Color _worldTint = Color.white;
    private Color _appliedTint = Color.clear;
    private float _appliedShadeScale = -1f;
    private float _nextMaterialScan;

    private Shader _particleShader;
    private GameObject _skyRoot;
    private Transform _starSphere;
    private Transform _moonTransform;
    private Mesh _starMesh;
    private Mesh _moonMesh;
    private Mesh _shootingStarMesh;
    private Material _starMaterial;
    private Material _moonMaterial;
    private Material _shootingStarMaterial;
    private MeshRenderer _starRenderer;
    private MeshRenderer _moonRenderer;
    private MeshRenderer _shootingStarRenderer;
    private Texture2D _starTexture;
    private Texture2D _moonTexture;
    private Texture2D _shootingStarTexture;
    private Color32[] _starColors;
    private Color32[] _starVertexColors;
    private Color32[] _moonPixels;
    private float[] _twinkleSpeed;
    private float[] _twinkleOffset;
    private float[] _moonAlbedo;
    private Vector3[] _starDirections;
    private float _nextTwinkle;
    private float _nextShootingStar;
    private bool _shootingStarActive;
    private float _shootingStarStart;
    private float _shootingStarDuration;
    private float _shootingStarArc;
    private Vector3 _shootingStarFrom;
    private Vector3 _shootingStarAxis;
    /// <summary>
    /// -1 makes TickMoon paint the texture on its first visible frame.
    /// </summary>
    private float _paintedMoonPhase = -1f;
    private readonly Vector3[] _shootingStarVertices = new Vector3[4];

    private struct SkyKey
    {
        public float Elevation;
        public Color Top;
        public Color Bottom;
        public Color Horizon;
        public float HorizonAmount;
        public Color Halo;
        public float HaloAmount;

        /// <summary>
        /// Blends every field, elevation included.
        /// </summary>
        public static SkyKey Lerp(SkyKey a, SkyKey b, float t) => new SkyKey
        {
            Elevation = Mathf.Lerp(a.Elevation, b.Elevation, t),
            Top = Color.Lerp(a.Top, b.Top, t),
            Bottom = Color.Lerp(a.Bottom, b.Bottom, t),
            Horizon = Color.Lerp(a.Horizon, b.Horizon, t),
            HorizonAmount = Mathf.Lerp(a.HorizonAmount, b.HorizonAmount, t),
            Halo = Color.Lerp(a.Halo, b.Halo, t),
            HaloAmount = Mathf.Lerp(a.HaloAmount, b.HaloAmount, t)
        };
    }

    private void BindSky()
    {
        _nightBrightness = Config.Bind("Sky", "NightBrightness", 0.55f,
            "How bright the world stays on the darkest night (0 to 1).");
        _stars = Config.Bind("Sky", "Stars", true, "Show stars at night.");
        _twinkle = Config.Bind("Sky", "Twinkle", true, "Stars twinkle.");
        // Read only when the stars are built, so a change shows after the next world load.
        _starCount = Config.Bind("Sky", "StarCount", 1500, "Number of stars, 0 to 6000 (applies on next world load).");
        _shootingStars = Config.Bind("Sky", "ShootingStars", true, "Show shooting stars at night.");
        _shootingStarSeconds = Config.Bind("Sky", "ShootingStarSeconds", 60f,
            "Average seconds between shooting stars at night (5 or more).");
        _aurora = Config.Bind("Sky", "Aurora", AuroraMode.Sometimes,
            "Sometimes = about one night in three.");
    }

    /// <summary>
    /// Ambient and reflection are saved before the skybox check, so ApplySky can still dim the
    /// world and TeardownSky can restore it when sky colours are off.
    /// </summary>
    private void SetupSky()
    {
        _originalAmbient = RenderSettings.ambientProbe;
        _originalReflection = RenderSettings.reflectionIntensity;
        _ambientSaved = true;
        _skyScene = SceneManager.GetActiveScene();
        _originalSkybox = RenderSettings.skybox;
        // Only SkyTop is checked; the other properties read below are assumed to come with it.
        if (_originalSkybox == null || !_originalSkybox.HasProperty(SkyTop))
        {
            Logger.LogWarning("Sky material not recognised, sky colors off.");
            return;
        }
        // A copy, so the world's own skybox material is never changed; the name starts with
        // "Dawn", which ScanMaterials skips.
        _skybox = new Material(_originalSkybox) { name = "Dawn Sky" };
        RenderSettings.skybox = _skybox;

        // Above 15 degrees the world's own sky colours are used unchanged.
        _daySky = new SkyKey
        {
            Elevation = 15f,
            Top = _originalSkybox.GetColor(SkyTop),
            Bottom = _originalSkybox.GetColor(SkyBottom),
            Horizon = _originalSkybox.GetColor(HorizonColor),
            HorizonAmount = _originalSkybox.GetFloat(HorizonAmount),
            Halo = _originalSkybox.GetColor(HaloColor),
            HaloAmount = _originalSkybox.GetFloat(HaloAmount)
        };
        _originalSunDiscColor = _originalSkybox.GetColor(SunDiscColor);
        _originalSunDiscMultiplier = _originalSkybox.GetFloat(SunDiscMultiplier);

        // Key 0 is the night, rebuilt each frame for the moon; the last key is the world's own sky.
        _skyKeys[1] = BlueHourSky;
        _skyKeys[2] = SunsetSky;
        _skyKeys[3] = GoldenHourSky;
        _skyKeys[4] = _daySky;
    }

    private void TeardownSky()
    {
        // Lighting settings are only put back in the scene they were read from.
        if (_ambientSaved && SceneManager.GetActiveScene() == _skyScene)
        {
            RenderSettings.ambientProbe = _originalAmbient;
            RenderSettings.reflectionIntensity = _originalReflection;
        }
        _ambientSaved = false;

        if (_skybox == null) return;
        // The original skybox only goes back if nothing else has replaced ours meanwhile.
        if (RenderSettings.skybox == _skybox) RenderSettings.skybox = _originalSkybox;
        Destroy(_skybox);
        _skybox = null;
    }

    /// <summary>
    /// At or below -14 degrees the sky is this key alone, so moonlight is the only thing that
    /// changes it.
    /// </summary>
    private SkyKey NightSkyKey()
    {
        // Night colours are lifted a little by moonlight.
        return new SkyKey
        {
            Elevation = -14f,
            Top = Color.Lerp(new Color(0.012f, 0.02f, 0.055f), new Color(0.035f, 0.06f, 0.14f), Moonlight),
            Bottom = Color.Lerp(new Color(0.04f, 0.06f, 0.12f), new Color(0.08f, 0.12f, 0.22f), Moonlight),
            Horizon = Color.Lerp(new Color(0.07f, 0.09f, 0.16f), new Color(0.12f, 0.15f, 0.25f), Moonlight),
            HorizonAmount = 0.15f,
            Halo = new Color(0.55f, 0.62f, 0.8f),
            HaloAmount = 0.25f * Moonlight
        };
    }

    /// <summary>
    /// Below the first key returns night, above the last returns day, otherwise the two
    /// neighbouring keys are blended with a smoothstep. A sun at 3 degrees lies between SunsetSky
    /// at 0 and GoldenHourSky at 6: Ramp gives 0.5, so every colour is halfway.
    /// </summary>
    private SkyKey SkyAt(float elevation)
    {
        if (elevation <= _skyKeys[0].Elevation) return _skyKeys[0];
        for (int i = 1; i < _skyKeys.Length; i++)
        {
            if (elevation <= _skyKeys[i].Elevation)
                return SkyKey.Lerp(_skyKeys[i - 1], _skyKeys[i],
                    Ramp(_skyKeys[i - 1].Elevation, _skyKeys[i].Elevation, elevation));
        }
        return _skyKeys[_skyKeys.Length - 1];
    }

    private void ApplySky()
    {
        // Rebuilt each frame because moonlight changes with phase and moon height.
        _skyKeys[0] = NightSkyKey();

        if (_skybox != null)
        {
            _currentSky = SkyAt(_sunElevation);
            WriteSky(_currentSky);
            // The sun disc is orange at the horizon and takes its own colour back by 10 degrees
            // up.
            _skybox.SetColor(SunDiscColor, Color.Lerp(new Color(1f, 0.7f, 0.45f), _originalSunDiscColor,
                Ramp(0f, 10f, _sunElevation)));
            // The disc is gone below -1.5 degrees and at full strength from 0.5 up.
            _skybox.SetFloat(SunDiscMultiplier,
                _originalSunDiscMultiplier * Ramp(-1.5f, 0.5f, _sunElevation));
        }

        float daylight = Ramp(-10f, 10f, _sunElevation);
        // Ambient blends from the world's own at 10 degrees up to this dim blue at 10 below. It is
        // divided by 0.4, so the default brightness of 0.55 scales it by 1.375, and a full moon
        // high in the sky doubles it.
        Color night = new Color(0.1f, 0.12f, 0.2f) * (_nightBrightness.Value / 0.4f) * (1f + Moonlight);
        SphericalHarmonicsL2 dark = default;
        dark.AddAmbientLight(night);
        // Spherical harmonics add and scale per coefficient, so this is a straight blend: at
        // daylight 0.5 each side gives half.
        RenderSettings.ambientProbe = _originalAmbient * daylight + dark * (1f - daylight);
        RenderSettings.reflectionIntensity = Mathf.Lerp(0.2f, _originalReflection, daylight);
    }

    /// <summary>
    /// Used while a portrait camera renders.
    /// </summary>
    private void WriteDaySky()
    {
        if (_skybox == null) return;
        WriteSky(_daySky);
        _skybox.SetColor(SunDiscColor, _originalSunDiscColor);
        _skybox.SetFloat(SunDiscMultiplier, _originalSunDiscMultiplier);
    }

    /// <summary>
    /// Callers make sure _skybox is not null first.
    /// </summary>
    private void WriteSky(SkyKey key)
    {
        _skybox.SetColor(SkyTop, key.Top);
        _skybox.SetColor(SkyBottom, key.Bottom);
        _skybox.SetColor(HorizonColor, key.Horizon);
        _skybox.SetFloat(HorizonAmount, key.HorizonAmount);
        _skybox.SetColor(HaloColor, key.Halo);
        _skybox.SetFloat(HaloAmount, key.HaloAmount);
    }

    // ---- night sky ------------------------------------------------------------------------------

    private void SetupNightSky()
    {
        // Without this shader no sky root is made, which also leaves out the aurora and the lamp
        // halos.
        _particleShader = FindShader("Universal Render Pipeline/Particles/Unlit");
        if (_particleShader == null)
        {
            Logger.LogWarning("Particle shader missing, night sky off.");
            return;
        }
        _skyRoot = new GameObject("Dawn Sky");
        _starSphere = new GameObject("Stars").transform;
        _starSphere.SetParent(_skyRoot.transform, false);
        BuildStars();
        BuildMoon();
        BuildShootingStar();
        // The first shooting star is possible five seconds after setup.
        _nextShootingStar = Time.unscaledTime + 5f;
    }

    /// <summary>
    /// Renderers go with the root, but meshes, materials and textures are separate objects and are
    /// destroyed one by one.
    /// </summary>
    private void TeardownNightSky()
    {
        if (_skyRoot != null) Destroy(_skyRoot);
        _skyRoot = null;
        DestroyAll(_starMesh, _moonMesh, _shootingStarMesh, _starMaterial, _moonMaterial, _shootingStarMaterial,
                   _starTexture, _moonTexture, _shootingStarTexture);
        _starMesh = _moonMesh = _shootingStarMesh = null;
        _starMaterial = _moonMaterial = _shootingStarMaterial = null;
        _starTexture = _moonTexture = _shootingStarTexture = null;
        _shootingStarActive = false;
        _paintedMoonPhase = -1f;
    }

    private Material NewSkyMaterial(Texture texture, bool additive, int queue)
    {
        // The name starts with "Dawn", so ScanMaterials never tints the plugin's own sky
        // materials.
        var material = new Material(_particleShader) { name = "Dawn Sky Part" };
        material.renderQueue = queue;
        // Additive for glows, alpha blended for the moon; depth is not written, so draw order
        // comes from the queue.
        MakeTransparent(material, additive, 0f);
        material.SetTexture(BaseMap, texture);
        material.SetColor(BaseColor, Color.white);
        return material;
    }

    private static MeshRenderer NewSkyRenderer(string name, Transform parent, Mesh mesh, Material material)
    {
        var go = new GameObject(name) { layer = SkyLayer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        // Starts hidden; each tick enables its renderer once its strength is high enough.
        renderer.enabled = false;
        return renderer;
    }

    private static Texture2D NewTexture(int width, int height, string name)
    {
        return new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = name,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
    }

    /// <summary>
    /// Pixels are filled row by row from y = 0. No mipmaps, and the CPU copy is released after
    /// upload.
    /// </summary>
    private static Texture2D PaintTexture(int width, int height, string name, Func<int, int, Color> paint)
    {
        Texture2D texture = NewTexture(width, height, name);
        var pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = paint(x, y);
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Each quad's four vertices take the order SetQuad writes: corner minus right minus up, then
    /// up, then the opposite corner, then down. u runs from uStart to uStart + uWidth and v from 0
    /// at the bottom to 1 at the top.
    /// </summary>
    private static Mesh NewQuadMesh(string name, Vector3[] vertices, Color32[] colors, Func<int, float> uStart, float uWidth)
    {
        int quads = vertices.Length / 4;
        var uvs = new Vector2[quads * 4];
        var triangles = new int[quads * 6];
        for (int q = 0; q < quads; q++)
        {
            int v = q * 4;
            int t = q * 6;
            float u0 = uStart(q);
            float u1 = u0 + uWidth;
            uvs[v] = new Vector2(u0, 0f);
            uvs[v + 1] = new Vector2(u0, 1f);
            uvs[v + 2] = new Vector2(u1, 1f);
            uvs[v + 3] = new Vector2(u1, 0f);
            // Two triangles per quad, both wound the same way.
            triangles[t] = v;
            triangles[t + 1] = v + 1;
            triangles[t + 2] = v + 2;
            triangles[t + 3] = v;
            triangles[t + 4] = v + 2;
            triangles[t + 5] = v + 3;
        }
        var mesh = new Mesh { name = name };
        mesh.MarkDynamic();
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.colors32 = colors;
        mesh.triangles = triangles;
        return mesh;
    }

    private static Mesh NewSingleQuad(string name)
    {
        var vertices = new Vector3[4];
        // Right and up are half-extents, so the quad spans -1..1 on each axis before scaling.
        SetQuad(vertices, 0, Vector3.zero, Vector3.right, Vector3.up);
        return NewQuadMesh(name, vertices, WhiteColors(4), _ => 0f, 1f);
    }

    private static Color32[] WhiteColors(int count)
    {
        var colors = new Color32[count];
        for (int i = 0; i < count; i++) colors[i] = new Color32(255, 255, 255, 255);
        return colors;
    }

    /// <summary>
    /// Right and up are half-extents, not full sizes.
    /// </summary>
    private static void SetQuad(Vector3[] vertices, int index, Vector3 center, Vector3 right, Vector3 up)
    {
        int v = index * 4;
        vertices[v] = center - right - up;
        vertices[v + 1] = center - right + up;
        vertices[v + 2] = center + right + up;
        vertices[v + 3] = center + right - up;
    }

    /// <summary>
    /// A fixed seed and six random draws per star mean the first N stars are the same for any star
    /// count.
    /// </summary>
    private void BuildStars()
    {
        int count = _starCount.Value;
        var random = new System.Random(7341);
        var vertices = new Vector3[count * 4];
        _starColors = new Color32[count];
        _starVertexColors = new Color32[count * 4];
        _twinkleSpeed = new float[count];
        _twinkleOffset = new float[count];
        _starDirections = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            // Evenly spread over the sphere.
            float y = (float)random.NextDouble() * 2f - 1f;
            float angle = (float)random.NextDouble() * Mathf.PI * 2f;
            float ring = Mathf.Sqrt(1f - y * y);
            Vector3 direction = new Vector3(ring * Mathf.Cos(angle), y, ring * Mathf.Sin(angle));

            // Most stars are faint and small, a few are bright.
            float magnitude = Mathf.Pow((float)random.NextDouble(), 2.6f);
            // Most stars are small: half have magnitude under 0.5^2.6 ≈ 0.165, which gives a size
            // under about 0.0019.
            float size = Mathf.Lerp(0.0013f, 0.0048f, magnitude);
            float hue = (float)random.NextDouble();
            // About 15% bluish, 60% white, 17% warm and 8% orange.
            Color color = hue < 0.15f ? new Color(0.75f, 0.85f, 1f)
                        : hue < 0.75f ? Color.white
                        : hue < 0.92f ? new Color(1f, 0.95f, 0.8f)
                        : new Color(1f, 0.8f, 0.6f);
            color.a = Mathf.Lerp(0.25f, 1f, magnitude);
            _starColors[i] = color;
            _starDirections[i] = direction;
            _twinkleSpeed[i] = Mathf.Lerp(2f, 7f, (float)random.NextDouble());
            _twinkleOffset[i] = (float)random.NextDouble() * 100f;

            // Near the poles the cross with up would vanish, so forward is used to build the
            // star's flat basis.
            Vector3 right = Vector3.Cross(Mathf.Abs(direction.y) > 0.99f ? Vector3.forward : Vector3.up, direction).normalized;
            Vector3 up = Vector3.Cross(direction, right);
            SetQuad(vertices, i, direction, right * size, up * size);
        }
        // Vertex colours start at zero and are filled by TickStars before the renderer is turned
        // on.
        _starMesh = NewQuadMesh("Dawn Stars", vertices, _starVertexColors, _ => 0f, 1f);
        _starMesh.bounds = SkyBounds;
        _starTexture = PaintTexture(32, 32, "Dawn Star", (x, y) =>
        {
            float ax = (x + 0.5f) / 16f - 1f;
            float ay = (y + 0.5f) / 16f - 1f;
            float radius = ax * ax + ay * ay;
            // A broad glow plus a brighter narrow core.
            return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Exp(-radius * 9f) + 0.6f * Mathf.Exp(-radius * 60f)));
        });
        _starMaterial = NewSkyMaterial(_starTexture, true, 2990);
        _starRenderer = NewSkyRenderer("Stars", _starSphere, _starMesh, _starMaterial);
    }

    private void BuildMoon()
    {
        _moonMesh = NewSingleQuad("Dawn Moon");
        _moonTexture = NewTexture(MoonTextureSize, MoonTextureSize, "Dawn Moon");
        _moonPixels = new Color32[MoonTextureSize * MoonTextureSize];
        _moonAlbedo = new float[MoonTextureSize * MoonTextureSize];

        var random = new System.Random(2210);
        // Seven large seas and nineteen small craters, with a fixed seed so the moon looks the
        // same every load.
        var craters = new Vector4[26];
        for (int i = 0; i < craters.Length; i++)
        {
            bool sea = i < 7;
            // Centres within ±0.7 of the disc's middle; seas 0.2 to 0.45 across in radius and 0.22
            // deep, craters 0.04 to 0.12 and 0.12 deep.
            craters[i] = new Vector4((float)random.NextDouble() * 1.4f - 0.7f, (float)random.NextDouble() * 1.4f - 0.7f,
                sea ? 0.2f + 0.25f * (float)random.NextDouble() : 0.04f + 0.08f * (float)random.NextDouble(),
                sea ? 0.22f : 0.12f);
        }
        for (int y = 0; y < MoonTextureSize; y++)
        {
            for (int x = 0; x < MoonTextureSize; x++)
            {
                float px = (x + 0.5f) / 64f - 1f;
                float py = (y + 0.5f) / 64f - 1f;
                float albedo = 1f;
                foreach (Vector4 crater in craters)
                {
                    float d = Mathf.Sqrt((px - crater.x) * (px - crater.x) + (py - crater.y) * (py - crater.y)) / crater.z;
                    // Darkening is deepest at a crater's centre and falls to zero at its rim.
                    if (d < 1f) albedo -= crater.w * (1f - d * d);
                }
                // Overlaps can stack, so albedo is held between 0.55 and 1.
                _moonAlbedo[y * MoonTextureSize + x] = Mathf.Clamp(albedo, 0.55f, 1f);
            }
        }
        // Alpha blended and drawn after the stars, so its dark side mostly hides the stars behind
        // it.
        _moonMaterial = NewSkyMaterial(_moonTexture, false, 2993);
        _moonTransform = new GameObject("Moon").transform;
        _moonTransform.SetParent(_skyRoot.transform, false);
        // The quad spans ±1 before scaling, so the disc's half-width is 2.1% of the sphere's
        // radius, about 1.2 degrees as seen from the centre.
        _moonTransform.localScale = Vector3.one * MoonSize;
        _moonRenderer = NewSkyRenderer("Disc", _moonTransform, _moonMesh, _moonMaterial);
    }

    /// <summary>
    /// The light direction turns with the phase: 0 points away from the viewer and leaves the face
    /// dark, 0.5 points at the viewer and lights it fully, and 0.25 lights the +x half.
    /// </summary>
    private void PaintMoon(float phase)
    {
        _paintedMoonPhase = phase;
        float angle = phase * Mathf.PI * 2f;
        Vector3 light = new Vector3(Mathf.Sin(angle), 0f, -Mathf.Cos(angle));
        Color dark = new Color(0.03f, 0.035f, 0.05f);
        Color lit = new Color(0.97f, 0.96f, 0.9f);
        for (int y = 0; y < MoonTextureSize; y++)
        {
            for (int x = 0; x < MoonTextureSize; x++)
            {
                int index = y * MoonTextureSize + x;
                float px = (x + 0.5f) / 64f - 1f;
                float py = (y + 0.5f) / 64f - 1f;
                float r2 = px * px + py * py;
                if (r2 >= 1f)
                {
                    _moonPixels[index] = new Color32(0, 0, 0, 0);
                    continue;
                }
                // Alpha fades over the outer 1/48 of the radius to smooth the edge.
                float edge = Mathf.Clamp01((1f - Mathf.Sqrt(r2)) * 48f);
                float depth = Mathf.Sqrt(1f - r2);
                float shade = Ramp(-0.04f, 0.08f, px * light.x + depth * light.z);
                // Albedo falls from 1 at the centre to 0.82 at the rim.
                float albedo = _moonAlbedo[index] * (0.82f + 0.18f * depth);
                Color color = Color.Lerp(dark, lit * albedo, shade);
                color.a = edge * Mathf.Lerp(0.85f, 1f, shade);
                _moonPixels[index] = color;
            }
        }
        _moonTexture.SetPixels32(_moonPixels);
        // The texture stays readable because SetPixels32 writes to it again whenever the phase
        // moves.
        _moonTexture.Apply(false, false);
    }

    private void BuildShootingStar()
    {
        _shootingStarMesh = NewSingleQuad("Dawn Shooting Star");
        _shootingStarTexture = PaintTexture(128, 16, "Dawn Shooting Star", (x, y) =>
        {
            float along = (x + 0.5f) / 128f;
            float across = (y + 0.5f) / 16f * 2f - 1f;
            // A tail that brightens along x toward a bright head spot at the right end.
            float alpha = Mathf.Pow(along, 2.2f) * Mathf.Exp(-across * across * 5f)
                        + Mathf.Exp(-((1f - along) * (1f - along)) * 900f) * Mathf.Exp(-across * across * 3f);
            return new Color(1f, 0.97f, 0.9f, Mathf.Clamp01(alpha));
        });
        _shootingStarMaterial = NewSkyMaterial(_shootingStarTexture, true, 2992);
        _shootingStarRenderer = NewSkyRenderer("Shooting Star", _skyRoot.transform, _shootingStarMesh, _shootingStarMaterial);
    }

    private void TickNightSky()
    {
        if (_skyRoot == null) return;
        Camera camera = MainCamera();
        if (camera == null) return;
        _skyRoot.transform.SetPositionAndRotation(camera.transform.position, Quaternion.identity);
        // The sky sits at 90% of the far clip plane, capped at 900, so it is never clipped;
        // following the camera keeps it out of reach.
        _skyRoot.transform.localScale = Vector3.one * Mathf.Min(900f, camera.farClipPlane * 0.9f);
        TickStars();
        TickMoon();
        TickShootingStar();
    }

    private void TickStars()
    {
        // The sky turns once a day around a tilted pole, plus a little each day for the year.
        Vector3 pole = Direction(_noonAzimuth.Value + 180f, 50f);
        // One full turn per in-game day around the tilted pole, plus 0.9856 degrees per day, which
        // comes to about 359.8 degrees over 365 days.
        _starSphere.localRotation = Quaternion.AngleAxis(_hour / 24f * 360f + _day * 0.9856474f, pole);
        // Stars need darkness and fade by up to 35% under a full moon high in the sky.
        float strength = _stars.Value ? _darkness * (1f - 0.35f * Moonlight) : 0f;
        _starRenderer.enabled = strength > 0.01f;
        if (!_starRenderer.enabled) return;
        _starMaterial.SetColor(BaseColor, new Color(1f, 1f, 1f, strength));

        float now = Time.unscaledTime;
        if (now < _nextTwinkle) return;
        // Star colours are refreshed 20 times a second.
        _nextTwinkle = now + 0.05f;

        Quaternion rotation = _starSphere.localRotation;
        bool twinkle = _twinkle.Value;
        for (int i = 0; i < _starDirections.Length; i++)
        {
            float height = (rotation * _starDirections[i]).y;
            // Stars fade out over the last stretch before they sink below the horizon.
            float horizon = Ramp(-0.02f, 0.12f, height);
            // Stars low in the sky twinkle more.
            float depth = twinkle ? Mathf.Lerp(0.9f, 0.55f, Ramp(0f, 0.6f, height)) : 0f;
            float time = now * _twinkleSpeed[i] + _twinkleOffset[i];
            // A mix of three sines with weights summing to 1, so the noise stays in -1..1.
            float noise = Mathf.Sin(time) * 0.5f + Mathf.Sin(time * 2.31f + _twinkleOffset[i]) * 0.3f + Mathf.Sin(time * 4.7f) * 0.2f;
            Color32 color = _starColors[i];
            // Alpha is cut by depth × noise² × 1.6, clamped, so dips are brief: with noise 0.5 a
            // high star loses 0.55 × 0.4 = 22%. With Twinkle off depth is 0 and only the horizon
            // fade applies.
            color.a = (byte)(color.a * horizon * (1f - depth * Mathf.Clamp01(noise * noise * 1.6f)));
            int v = i * 4;
            _starVertexColors[v] = _starVertexColors[v + 1] = _starVertexColors[v + 2] = _starVertexColors[v + 3] = color;
        }
        _starMesh.colors32 = _starVertexColors;
    }

    private void TickMoon()
    {
        // Fades in as the moon rises through -1.5 to 1.5 degrees, and only once the sun is below
        // -1, fully by -6.
        float strength = Ramp(-1.5f, 1.5f, _moonElevation) * Ramp(-1f, -6f, _sunElevation);
        _moonRenderer.enabled = strength > 0.01f;
        if (!_moonRenderer.enabled) return;

        // The texture is only repainted when the phase has moved noticeably.
        float change = Mathf.Abs(Mathf.DeltaAngle(_moonPhase * 360f, _paintedMoonPhase * 360f)) / 360f;
        // DeltaAngle handles the wrap, so 0.998 to 0.001 counts as a change of 0.003. With eight
        // days per cycle a repaint comes about every 46 in-game minutes.
        if (_paintedMoonPhase < 0f || change > 0.004f) PaintMoon(_moonPhase);

        // Near the zenith up would be parallel to the view direction, so forward is used instead.
        Vector3 up = Mathf.Abs(_moonDirection.y) > 0.98f ? Vector3.forward : Vector3.up;
        _moonTransform.SetLocalPositionAndRotation(_moonDirection * 0.97f, Quaternion.LookRotation(_moonDirection, up));
        _moonMaterial.SetColor(BaseColor, new Color(1f, 1f, 1f, strength));
    }

    private void TickShootingStar()
    {
        float now = Time.unscaledTime;
        // When disabled or not dark enough the next try is only rescheduled, so stars do not pile
        // up at dusk.
        if (!_shootingStarActive && now >= _nextShootingStar)
        {
            if (_shootingStars.Value && _darkness > 0.6f) SpawnShootingStar();
            else ScheduleShootingStar();
        }
        if (!_shootingStarActive)
        {
            _shootingStarRenderer.enabled = false;
            return;
        }

        float t = (now - _shootingStarStart) / _shootingStarDuration;
        if (t >= 1f)
        {
            _shootingStarActive = false;
            _shootingStarRenderer.enabled = false;
            ScheduleShootingStar();
            return;
        }

        // A streak whose tail trails behind the head along the same arc.
        float arc = _shootingStarArc * t;
        Vector3 head = Quaternion.AngleAxis(arc, _shootingStarAxis) * _shootingStarFrom;
        // The tail lags 40% of the arc behind the head and starts at the spawn point, so the
        // streak grows from nothing.
        Vector3 tail = Quaternion.AngleAxis(Mathf.Max(0f, arc - _shootingStarArc * 0.4f), _shootingStarAxis) * _shootingStarFrom;
        // At t = 0 head and tail coincide, so the direction of travel is taken from the rotation
        // axis.
        Vector3 along = (head - tail).sqrMagnitude > 1e-08f ? (head - tail).normalized : Vector3.Cross(_shootingStarAxis, _shootingStarFrom);
        Vector3 side = Vector3.Cross(along, head).normalized * 0.0026f;
        // The tail is 0.3 times as wide as the head, and everything sits at radius 0.98.
        _shootingStarVertices[0] = (tail - side * 0.3f) * 0.98f;
        _shootingStarVertices[1] = (tail + side * 0.3f) * 0.98f;
        _shootingStarVertices[2] = (head + side) * 0.98f;
        _shootingStarVertices[3] = (head - side) * 0.98f;
        _shootingStarMesh.vertices = _shootingStarVertices;
        _shootingStarMesh.bounds = SkyBounds;
        // Alpha is sin(πt): 0 at the start, full halfway and 0 at the end.
        _shootingStarMaterial.SetColor(BaseColor, new Color(1f, 1f, 1f, Mathf.Sin(t * Mathf.PI)));
        _shootingStarRenderer.enabled = true;
    }

    private void SpawnShootingStar()
    {
        // Somewhere in front of the camera where it can be seen, falling downward.
        float azimuth = UnityEngine.Random.Range(0f, 360f);
        // With a camera, the star spawns within ±60 degrees of the way it faces, at 40 to 75
        // degrees above the horizon.
        Camera camera = MainCamera();
        if (camera != null)
        {
            Vector3 forward = camera.transform.forward;
            azimuth = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg + UnityEngine.Random.Range(-60f, 60f);
        }
        _shootingStarFrom = Direction(azimuth, UnityEngine.Random.Range(40f, 75f));
        // A random direction at right angles to the start point, flipped to point downward;
        // rotating about from × heading moves the star along it.
        Vector3 heading = Vector3.Cross(_shootingStarFrom, UnityEngine.Random.onUnitSphere).normalized;
        if (heading.y > 0f) heading = -heading;
        _shootingStarAxis = Vector3.Cross(_shootingStarFrom, heading).normalized;
        _shootingStarArc = UnityEngine.Random.Range(30f, 55f);
        _shootingStarDuration = UnityEngine.Random.Range(0.9f, 1.8f);
        _shootingStarStart = Time.unscaledTime;
        _shootingStarActive = true;
    }

    private void ScheduleShootingStar()
    {
        float wait = -Mathf.Log(1f - UnityEngine.Random.Range(0f, 0.999f)) * _shootingStarSeconds.Value;
        // Exponential waits around the configured average. The draw stops at 0.999, so the longest
        // wait is about 6.9 times the average, and waits under 2 s become 2 s.
        _nextShootingStar = Time.unscaledTime + Mathf.Max(2f, wait);
    }
}
