/*
 * Tints materials the directional light does not fully reach. ScanMaterials sorts every loaded
 * material by shader and name into lists that keep original values: colours to multiply, toon
 * light-colour flags and shade steps, fire bands and flags, screens, unlit water, and legacy
 * transparent materials moved to the URP unlit shader. ApplySun hands the light colour to
 * UpdateWorldTint, and TickTint rescans every ten seconds and rewrites the lists only when the
 * tint or shade scale has moved. Camera callbacks give portrait cameras daylight and put night
 * back after they render, and TeardownTint unhooks first, then restores every original.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public partial class DawnPlugin
{
    // Unlit and toon materials ignore or only partly follow the directional light, so their colours
    // are tinted by hand to match the light, and put back on teardown.
    private const float MidnightFoamBrightness = 0.5f;
    /// <summary>
    /// Toon and fire materials whose properties blend toward the light's colour.
    /// </summary>
    private static readonly int[] LightColorFlags = Array.ConvertAll<string, int>(new[]
    {
        "_Is_LightColor_Base", "_Is_LightColor_1st_Shade", "_Is_LightColor_2nd_Shade", "_Is_LightColor_HighColor",
        "_Is_LightColor_RimLight", "_Is_LightColor_Ap_RimLight", "_Is_LightColor_MatCap", "_Is_LightColor_Outline",
        "_Is_LightColor_AR"
    }, Shader.PropertyToID);
    private static readonly int BaseStep = Shader.PropertyToID("_BaseColor_Step");
    private static readonly int ShadeStep = Shader.PropertyToID("_ShadeColor_Step");
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly int OutlineColor = Shader.PropertyToID("_OutlineColor");
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int[] FireBandColors = Array.ConvertAll<string, int>(new[]
    {
        "_Color_1", "_Color_2", "_Color_3", "_Color_4"
    }, Shader.PropertyToID);
    private static readonly int WaterShallow = Shader.PropertyToID("_ShallowColor");
    private static readonly int WaterFoam = Shader.PropertyToID("_FoamColor");
    private static readonly int WaterIntersection = Shader.PropertyToID("_IntersectionColor");

    private bool _cameraHooked;
    /// <summary>
    /// True between the start and end of a portrait camera's render; water ticks are skipped
    /// meanwhile.
    /// </summary>
    private bool _portraitRendering;
    private readonly List<WaterMaterial> _water = new List<WaterMaterial>();

    private class TintedColor
    {
        public Material Material;
        public int Property;
        public Color Original;
    }

    private class LightColorFlag
    {
        public Material Material;
        public int Property;
        public float Original;
    }

    private class ToonShadeStep
    {
        public Material Material;
        public float Base;
        public float Shade;
    }

    private class SwappedShader
    {
        public Material Material;
        public Shader Shader;
        public int Queue;
    }

    private class FireBands
    {
        public Material Material;
        public Color[] Original;
    }

    private class WaterMaterial
    {
        public Material Material;
        public Color Base;
        public Color Shallow;
        public Color Foam;
        public Color Intersection;
    }

    private void SetupTint()
    {
        _unlitShader = FindShader("Universal Render Pipeline/Unlit");
        _worldTint = Color.white;
        // Materials are sorted before the camera hooks go in, so the first callback already has
        // its lists.
        ScanMaterials();
        _nextMaterialScan = Time.unscaledTime + 10f;
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        RenderPipelineManager.endCameraRendering += OnEndCamera;
        _cameraHooked = true;
        Logger.LogInfo($"Night tint: colors={_tintedColors.Count} toonFlags={_lightColorFlags.Count} " +
                       $"toonSteps={_toonSteps.Count} swapped={_swappedShaders.Count} water={_water.Count} " +
                       $"fireBands={_fireBands.Count} fireFlags={_fireLightFlags.Count}");
    }

    private void TeardownTint()
    {
        // Unhooked first, so no camera callback writes into colours that are being put back.
        if (_cameraHooked)
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            RenderPipelineManager.endCameraRendering -= OnEndCamera;
            _cameraHooked = false;
        }

        // Shared materials are restored before they are forgotten, or they would keep the night
        // colours for the rest of the session.
        foreach (TintedColor t in _tintedColors)
            if (t.Material != null) t.Material.SetColor(t.Property, t.Original);
        foreach (LightColorFlag f in _lightColorFlags)
            if (f.Material != null) f.Material.SetFloat(f.Property, f.Original);
        // A day fire is white with no night blend, so this is the whole undo.
        WriteFires(Color.white, 0f);
        // A scale of 1 writes every toon step back to its original value.
        WriteShadeScale(1f);
        RestoreWater();
        // Swapped materials had their base colour recorded after the swap, as white, so the colour
        // restore above runs before the old shader returns.
        foreach (SwappedShader s in _swappedShaders)
        {
            if (s.Material == null) continue;
            s.Material.shader = s.Shader;
            s.Material.renderQueue = s.Queue;
        }

        _tintedColors.Clear();
        _lightColorFlags.Clear();
        _fireLightFlags.Clear();
        _fireBands.Clear();
        _toonSteps.Clear();
        _swappedShaders.Clear();
        _water.Clear();
        // Cleared so the next world looks at every material again.
        _seenMaterials.Clear();
        _appliedShadeScale = -1f;
        _portraitRendering = false;
    }

    private void ScanMaterials()
    {
        // Each material is only looked at once; later scans pick up materials loaded since.
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
        {
            // HashSet.Add returns false for a material seen before.
            if (material == null || !_seenMaterials.Add(material)) continue;
            Shader shader = material.shader;
            // The plugin's own materials all start with "Dawn" and are skipped.
            if (shader == null || material.name.StartsWith("Dawn")) continue;

            // Fire materials are matched by name before any shader check.
            if (material.name.StartsWith("Fire ")) { TrackFire(material); continue; }
            string name = shader.name;
            if (name == "Toon")
            {
                // Screen materials are only looked for among Toon materials.
                if (IsScreenMaterial(material.name)) AddScreen(material);
                // The step between lit and shaded is moved with the light's height.
                if (material.HasProperty(BaseStep) && material.HasProperty(ShadeStep))
                    _toonSteps.Add(new ToonShadeStep { Material = material,
                        Base = material.GetFloat(BaseStep), Shade = material.GetFloat(ShadeStep) });
                // Flags already at 1 follow the light fully and need nothing; those below are
                // raised toward 1 at night.
                foreach (int flag in LightColorFlags)
                    if (material.HasProperty(flag) && material.GetFloat(flag) < 0.999f)
                        _lightColorFlags.Add(new LightColorFlag { Material = material, Property = flag, Original = material.GetFloat(flag) });
                continue;
            }
            if (name == "Unlit/Transparent")
            {
                // Moved to the URP unlit shader so it has a colour to tint; alpha is left alone.
                if (SwapToUrpUnlit(material)) TrackTint(material, BaseColor);
                continue;
            }
            // Materials with "Light" in the name keep their colour.
            if (name == "Universal Render Pipeline/Unlit")
            {
                if (!material.name.Contains("Light")) TrackTint(material, BaseColor);
                continue;
            }
            if (name == "Shader Graphs/TransparentShader" || name == "Universal Render Pipeline/Particles/Unlit")
            {
                if (!material.name.Contains("Light")) TrackTint(material, BaseColor);
                continue;
            }
            if (name == "Shader Graphs/TransparentShader Test Sample") { TrackTint(material, ColorProperty); continue; }
            if (name == "Shader Graphs/OutlineShader" || name == "Shader Graphs/OutlineShaderTransparent") { TrackTint(material, OutlineColor); continue; }
            // Only unlit water is tracked, since lit water already follows the light.
            if (name == "Stylized Water 3/Standard" && material.IsKeywordEnabled("_UNLIT")) AddWater(material);
        }
        // Reset after each scan so the next TickTint writes the current tint to newly found
        // materials too.
        _appliedTint = Color.clear;
        _appliedShadeScale = -1f;
    }

    /// <summary>
    /// Only fires with all four band colours are blended as bands.
    /// </summary>
    private void TrackFire(Material material)
    {
        // Fires with colour bands are blended as bands; the others only get their light flags turned down.
        if (Array.TrueForAll(FireBandColors, material.HasProperty))
        {
            _fireBands.Add(new FireBands
            {
                Material = material,
                Original = Array.ConvertAll(FireBandColors, (int p) => material.GetColor(p))
            });
            return;
        }
        foreach (int flag in LightColorFlags)
        {
            if (material.HasProperty(flag))
                _fireLightFlags.Add(new LightColorFlag { Material = material, Property = flag, Original = material.GetFloat(flag) });
        }
    }

    private void WriteFires(Color tint, float night)
    {
        foreach (FireBands fire in _fireBands)
        {
            if (fire.Material == null) continue;
            // At night every band moves toward the second band, divided by the tint so the flame
            // stays bright while the world around it darkens.
            Color day = fire.Original[1];
            // The second band is divided by the tint, each channel floored at 0.05: a band of
            // (0.8, 0.4, 0.1) under a tint of (0.4, 0.4, 0.5) becomes (2, 1, 0.2), so once the
            // world's tint multiplies it the flame looks as it did by day.
            Color inside = new Color(day.r / Mathf.Max(0.05f, tint.r), day.g / Mathf.Max(0.05f, tint.g),
                day.b / Mathf.Max(0.05f, tint.b), day.a);
            for (int i = 0; i < FireBandColors.Length; i++)
                fire.Material.SetColor(FireBandColors[i], Color.Lerp(fire.Original[i], inside, night));
        }
        foreach (LightColorFlag f in _fireLightFlags)
        {
            // Fire light flags fall toward 0 at night, so the flames stop taking the dim light's
            // colour.
            if (f.Material != null) f.Material.SetFloat(f.Property, Mathf.Lerp(f.Original, 0f, night));
        }
    }

    private void TrackTint(Material material, int property)
    {
        if (!material.HasProperty(property)) return;
        _tintedColors.Add(new TintedColor { Material = material, Property = property, Original = material.GetColor(property) });
    }

    // The texture, its tiling and the render queue carry over, so the material still draws where it did.
    private bool SwapToUrpUnlit(Material material)
    {
        if (_unlitShader == null) return false;
        bool hasMain = material.HasProperty(MainTex);
        Texture texture = hasMain ? material.GetTexture(MainTex) : null;
        Vector2 scale = hasMain ? material.GetTextureScale(MainTex) : Vector2.one;
        Vector2 offset = hasMain ? material.GetTextureOffset(MainTex) : Vector2.zero;
        int queue = material.renderQueue;
        // The original shader and queue are recorded before anything changes, for TeardownTint.
        _swappedShaders.Add(new SwappedShader { Material = material, Shader = material.shader, Queue = queue });
        material.shader = _unlitShader;
        material.SetTexture(BaseMap, texture);
        material.SetTextureScale(BaseMap, scale);
        material.SetTextureOffset(BaseMap, offset);
        material.SetColor(BaseColor, Color.white);

        // Cull is set to 2 here, not the 0 used by the sky materials, and the queue is written
        // back last.
        MakeTransparent(material, false, 2f);
        material.renderQueue = queue;
        return true;
    }

    /// <summary>
    /// Both blend modes are transparent with no depth write; additive changes only _Blend and
    /// _DstBlend.
    /// </summary>
    private static void MakeTransparent(Material material, bool additive, float cull)
    {
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.SetFloat("_Surface", 1f);
        material.SetFloat("_Blend", additive ? 2f : 0f);
        material.SetFloat("_SrcBlend", 5f);
        material.SetFloat("_DstBlend", additive ? 1f : 10f);
        material.SetFloat("_SrcBlendAlpha", 1f);
        material.SetFloat("_DstBlendAlpha", 10f);
        material.SetFloat("_ZWrite", 0f);
        material.SetFloat("_Cull", cull);
    }

    private void UpdateWorldTint(Color light)
    {
        // Per channel ratio of the current light to the saved sun colour, clamped to 0..1: a sun
        // of (1, 0.95, 0.9) lit with (0.4, 0.44, 0.55) gives a tint of (0.4, 0.463, 0.611).
        _worldTint = new Color(Mathf.Clamp01(light.r / Mathf.Max(0.01f, _originalSunColor.r)),
                               Mathf.Clamp01(light.g / Mathf.Max(0.01f, _originalSunColor.g)),
                               Mathf.Clamp01(light.b / Mathf.Max(0.01f, _originalSunColor.b)), 1f);
    }

    private void TickTint()
    {
        if (Time.unscaledTime >= _nextMaterialScan)
        {
            // Materials loaded after setup are picked up every ten seconds.
            _nextMaterialScan = Time.unscaledTime + 10f;
            ScanMaterials();
        }

        float scale = ShadeScale();
        if (Mathf.Abs(scale - _appliedShadeScale) > 0.003f)
        {
            _appliedShadeScale = scale;
            WriteShadeScale(scale);
        }

        // Materials are only rewritten when the tint has changed enough to see.
        Color delta = _worldTint - _appliedTint;
        // Rewrites are skipped until some channel moves by 0.004.
        if (Mathf.Max(Mathf.Abs(delta.r), Mathf.Abs(delta.g), Mathf.Abs(delta.b)) < 0.004f) return;

        _appliedTint = _worldTint;
        WriteTint(_worldTint);
    }

    private void WriteTint(Color tint)
    {
        // Three times how far the mean channel falls below 1: a mean of 1 gives 0, 0.8 gives 0.6,
        // and 0.667 or less gives 1.
        float night = Mathf.Clamp01((1f - (tint.r + tint.g + tint.b) / 3f) * 3f);
        foreach (TintedColor t in _tintedColors)
        {
            if (t.Material == null) continue;
            // Alpha is left alone, so glass stays clear and a flame keeps its outline.
            Color tinted = t.Original * tint;
            tinted.a = t.Original.a;
            t.Material.SetColor(t.Property, tinted);
        }
        // At night toon materials take the light's colour fully.
        foreach (LightColorFlag f in _lightColorFlags)
        {
            if (f.Material != null) f.Material.SetFloat(f.Property, Mathf.Lerp(f.Original, 1f, night));
        }
        WriteFires(tint, night);
    }

    // The toon lit/shade step shrinks as the light drops toward the horizon, so more of each
    // model falls into shade.
    private float ShadeScale()
    {
        // 1 with the light straight down, 0.5 at the horizon; since ApplySun keeps the light at
        // least 4 degrees up, it never falls below about 0.535.
        return 0.5f + 0.5f * Mathf.Clamp01(_lightHeight);
    }

    private void WriteShadeScale(float scale)
    {
        foreach (ToonShadeStep step in _toonSteps)
        {
            if (step.Material == null) continue;
            step.Material.SetFloat(BaseStep, step.Base * scale);
            step.Material.SetFloat(ShadeStep, step.Shade * scale);
        }
    }

    // Portrait cameras, such as the customisation view, render in daylight.
    private bool IsPortrait(Camera camera)
    {
        // Game cameras other than the cached main one that are named CustomizationCamera or leave
        // layer 0 out of their culling mask.
        return camera != null && camera.cameraType == CameraType.Game && camera != _camera
            && (camera.name == "CustomizationCamera" || (camera.cullingMask & 1) == 0);
    }

    // Daylight is written for the portrait camera and the night is put back once it has rendered.
    private void OnBeginCamera(ScriptableRenderContext context, Camera camera)
    {
        // Only runs while active with a sun light; other cameras render with the night as set.
        if (!_active || _sunLight == null) return;
        if (!IsPortrait(camera)) return;
        // Logged once per camera name.
        if (_loggedPortraitCameras.Add(camera.name))
            Logger.LogInfo($"Daylight for portrait camera '{camera.name}'");

        // Set before the daylight writes so OnEndCamera knows to put the night back and TickWater
        // leaves the water alone.
        _portraitRendering = true;
        _sunLight.transform.rotation = _originalSunRotation;
        _sunLight.color = _originalSunColor;
        _sunLight.shadowStrength = _originalShadowStrength;
        RenderSettings.ambientProbe = _originalAmbient;
        WriteDaySky();
        WriteTint(Color.white);
        WriteShadeScale(1f);
        RestoreWater();
    }

    private void OnEndCamera(ScriptableRenderContext context, Camera camera)
    {
        // Returns at once for every camera that did not get daylight.
        if (!_portraitRendering) return;
        _portraitRendering = false;
        if (!_active) return;
        // The night is rebuilt from the current clock and written at once instead of waiting for
        // the next tick.
        ApplySun();
        ApplySky();
        _appliedTint = _worldTint;
        WriteTint(_worldTint);
        _appliedShadeScale = ShadeScale();
        WriteShadeScale(_appliedShadeScale);
        WriteWater();
    }

    private void AddWater(Material material)
    {
        // Reads all four colours, so the material is expected to have every one of these
        // properties.
        _water.Add(new WaterMaterial
        {
            Material = material,
            Base = material.GetColor(BaseColor),
            Shallow = material.GetColor(WaterShallow),
            Foam = material.GetColor(WaterFoam),
            Intersection = material.GetColor(WaterIntersection)
        });
    }

    private void RestoreWater()
    {
        foreach (WaterMaterial w in _water)
        {
            if (w.Material == null) continue;
            w.Material.SetColor(BaseColor, w.Base);
            w.Material.SetColor(WaterShallow, w.Shallow);
            w.Material.SetColor(WaterFoam, w.Foam);
            w.Material.SetColor(WaterIntersection, w.Intersection);
        }
    }

    // Unlit water does not see the light, so its colours follow the sky's horizon instead.
    private void TickWater()
    {
        // Skipped while a portrait camera holds the daylight water colours.
        if (_portraitRendering) return;
        WriteWater();
    }

    private void WriteWater()
    {
        if (_water.Count == 0) return;
        // Without the sky copy there are no sky colours to follow, so the water keeps its own.
        if (_skybox == null) { RestoreWater(); return; }

        Color horizon = SkyHorizon(_currentSky);
        // How much each channel of the horizon has changed since day.
        Color change = SkyRatio(SkyHorizon(_daySky), horizon);
        // 0 at the day key's 15 degrees and above, 1 at the golden hour's 6 degrees and below.
        float match = Ramp(_daySky.Elevation, GoldenHourSky.Elevation, _sunElevation);

        // Foam greys and dims from an hour before sunset until the sun is down.
        float dusk = Mathf.Max(1f, _noonElevation.Value * Mathf.Cos(SunHourAngle(_sunset.Value - 1f) * Mathf.Deg2Rad));
        // Dusk is the sun's height an hour before sunset, at least 1: sunrise 6.5, sunset 19 and
        // noon height 70 give about 17.4. Twilight is 1 at or above that and falls as a cube to 0
        // at the horizon, so halfway down it is 0.125. Foam dims toward half brightness and greys
        // as it falls.
        float twilight = Mathf.Pow(1f - Mathf.InverseLerp(dusk, 0f, _sunElevation), 3f);
        float level = Mathf.Lerp(MidnightFoamBrightness, 1f, twilight);
        float grey = 1f - twilight;
        foreach (WaterMaterial w in _water)
        {
            if (w.Material == null) continue;
            w.Material.SetColor(BaseColor, WaterColor(w.Base, change, horizon, match));
            w.Material.SetColor(WaterShallow, WaterColor(w.Shallow, change, horizon, match));
            w.Material.SetColor(WaterFoam, FoamColor(w.Foam, level, grey));
            w.Material.SetColor(WaterIntersection, FoamColor(w.Intersection, level, grey));
        }
    }

    private static Color SkyHorizon(SkyKey key)
    {
        // Added in linear space, clamped per channel and turned back into a gamma colour, as materials take.
        Color linear = key.Bottom.linear + key.Horizon.linear * key.HorizonAmount;
        return new Color(Mathf.Clamp01(linear.r), Mathf.Clamp01(linear.g), Mathf.Clamp01(linear.b)).gamma;
    }

    private static Color SkyRatio(Color day, Color now)
    {
        // Per channel, so each channel of the water follows the same channel of the sky.
        return new Color(now.r / Mathf.Max(day.r, 0.02f), now.g / Mathf.Max(day.g, 0.02f),
                         now.b / Mathf.Max(day.b, 0.02f));
    }

    private static Color WaterColor(Color original, Color change, Color sky, float skyMatch)
    {
        // The water's own colour scaled by the sky's change since day, blended toward the sky itself
        // as the sun goes down.
        Color scaled = Color.Lerp(new Color(original.r * change.r, original.g * change.g, original.b * change.b),
                                  sky, skyMatch);
        // Alpha stays as the material had it.
        scaled.a = original.a;
        return scaled;
    }

    private static Color FoamColor(Color original, float level, float grey)
    {
        float shade = original.grayscale;
        // Greyed by the given amount, then scaled by the brightness level; alpha is kept.
        Color faded = Color.Lerp(original, new Color(shade, shade, shade), grey) * level;
        faded.a = original.a;
        return faded;
    }
}
