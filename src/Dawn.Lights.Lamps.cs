/*
 * Finds the world's lamps when a world is set up and gives them real lights at night. SetupLamps
 * reads instanced street lamps and deck bulbs from their batch matrices, then FindLampModels walks
 * every enabled mesh renderer once, matching names against LampModels to swap in glowing glass,
 * place halos and create lights. Every light starts disabled at zero intensity under one root
 * object. Each frame TickLamps works out the lamp level and drives the glow; only on a Forward+
 * renderer does it force per-pixel additional lights, switch lights on, cull them by view and
 * distance and scale their intensity.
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
    /// <summary>
    /// After noon the lights wait until 18:30 and fade in over five minutes, even when the sun is
    /// already low.
    /// </summary>
    private const float LampsOnHour = 18.5f;
    private const float StreetLampStrength = 8f;
    private const float StreetLampRange = 12f;
    private const float StreetLampHeight = 2.6f;
    private const float StreetLampSpotAngle = 179f;
    private const float SmallLampStrength = 0.3f;
    private const float LighthouseStrength = 25f;
    private const float LighthouseMaxLightHeight = 1.8f;
    private const float CafeteriaLightStrength = 6f;
    private const float CafeteriaLightCutoffAngle = 179f;
    private const float CafeteriaLightFullAngle = 160f;
    private const float CafeteriaLightSpread = 0.9f;
    private const int CafeteriaLightCount = 6;
    private const float StringLightStrength = 0.3f;
    private const float StringLightRange = 6f;
    private const float StringClusterRadius = 4f;
    /// <summary>
    /// Bulbs found closer together than 10 cm count as one.
    /// </summary>
    private const float DuplicateBulbDistance = 0.1f;
    /// <summary>
    /// A string light group stops taking bulbs at five and a new group starts.
    /// </summary>
    private const int BulbsPerStringLight = 5;
    private const float CampfireStrength = 3f;
    private const float CampfireHeight = 0.4f;
    private const float MushroomLightStrength = 1f;
    private const float CrystalLightStrength = 0.5f;
    /// <summary>
    /// Mushrooms and crystals within 1.5 units of an existing light of the same kind get no light
    /// of their own.
    /// </summary>
    private const float CaveClusterRadius = 1.5f;

    private static readonly Color LighthouseColor = new Color(1f, 0.82f, 0.3f);
    private static readonly Color LampColor = Color.Lerp(new Color(1f, 0.97f, 0.92f), new Color(1f, 0.6f, 0.28f), 0.4f);
    private static readonly Color BulbHotColor = Color.Lerp(LampColor, Color.white, 0.55f);
    private static readonly Color CafeteriaLightColor = Color.Lerp(LampColor, Color.white, 0.75f);
    private static readonly Color StringLightColor = new Color(1f, 0.85f, 0.6f);
    private static readonly Color CampfireColor = new Color(1f, 0.55f, 0.22f);
    private static readonly Color MushroomGlowColor = new Color(1f, 0.25f, 0.7f);
    private static readonly Color MushroomLightColor = new Color(1f, 0.4f, 0.8f);
    private static readonly Color CrystalGlowColor = new Color(0.45f, 0.2f, 0.42f);
    private static readonly Color CrystalLightColor = new Color(0.95f, 0.55f, 1f);
    /// <summary>
    /// Where the bulb sits below its object's origin.
    /// </summary>
    private static readonly Vector3 StringBulbOffset = new Vector3(0f, -0.065f, 0f);

    /// <summary>
    /// Object names are matched as prefixes in this order, so a longer name has to come before a
    /// shorter one it starts with, as MushroomTop comes before Mushroom. Glass names the base
    /// material to swap for a glowing clone, and a model with Glass only matches renderers that
    /// hold it. HaloSize 0 means no halo; LightRange is only read by kinds that create lights.
    /// </summary>
    private static readonly LampModel[] LampModels =
    {
        new LampModel { Name = "Table Lamp", Object = "MD_TableLight", Glass = "White 5", Kind = LampKind.Lamp, LightRange = 0.9f, HaloSize = 0.3f },
        new LampModel { Name = "Side Lamp", Object = "MD_Side_Lamp", Glass = "M_Glass Opaque Halloween Y", Kind = LampKind.Lamp, LightRange = 4f, HaloSize = 0.45f },
        new LampModel { Name = "Tool Shop Lamp", Object = "MD_ToolShop_Building_Lamp", Glass = "M_Glass Opaque Small", Kind = LampKind.Lamp, LightRange = 4f, HaloSize = 0.4f },
        new LampModel { Name = "Tool Shop Bulb", Object = "MD_ToolShop_Building_Deck Light", Glass = "White Light 5", Kind = LampKind.StringBulb, HaloSize = StringBulbHalo },
        new LampModel { Name = "Cafeteria Rings", Object = "MD_SchoolRoof Light", Glass = "M_SchoolBlue", Kind = LampKind.CafeteriaRing, LightRange = 14f },
        new LampModel { Name = "Lighthouse Glass", Object = "LightHouse Base", Glass = "Light Glass", Kind = LampKind.Lighthouse, LightRange = 30f, HaloSize = 2.5f },
        new LampModel { Name = "Campfire", Object = "MD_Tent Fire 1", Kind = LampKind.Campfire, LightRange = 9f },
        new LampModel { Name = "Cave Mushroom Cap", Object = "MushroomTop", Glass = "Cave MushroomTop", Kind = LampKind.Mushroom, LightRange = 4f },
        new LampModel { Name = "Cave Mushroom", Object = "Mushroom", Glass = "Cave Mushroom", Kind = LampKind.Mushroom, LightRange = 4f },
        new LampModel { Name = "Cave Crystal", Object = "FX_Crystal_01", Glass = "CaveCrystal", Kind = LampKind.Crystal, LightRange = 3f }
    };

    private enum LampKind
    {
        Lamp = 0,
        StringBulb = 1,
        Lighthouse = 2,
        CafeteriaRing = 3,
        Campfire = 4,
        Mushroom = 5,
        Crystal = 6
    }

    private struct LampModel
    {
        public string Name;
        public string Object;
        public string Glass;
        public LampKind Kind;
        public float LightRange;
        public float HaloSize;
    }

    private ConfigEntry<bool> _lampGlow;
    private ConfigEntry<bool> _lampLights;
    private ConfigEntry<bool> _stringLightsEnabled;
    /// <summary>
    /// 0 means unlimited; the menu and NormalizeConfig keep other values in 10..149.
    /// </summary>
    private ConfigEntry<float> _lightDistance;
    private GameObject _lampRoot;
    private readonly List<Light> _streetLamps = new List<Light>();
    private readonly List<Light> _smallLamps = new List<Light>();
    private readonly List<Light> _stringLights = new List<Light>();
    private readonly List<Light> _cafeteriaLights = new List<Light>();
    private readonly List<Light> _campfires = new List<Light>();
    private readonly List<Light> _mushroomLights = new List<Light>();
    private readonly List<Light> _crystalLights = new List<Light>();
    private readonly List<Vector3> _stringBulbs = new List<Vector3>();
    private readonly List<float> _stringLightWeights = new List<float>();
    private Light _lighthouse;
    /// <summary>
    /// The active URP asset, refreshed twice a second in TickLamps.
    /// </summary>
    private UniversalRenderPipelineAsset _pipeline;
    /// <summary>
    /// The asset currently forced to per-pixel lights, or null when nothing is forced.
    /// </summary>
    private UniversalRenderPipelineAsset _perPixelPipeline;
    private readonly Dictionary<UniversalRenderPipelineAsset, LightRenderingMode> _originalLightModes = new Dictionary<UniversalRenderPipelineAsset, LightRenderingMode>();
    /// <summary>
    /// The private backing field, written by reflection; if it is not found the value is null and
    /// the ?. calls below do nothing.
    /// </summary>
    private static readonly System.Reflection.FieldInfo AdditionalLightsModeField = typeof(UniversalRenderPipelineAsset)
        .GetField("m_AdditionalLightsRenderingMode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private bool _forwardPlus;
    /// <summary>
    /// Last applied on/off states, compared in TickLamps so lights and the pipeline are only
    /// switched on a change.
    /// </summary>
    private bool _lampLightsOn;
    private bool _stringLightsOn;
    private readonly Plane[] _frustum = new Plane[6];
    /// <summary>
    /// 0..1 from TickLamps; drives glow, halos and light intensity.
    /// </summary>
    private float _lampLevel;
    private float _nextPipelineCheck;
    /// <summary>
    /// -1 forces the next intensity write.
    /// </summary>
    private float _appliedLampStrength = -1f;
    private float _appliedStringStrength = -1f;

    private void BindLights()
    {
        _lampGlow = Config.Bind("Lights", "LampGlow", true, "Lamp bulbs glow at night.");
        _lampLights = Config.Bind("Lights", "LampLights", true,
            "Street, table and side lamps light their surroundings at night (High preset only).");
        _stringLightsEnabled = Config.Bind("Lights", "StringLights", true,
            "String lights light their surroundings at night (High preset only).");
        _lightDistance = Config.Bind("Lights", "LightDistance", 0f,
            "Lamps farther than this many meters only glow (10 to 150). 0 = unlimited.");
    }

    /// <summary>
    /// The root must exist before any NewLight call. Instanced bulb positions go into _stringBulbs
    /// before FindLampModels adds the tool shop bulbs, and BuildStringLights runs after both so
    /// every bulb is grouped together. All halos are gathered before BuildHalos sizes its mesh.
    /// </summary>
    private void SetupLamps()
    {
        // Instanced bulbs share one material each.
        StreetLampInstancing streets = Object.FindAnyObjectByType<StreetLampInstancing>();
        DeckLightInstancing strings = Object.FindAnyObjectByType<DeckLightInstancing>();
        // Either batch may be missing; AddInstancedBulb ignores the resulting null.
        AddInstancedBulb(streets != null ? streets.ToonInstanceMat2 : null);
        AddInstancedBulb(strings != null ? strings.ToonInstanceMat2 : null);

        _lampRoot = new GameObject("Dawn Lamps");

        if (streets != null && streets.StreetLampBatches != null)
        {
            for (int i = 0; i < streets.StreetLampBatches.Count; i++)
            {
                // Instanced objects are placed by their matrix, not by a transform.
                Vector3 lamp = streets.StreetLampBatches.Matrices[i].MultiplyPoint3x4(Vector3.zero);
                // The light sits 2.6 units above the lamp's base point.
                Light light = NewLight("Street Lamp", lamp + Vector3.up * StreetLampHeight,
                    StreetLampRange, LampColor);
                // Straight down, over the road.
                light.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                light.type = LightType.Spot;
                // A 179 degree cone with a full-strength inner cone of half that.
                light.spotAngle = StreetLampSpotAngle;
                light.innerSpotAngle = StreetLampSpotAngle * 0.5f;
                _streetLamps.Add(light);
            }
        }

        // Only positions are kept here; lights for them are made later, one per group.
        if (strings != null && strings.DeckLightBatches != null)
        {
            for (int i = 0; i < strings.DeckLightBatches.Count; i++)
                _stringBulbs.Add(strings.DeckLightBatches.Matrices[i].MultiplyPoint3x4(StringBulbOffset));
        }

        FindLampModels();

        // Street lamp halos sit 1.94 units above the base at size 0.9; string bulb halos below use
        // the cut shape.
        if (streets != null && streets.StreetLampBatches != null)
            for (int i = 0; i < streets.StreetLampBatches.Count; i++)
                AddHalo(streets.StreetLampBatches.Matrices[i]
                    .MultiplyPoint3x4(new Vector3(0f, 1.94f, 0f)), 0.9f);
        if (strings != null && strings.DeckLightBatches != null)
            for (int i = 0; i < strings.DeckLightBatches.Count; i++)
                AddHalo(strings.DeckLightBatches.Matrices[i].MultiplyPoint3x4(StringBulbOffset),
                    StringBulbHalo, true);

        BuildHalos();
        BuildStringLights();

        // Forces the first tick to write glow and intensity.
        _appliedGlow = _appliedLampStrength = -1f;
        _nextPipelineCheck = 0f;
        Logger.LogInfo($"Lamps: street={_streetLamps.Count} small={_smallLamps.Count} " +
                       $"cafeteria={_cafeteriaLights.Count} campfires={_campfires.Count} " +
                       $"mushrooms={_mushroomLights.Count} crystals={_crystalLights.Count} " +
                       $"stringBulbs={_stringBulbs.Count} stringLights={_stringLights.Count} " +
                       $"glowSlots={_swappedSlots.Count} halos={_halos.Count}");
    }

    // One pass for everything named in LampModels. Stops on the first model that matches a renderer.
    private void FindLampModels()
    {
        // Runs once per world setup; the default search returns active objects only, and disabled
        // renderers are skipped below.
        foreach (MeshRenderer renderer in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            if (!renderer.enabled) continue;
            string name = renderer.gameObject.name;
            foreach (LampModel model in LampModels)
            {
                if (!name.StartsWith(model.Object)) continue;
                // A renderer whose name matches but that holds none of the model's glass gets
                // nothing at all, and no later model is tried for it.
                if (model.Glass != null && !SwapInGlowMaterials(renderer, model)) break;

                Vector3 position = renderer.bounds.center;
                if (model.Kind == LampKind.Lighthouse)
                    position.y = renderer.bounds.max.y - LighthouseMaxLightHeight;
                if (model.Kind == LampKind.StringBulb)
                {
                    // String bulbs use their transform and offset instead of the bounds, and join
                    // the instanced bulbs for grouping.
                    position = renderer.transform.TransformPoint(StringBulbOffset);
                    _stringBulbs.Add(position);
                }
                // String bulbs and the lighthouse use the cut halo; only the lighthouse halo
                // stands upright.
                if (model.HaloSize > 0f)
                    AddHalo(position, model.HaloSize,
                        model.Kind == LampKind.StringBulb || model.Kind == LampKind.Lighthouse,
                        model.Kind == LampKind.Lighthouse);

                if (model.Kind == LampKind.Lamp)
                    _smallLamps.Add(NewLight(model.Name, position, model.LightRange, LampColor));
                if (model.Kind == LampKind.Lighthouse)
                    _lighthouse = NewLight(model.Name, position, model.LightRange, LighthouseColor);
                if (model.Kind == LampKind.CafeteriaRing) AddCafeteriaLights(model, renderer.bounds);
                if (model.Kind == LampKind.Campfire)
                    _campfires.Add(NewLight(model.Name, position + Vector3.up * CampfireHeight,
                        model.LightRange, CampfireColor));
                // Only the first mushroom of each clump gets a light, though every one still
                // glows.
                if (model.Kind == LampKind.Mushroom && !AlreadyInCluster(_mushroomLights, position))
                    _mushroomLights.Add(NewLight(model.Name, position, model.LightRange, MushroomLightColor));
                if (model.Kind == LampKind.Crystal && !AlreadyInCluster(_crystalLights, position))
                    _crystalLights.Add(NewLight(model.Name, position, model.LightRange, CrystalLightColor));
                // Each renderer matches at most one model.
                break;
            }
        }
    }

    // Mushrooms and crystals grow in clumps, so one light serves every piece close together.
    private static bool AlreadyInCluster(List<Light> lights, Vector3 position)
    {
        // Compares squared distances with 1.5² = 2.25, so no square roots are needed.
        return lights.Exists(l => (l.transform.position - position).sqrMagnitude < CaveClusterRadius * CaveClusterRadius);
    }

    private static bool AlreadyCounted(List<Vector3> bulbs, Vector3 bulb)
    {
        // Squared distance under 0.01, that is closer than 10 cm.
        return bulbs.Exists(b => (b - bulb).sqrMagnitude < DuplicateBulbDistance * DuplicateBulbDistance);
    }

    // Spotlights pointed at the floor around the inside of the ring, so the ring's glow reaches the
    // floor under it instead of hanging where the lamps are.
    private void AddCafeteriaLights(LampModel model, Bounds ring)
    {
        // Lights sit at 90% of the smaller horizontal half-size: a ring 10 wide and 8 deep gives a
        // radius of 3.6.
        float radius = Mathf.Min(ring.extents.x, ring.extents.z) * CafeteriaLightSpread;
        for (int i = 0; i < CafeteriaLightCount; i++)
        {
            // Six lights 60 degrees apart at the bottom of the ring's bounds.
            float angle = i * Mathf.PI * 2f / CafeteriaLightCount;
            Vector3 position = new Vector3(ring.center.x + Mathf.Cos(angle) * radius,
                                           ring.min.y,
                                           ring.center.z + Mathf.Sin(angle) * radius);
            Light light = NewLight(model.Name, position, model.LightRange, CafeteriaLightColor);
            // Straight down, over the floor.
            light.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            light.type = LightType.Spot;
            light.spotAngle = CafeteriaLightCutoffAngle;
            // Full strength out to 160 degrees and fading to the 179 degree edge.
            light.innerSpotAngle = CafeteriaLightFullAngle;
            _cafeteriaLights.Add(light);
        }
    }

    // Nearby bulbs are grouped and each group gets one light, weighted by how many bulbs it stands for.
    private void BuildStringLights()
    {
        // Groups are built greedily: each new bulb joins the first group started less than 4 units
        // away that has fewer than five bulbs, otherwise it starts a group at its own position.
        // Bulbs in a row at x = 0..5: 0, 1, 2 and 3 join the group at 0; 4 is exactly 4 away, so
        // it starts a group that 5 then joins, giving weights 4 and 2.
        var positions = new List<Vector3>();
        var weights = new List<int>();

        // The same bulb can be found more than once, so duplicates are skipped.
        var unique = new List<Vector3>();
        foreach (Vector3 bulb in _stringBulbs)
        {
            if (AlreadyCounted(unique, bulb)) continue;
            unique.Add(bulb);

            int nearest = -1;
            // The loop stops at the first group that fits, so a group stays where its first bulb
            // was.
            for (int i = 0; i < positions.Count && nearest < 0; i++)
                if (weights[i] < BulbsPerStringLight
                    && (positions[i] - bulb).sqrMagnitude < StringClusterRadius * StringClusterRadius)
                    nearest = i;
            if (nearest >= 0) weights[nearest]++;
            else { positions.Add(bulb); weights.Add(1); }
        }

        for (int i = 0; i < positions.Count; i++)
        {
            _stringLights.Add(NewLight("String Lights", positions[i], StringLightRange, StringLightColor));
            // The weight later multiplies intensity: a full group of five shines at 5 × 0.3 = 1.5
            // times the lamp level.
            _stringLightWeights.Add(weights[i]);
        }
    }

    /// <summary>
    /// Every light is parented to the lamp root, so destroying the root removes them all; it starts
    /// disabled at zero intensity, without shadows and forced per pixel.
    /// </summary>
    private Light NewLight(string name, Vector3 position, float range, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_lampRoot.transform, false);
        go.transform.position = position;
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = range;
        light.color = color;
        light.intensity = 0f;
        light.shadows = LightShadows.None;
        light.renderMode = LightRenderMode.ForcePixel;
        light.enabled = false;
        return light;
    }

    /// <summary>
    /// The pipeline's light mode goes back first, then the glow, before the lights are destroyed
    /// with their root.
    /// </summary>
    private void TeardownLamps()
    {
        RestoreLightModes();
        TeardownGlow();   // restores every bulb material before they are forgotten
        if (_lampRoot != null) Destroy(_lampRoot);
        _lampRoot = null;
        _lighthouse = null;
        _streetLamps.Clear();
        _smallLamps.Clear();
        _cafeteriaLights.Clear();
        _campfires.Clear();
        _mushroomLights.Clear();
        _crystalLights.Clear();
        _stringLights.Clear();
        _stringBulbs.Clear();
        _stringLightWeights.Clear();
        _lampLightsOn = _stringLightsOn = false;
        _perPixelPipeline = null;
    }

    /// <summary>
    /// Only the asset's first renderer is checked.
    /// </summary>
    private static bool IsForwardPlus(UniversalRenderPipelineAsset pipeline)
    {
        if (pipeline == null || pipeline.rendererDataList.Length == 0) return false;
        return pipeline.rendererDataList[0] is UniversalRendererData d
            && d.renderingMode == RenderingMode.ForwardPlus;
    }

    private void TickLamps()
    {
        // The sun term is 1 once the sun is 2 degrees below and 0 above 4 degrees up; after noon
        // it is multiplied by the 18:30 fade. At 18:32, 0.4 of the way through the fade,
        // smoothstep gives 0.352. Before noon only the sun decides, so lights go out at dawn.
        _lampLevel = Ramp(4f, -2f, _sunElevation)
            * (_hour < 12f ? 1f : Ramp(LampsOnHour, LampsOnHour + 5f / 60f, _hour));

        TickGlow(_lampGlow.Value ? _lampLevel : 0f);

        float now = Time.unscaledTime;
        // The pipeline and renderer mode are read twice a second, so a switch of quality preset is
        // picked up.
        if (now >= _nextPipelineCheck)
        {
            _nextPipelineCheck = now + 0.5f;
            _pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            _forwardPlus = IsForwardPlus(_pipeline);
        }

        float lampLights = _lampLights.Value ? _lampLevel : 0f;
        float stringLights = _stringLightsEnabled.Value ? _lampLevel : 0f;
        bool wantLampLights = lampLights > 0.001f && _forwardPlus;
        bool wantStringLights = stringLights > 0.001f && _forwardPlus;

        // Additional lights are forced per pixel only while something of ours needs them.
        bool wantPerPixel = _forwardPlus
            && (wantLampLights || wantStringLights || ScreenGlow() > 0.01f);
        // Everything below runs only when a wish changes or the active asset is swapped; the old
        // asset's mode is always restored before the new one is forced.
        if (wantLampLights != _lampLightsOn || wantStringLights != _stringLightsOn
            || wantPerPixel != (_perPixelPipeline != null)
            || (wantPerPixel && _pipeline != _perPixelPipeline))
        {
            RestoreLightModes();
            if (wantPerPixel) ForcePerPixelLights(_pipeline);
            _perPixelPipeline = wantPerPixel ? _pipeline : null;
            foreach (Light l in _streetLamps) l.enabled = wantLampLights;
            foreach (Light l in _smallLamps) l.enabled = wantLampLights;
            foreach (Light l in _cafeteriaLights) l.enabled = wantLampLights;
            foreach (Light l in _campfires) l.enabled = wantLampLights;
            foreach (Light l in _mushroomLights) l.enabled = wantLampLights;
            foreach (Light l in _crystalLights) l.enabled = wantLampLights;
            if (_lighthouse != null) _lighthouse.enabled = wantLampLights;
            foreach (Light l in _stringLights) l.enabled = wantStringLights;
            _lampLightsOn = wantLampLights;
            _stringLightsOn = wantStringLights;
            // Forces the intensity write below to run after any switch.
            _appliedLampStrength = _appliedStringStrength = -1f;
        }
        if (!wantLampLights && !wantStringLights) return;

        // Runs every tick while lights are wanted; ShowIfSeen then settles each light's enabled
        // state from view and distance, overriding the switch above.
        CullLights(wantLampLights, wantStringLights);

        // Intensities are only written when either level moved by more than 0.003.
        if (Mathf.Abs(lampLights - _appliedLampStrength) <= 0.003f
            && Mathf.Abs(stringLights - _appliedStringStrength) <= 0.003f) return;
        _appliedLampStrength = lampLights;
        _appliedStringStrength = stringLights;

        foreach (Light l in _streetLamps) l.intensity = StreetLampStrength * lampLights;
        foreach (Light l in _smallLamps) l.intensity = SmallLampStrength * lampLights;
        foreach (Light l in _cafeteriaLights) l.intensity = CafeteriaLightStrength * lampLights;
        foreach (Light l in _campfires) l.intensity = CampfireStrength * lampLights;
        foreach (Light l in _mushroomLights) l.intensity = MushroomLightStrength * lampLights;
        foreach (Light l in _crystalLights) l.intensity = CrystalLightStrength * lampLights;
        if (_lighthouse != null) _lighthouse.intensity = LighthouseStrength * lampLights;
        // A string light shines 0.3 × its bulb count × the level.
        for (int i = 0; i < _stringLights.Count; i++)
            _stringLights[i].intensity = StringLightStrength * _stringLightWeights[i] * stringLights;
    }

    // The pipeline's original mode is remembered so it can be put back.
    private void ForcePerPixelLights(UniversalRenderPipelineAsset pipeline)
    {
        // Always called right after RestoreLightModes has cleared the table, so the value read
        // here is the pipeline's own, never a forced one.
        _originalLightModes[pipeline] = pipeline.additionalLightsRenderingMode;
        AdditionalLightsModeField?.SetValue(pipeline, LightRenderingMode.PerPixel);
    }

    private void RestoreLightModes()
    {
        foreach (var pair in _originalLightModes)
            if (pair.Key != null) AdditionalLightsModeField?.SetValue(pair.Key, pair.Value);
        _originalLightModes.Clear();
    }

    // Only lights in view and within the configured distance stay on.
    private void CullLights(bool lampsOn, bool stringsOn)
    {
        // Without a camera the lights keep their last state.
        Camera camera = MainCamera();
        if (camera == null) return;
        GeometryUtility.CalculateFrustumPlanes(camera, _frustum);
        Vector3 eye = camera.transform.position;
        float limit = _lightDistance.Value > 0f ? _lightDistance.Value : float.PositiveInfinity;
        // float.PositiveInfinity squared stays infinite, so nothing is cut by distance. String
        // lights use 0.64 of this, which is 0.8 of the distance.
        float maxSqr = limit * limit;
        float stringSqr = maxSqr * 0.64f;

        foreach (Light l in _streetLamps) ShowIfSeen(l, lampsOn, eye, maxSqr);
        foreach (Light l in _smallLamps) ShowIfSeen(l, lampsOn, eye, maxSqr);
        foreach (Light l in _cafeteriaLights) ShowIfSeen(l, lampsOn, eye, maxSqr);
        foreach (Light l in _campfires) ShowIfSeen(l, lampsOn, eye, maxSqr);
        foreach (Light l in _mushroomLights) ShowIfSeen(l, lampsOn, eye, maxSqr);
        foreach (Light l in _crystalLights) ShowIfSeen(l, lampsOn, eye, maxSqr);
        // The lighthouse is only culled by view, never by distance.
        if (_lighthouse != null) ShowIfSeen(_lighthouse, lampsOn, eye, float.PositiveInfinity);
        foreach (Light l in _stringLights) ShowIfSeen(l, stringsOn, eye, stringSqr);
    }

    private void ShowIfSeen(Light light, bool on, Vector3 eye, float maxSqrDistance)
    {
        // Tested against a cube twice the light's range wide centred on it, so a light off screen
        // whose light reaches into view stays on.
        Vector3 where = light.transform.position;
        bool seen = on && (where - eye).sqrMagnitude < maxSqrDistance
            && GeometryUtility.TestPlanesAABB(_frustum,
                   new Bounds(where, Vector3.one * (light.range * 2f)));
        // Written only on a change.
        if (light.enabled != seen) light.enabled = seen;
    }
}
