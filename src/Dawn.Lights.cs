/*
 * Makes lamp bulbs glow and draws halos around them. During SetupLamps shared instanced materials
 * are recorded by AddInstancedBulb, and per-renderer glass gets a clone put into each matching
 * slot by SwapInGlowMaterials. TickGlow lerps their emissive colours with the lamp level, and
 * TickHalos moves one mesh of camera-facing quads, built once by BuildHalos from the positions
 * gathered with AddHalo. TeardownGlow puts back the original colours and materials and destroys
 * the clones and halo objects.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using LightType = UnityEngine.LightType;
using LightShadows = UnityEngine.LightShadows;
using Object = UnityEngine.Object;

public partial class DawnPlugin
{
    // ---- the bulb glow -------------------------------------------------------------------------

    // Two paths. Instanced bulbs share a material, so those materials are lerped between their
    // remembered colour and a hot one. Lamps with their own glass get a glowing copy of that glass
    // material in the renderer's slot, and the original is put back on teardown.
    private const int MaxHalos = 600;
    private const float StringBulbHalo = 0.16f;
    /// <summary>
    /// Upright halos are pulled toward the camera by at most this much.
    /// </summary>
    private const float StandingHaloOffset = 0.9f;
    private static readonly int EmissiveColor = Shader.PropertyToID("_Emissive_Color");
    /// <summary>
    /// Shared instanced material to its original emissive colour.
    /// </summary>
    private readonly Dictionary<Material, Color> _instancedBulbs = new Dictionary<Material, Color>();
    /// <summary>
    /// Original glass material to its glowing clone; every renderer using that glass shares the one
    /// clone.
    /// </summary>
    private readonly Dictionary<Material, Material> _glassClones = new Dictionary<Material, Material>();
    private readonly List<GlassBulb> _glassBulbs = new List<GlassBulb>();
    private readonly List<SwappedSlot> _swappedSlots = new List<SwappedSlot>();
    private readonly List<Halo> _halos = new List<Halo>();
    /// <summary>
    /// Last glow written by TickGlow and read by TickHalos; -1 forces the next write.
    /// </summary>
    private float _appliedGlow = -1f;
    private GameObject _haloObject;
    private Mesh _haloMesh;
    private Material _haloMaterial;
    private MeshRenderer _haloRenderer;
    private Texture2D _haloTexture;
    private Vector3[] _haloVertices;
    private float _nextHaloUpdate;

    private class SwappedSlot
    {
        public Renderer Renderer;
        public int Slot;
        public Material Original;
    }

    private class GlassBulb
    {
        public Material Material;
        public Color Emissive;
        public Color Hot;
        public bool AlwaysGlow;
    }

    private class Halo
    {
        public Vector3 Position;
        public float Size;
        public bool Cut;
        public bool Standing;
    }

    /// <summary>
    /// Strips the suffix Unity adds to per-renderer material copies, so they still match the glass
    /// names in LampModels.
    /// </summary>
    private static string BaseName(string name)
    {
        return name.Replace(" (Instance)", "");
    }

    /// <summary>
    /// Null, repeated and emissive-less materials are ignored, so each shared material is
    /// remembered once with its true original colour.
    /// </summary>
    private void AddInstancedBulb(Material material)
    {
        if (material == null || _instancedBulbs.ContainsKey(material)) return;
        if (!material.HasProperty(EmissiveColor)) return;
        _instancedBulbs[material] = material.GetColor(EmissiveColor);
    }

    /// <summary>
    /// Returns false when no slot held the model's glass, which FindLampModels reads as "not this
    /// lamp". The array from sharedMaterials is a copy, so the new clones only take effect once it
    /// is written back.
    /// </summary>
    private bool SwapInGlowMaterials(Renderer renderer, LampModel model)
    {
        Material[] materials = renderer.sharedMaterials;
        bool swapped = false;
        for (int i = 0; i < materials.Length; i++)
        {
            Material current = materials[i];
            if (current == null || BaseName(current.name) != model.Glass) continue;
            if (!current.HasProperty(EmissiveColor)) continue;

            // The first renderer to use a glass material creates its clone and GlassBulb; later
            // renderers reuse the same clone.
            if (!_glassClones.TryGetValue(current, out Material clone))
            {
                clone = new Material(current) { name = "Dawn " + BaseName(current.name) };
                _glassClones[current] = clone;
                // Mushrooms and crystals are marked to stay at their hot colour by day as well.
                _glassBulbs.Add(new GlassBulb
                {
                    Material = clone,
                    Emissive = current.GetColor(EmissiveColor),
                    Hot = HotColor(model.Kind),
                    AlwaysGlow = model.Kind == LampKind.Mushroom || model.Kind == LampKind.Crystal
                });
            }

            // Each slot is recorded separately so teardown puts back exactly the material that was
            // there.
            _swappedSlots.Add(new SwappedSlot { Renderer = renderer, Slot = i, Original = current });
            materials[i] = clone;
            swapped = true;
        }
        if (swapped) renderer.sharedMaterials = materials;
        return swapped;
    }

    private static Color HotColor(LampKind kind)
    {
        switch (kind)
        {
            case LampKind.Crystal:
                return CrystalGlowColor;
            case LampKind.Mushroom:
                return MushroomGlowColor;
            case LampKind.Lighthouse:
                return LighthouseColor;
            default:
                return BulbHotColor;
        }
    }

    /// <summary>
    /// Skips work until the glow moves by more than 0.003. Instanced bulbs always lerp toward
    /// BulbHotColor, while glass uses the hot colour of its lamp kind.
    /// </summary>
    private void TickGlow(float glow)
    {
        if (Mathf.Abs(glow - _appliedGlow) <= 0.003f) return;
        _appliedGlow = glow;

        float shade = Mathf.Clamp01(glow);
        foreach (var pair in _instancedBulbs)
        {
            if (pair.Key != null)
                pair.Key.SetColor(EmissiveColor, Color.Lerp(pair.Value, BulbHotColor, shade));
        }
        foreach (var bulb in _glassBulbs)
        {
            if (bulb.Material != null)
                bulb.Material.SetColor(EmissiveColor, Color.Lerp(bulb.Emissive, bulb.Hot,
                    bulb.AlwaysGlow ? 1f : shade));
        }
    }

    /// <summary>
    /// Halos beyond 600 are dropped without notice.
    /// </summary>
    private void AddHalo(Vector3 position, float size, bool cut = false, bool standing = false)
    {
        if (_halos.Count < MaxHalos)
            _halos.Add(new Halo { Position = position, Size = size, Cut = cut, Standing = standing });
    }

    /// <summary>
    /// Needs the particle shader from SetupNightSky. Each halo gets one quad: cut halos sample the
    /// right half of the texture with u starting at 0.505, the others the left half from 0.005,
    /// each 0.49 wide, leaving a small margin inside each half.
    /// </summary>
    private void BuildHalos()
    {
        if (_halos.Count == 0 || _particleShader == null) return;

        _haloVertices = new Vector3[_halos.Count * 4];
        _haloMesh = NewQuadMesh("Dawn Halos", _haloVertices, WhiteColors(_haloVertices.Length),
            i => _halos[i].Cut ? 0.505f : 0.005f, 0.49f);

        _haloTexture = PaintTexture(128, 64, "Dawn Halo", (x, y) =>
        {
            // The right half of the texture is the cut halo, with its upper part faded away.
            bool cut = x >= 64;
            // Each half is 64 pixels wide, so x % 64 maps both halves to -1..1; the 64 rows map
            // the same way.
            float ax = (x % 64 + 0.5f) / 32f - 1f;
            float ay = (y + 0.5f) / 32f - 1f;
            float radius = ax * ax + ay * ay;
            // A broad soft glow plus a tight core, faded to zero at radius 1 so the square edge of
            // the quad never shows.
            float alpha = Mathf.Clamp01(0.55f * Mathf.Exp(-radius * 5f) + 0.45f * Mathf.Exp(-radius * 40f))
                        * Ramp(1f, 0.8f, Mathf.Sqrt(radius));
            // Fully kept below 0.15 and gone above 0.25, so the upper part of the disc is removed.
            if (cut) alpha *= Ramp(0.25f, 0.15f, ay);
            return new Color(1f, 1f, 1f, alpha);
        });

        // Queue 3050 draws the halos after all the sky parts.
        _haloMaterial = NewSkyMaterial(_haloTexture, true, 3050);
        // Kept outside the sky root because halo positions are in world space and must not follow
        // the camera or its scaling.
        _haloObject = new GameObject("Dawn Halos");
        _haloRenderer = NewSkyRenderer("Halos", _haloObject.transform, _haloMesh, _haloMaterial);
    }

    private void TeardownGlow()
    {
        foreach (var pair in _instancedBulbs)
        {
            if (pair.Key != null) pair.Key.SetColor(EmissiveColor, pair.Value);
        }
        _instancedBulbs.Clear();

        foreach (var slot in _swappedSlots)
        {
            if (slot.Renderer == null) continue;
            Material[] materials = slot.Renderer.sharedMaterials;
            // Guards against a renderer that has fewer slots now than when it was swapped.
            if (slot.Slot < materials.Length) materials[slot.Slot] = slot.Original;
            slot.Renderer.sharedMaterials = materials;
        }
        _swappedSlots.Clear();

        foreach (Material clone in _glassClones.Values)
            if (clone != null) Destroy(clone);
        _glassClones.Clear();
        _glassBulbs.Clear();

        _halos.Clear();
        if (_haloObject != null) Destroy(_haloObject);
        _haloObject = null;
        DestroyAll(_haloMesh, _haloMaterial, _haloTexture);
        _haloMesh = null;
        _haloMaterial = null;
        _haloTexture = null;
        _haloRenderer = null;
    }

    private void TickHalos()
    {
        if (_haloRenderer == null) return;

        // Uses the value TickGlow wrote in Update, so halos fade with the glow and vanish when
        // LampGlow is off; the initial -1 clamps to 0.
        float glow = Mathf.Clamp01(_appliedGlow);
        _haloRenderer.enabled = glow > 0.01f;
        if (!_haloRenderer.enabled) return;

        Color lit = LampColor;
        // The halo colour's alpha reaches at most 0.8.
        lit.a = Mathf.Min(1f, glow * 0.8f);
        _haloMaterial.SetColor(BaseColor, lit);

        float now = Time.unscaledTime;
        if (now < _nextHaloUpdate) return;
        // Repositioned about 30 times a second; the brightness above changes every frame.
        _nextHaloUpdate = now + 1f / 30f;
        Camera camera = MainCamera();
        if (camera == null) return;

        // Each halo faces the camera on its own, so a line of lamps is not one flat card.
        Vector3 eye = camera.transform.position;
        Vector3 right = camera.transform.right;
        Vector3 up = camera.transform.up;
        for (int i = 0; i < _halos.Count; i++)
        {
            Halo halo = _halos[i];
            Vector3 position;

            if (halo.Standing)
            {
                // Upright halos keep their vertical axis and only turn to face the camera horizontally,
                // pushed a little toward the camera so they are not hidden inside the lamp.
                Vector3 off = new Vector3(eye.x - halo.Position.x, 0f, eye.z - halo.Position.z);
                float plane = off.magnitude;
                Vector3 toCamera = plane > 0.001f ? off / plane : Vector3.forward;
                Vector3 side = new Vector3(-toCamera.z, 0f, toCamera.x) * (halo.Size * 0.5f);
                // Pulled toward the camera by at most 0.9 or half the flat distance: a camera 1 m
                // away gives min(0.9, 0.5) = 0.5 m.
                position = halo.Position + toCamera * Mathf.Min(StandingHaloOffset, plane * 0.5f);
                SetQuad(_haloVertices, i, position, side, Vector3.up * (halo.Size * 0.5f));
            }
            else
            {
                Vector3 toCamera = eye - halo.Position;
                float distance = toCamera.magnitude;
                // Moved toward the camera by half its size, so the card is not cut by the bulb.
                position = halo.Position + toCamera / Mathf.Max(0.001f, distance)
                    * Mathf.Min(halo.Size * 0.5f, distance * 0.5f);
                float radius = halo.Size * 0.5f;
                SetQuad(_haloVertices, i, position, right * radius, up * radius);
            }
        }
        _haloMesh.vertices = _haloVertices;
        // Halos are spread through the world, so the bounds are recomputed from the new vertices.
        _haloMesh.RecalculateBounds();
    }
}
