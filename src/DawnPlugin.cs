/*
 * Runs the plugin's life cycle. Awake binds and clamps every setting, then, unless the game was
 * started as a server, listens for full scene loads and for the Enabled switch. Setup builds the
 * parts with the clock first, because the others read its values, and Teardown undoes them in
 * reverse order, each undo wrapped so one failure cannot stop the rest. Update and LateUpdate tick
 * the parts while active, and any exception marks the plugin failed and tears everything down
 * until the next scene load or re-enable. Screen materials and the small lights cast by held
 * devices are also handled here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using LightType = UnityEngine.LightType;
using LightShadows = UnityEngine.LightShadows;
using Object = UnityEngine.Object;

[BepInPlugin("awe.dawn", "Dawn", "0.1.2")]
public partial class DawnPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Build index of the one scene treated as the world; every other full load leaves the plugin
    /// torn down and the menu showing only a notice.
    /// </summary>
    private const int WorldScene = 2;
    private ConfigEntry<bool> _enabled;
    private ConfigEntry<KeyCode> _menuKey;
    /// <summary>
    /// True only once every Setup step has finished; cleared first thing in Teardown.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Set by Fail and cleared only by a new full scene load or by turning Enabled back on, so a
    /// failure stops all ticking until then.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Whether the last non-additive load was the world scene; it survives Teardown, so
    /// ApplyEnabled can rebuild in the same scene.
    /// </summary>
    private bool _inWorld;
    private Camera _camera;
    /// <summary>
    /// Unscaled time before which MainCamera will not search again, so a missing camera costs at
    /// most one Camera.main lookup per second.
    /// </summary>
    private float _nextCameraLookup;

    /// <summary>
    /// Screen lights are all created in SetupScreens; when more players hold devices than this, the
    /// extra players get no light.
    /// </summary>
    private const int MaxScreenLights = 12;
    private const float ScreenLightStrength = 0.45f;
    private const float ScreenLightRange = 1.8f;
    private static readonly int EmissiveTex = Shader.PropertyToID("_Emissive_Tex");
    private static readonly string[] ScreenMaterialNames = { "M_LaptopScreen", "M_TabletScreen", "M_DeckScreen" };
    private static readonly string[] DeviceNames = { "Laptop", "Tablet", "Cellphone", "Phone", "Reader", "Console" };
    private static readonly Color ScreenLightColor = new Color(0.72f, 0.82f, 1f);
    private static readonly Color ScreenGlowColor = new Color(0.85f, 0.9f, 1f);
    private GameObject _screenRoot;
    private float _nextPlayerScan;
    private float _nextScreenLightUpdate;
    private readonly List<ScreenMaterial> _screens = new List<ScreenMaterial>();
    private readonly List<Light> _screenLights = new List<Light>();
    private readonly List<Renderer> _rendererBuffer = new List<Renderer>();
    /// <summary>
    /// Last result of the player search, refreshed at most every three seconds by TickScreens and
    /// emptied by TeardownScreens.
    /// </summary>
    private PlayerFocusController[] _players = new PlayerFocusController[0];
    /// <summary>
    /// Glow last written to screen materials; -1 can never be within 0.003 of a real glow in 0..1,
    /// so the next TickScreens always writes.
    /// </summary>
    private float _appliedScreenGlow = -1f;

    // A batch mode or dedicated server launch has nobody to show the sky to.
    private static bool ServerLaunch =>
        Application.isBatchMode
        || Environment.GetCommandLineArgs().Any(a => a.Equals("-hotserver", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Binding runs before the server check, so Update can still read the menu key; on a server
    /// launch no scene hook is added, Setup never runs and _active stays false.
    /// </summary>
    private void Awake()
    {
        BindGeneral();
        BindTime();
        BindSky();
        BindLights();
        // Must follow every Bind call, since it clamps entries bound by the clock, sky and light
        // parts.
        NormalizeConfig();
        if (ServerLaunch)
        {
            Logger.LogInfo("Dawn idle (server launch).");
            return;
        }
        _enabled.SettingChanged += (_, __) => ApplyEnabled();
        SceneManager.sceneLoaded += OnSceneLoaded;
        Logger.LogInfo($"Dawn loaded. menu={_menuKey.Value}");
    }

    private void BindGeneral()
    {
        _enabled = Config.Bind("General", "Enabled", true, "Turn the day/night cycle on or off.");
        _menuKey = Config.Bind("General", "MenuKey", KeyCode.F8, "Key that opens the Dawn menu.");
    }

    /// <summary>
    /// Clamps values a hand-edited config could break. LightDistance of 0 or below, or 150 and
    /// above, becomes 0, which means unlimited; 5 becomes 10 and 60 stays 60.
    /// </summary>
    private void NormalizeConfig()
    {
        _cycleMinutes.Value = Mathf.Max(1f, _cycleMinutes.Value);
        _startHour.Value = Mathf.Repeat(_startHour.Value, 24f);
        _sunrise.Value = Mathf.Repeat(_sunrise.Value, 24f);
        _moonCycleDays.Value = Mathf.Max(1f, _moonCycleDays.Value);
        _noonElevation.Value = Mathf.Clamp(_noonElevation.Value, 20f, 85f);
        _nightBrightness.Value = Mathf.Clamp01(_nightBrightness.Value);
        _starCount.Value = Mathf.Clamp(_starCount.Value, 0, 6000);
        _shootingStarSeconds.Value = Mathf.Max(5f, _shootingStarSeconds.Value);
        _lightDistance.Value = _lightDistance.Value <= 0f || _lightDistance.Value >= MaxLightDistance ? 0f : Mathf.Max(10f, _lightDistance.Value);
    }

    // Only a full scene load sets the world up or tears it down; additive loads are ignored.
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Additive loads leave the current world and its changes in place.
        if (mode == LoadSceneMode.Additive) return;
        // The menu is closed first so the cursor and input flag are back before anything else
        // changes; Teardown runs even when nothing was built, as every undo checks for null.
        CloseMenu();
        Teardown();
        // A new scene gives a plugin that failed before another attempt.
        _failed = false;
        _inWorld = scene.buildIndex == WorldScene;
        if (_inWorld && _enabled.Value) Setup();
    }

    private void ApplyEnabled()
    {
        // Turning the switch off tears down but keeps _inWorld, so turning it on again rebuilds in
        // the same scene.
        if (!_enabled.Value) { Teardown(); return; }
        if (!_active && _inWorld) { _failed = false; Setup(); }
    }

    /// <summary>
    /// The order carries dependencies: SetupSun throws when there is no directional light, which
    /// lands in Fail; SetupTint finds screen materials through ScanMaterials before SetupScreens
    /// adds their lights; SetupNightSky provides the sky root the aurora hangs on and the particle
    /// shader BuildHalos needs inside SetupLamps.
    /// </summary>
    private void Setup()
    {
        try
        {
            SetupClock();
            SetupSun();
            SetupSky();
            SetupTint();
            SetupNightSky();
            SetupAurora();
            SetupGrade();
            SetupLamps();
            SetupScreens();
            _active = true;
            Logger.LogInfo($"Dawn ready. time={Hhmm(_hour)} mode={_mode.Value}");
        }
        catch (Exception e) { Fail("Setup", e); }
    }

    /// <summary>
    /// _active goes false before any undo, so camera callbacks and ticks stop touching parts that
    /// are being removed.
    /// </summary>
    private void Teardown()
    {
        _active = false;
        Safe(TeardownScreens);
        Safe(TeardownLamps);
        Safe(TeardownGrade);
        Safe(TeardownAurora);
        Safe(TeardownNightSky);
        Safe(TeardownTint);
        Safe(TeardownSky);
        Safe(TeardownSun);
    }

    /// <summary>
    /// Only the message is logged, so one failing undo is reported and the remaining undos still
    /// run.
    /// </summary>
    private void Safe(Action action)
    {
        try { action(); } catch (Exception e) { Logger.LogWarning(e.Message); }
    }

    /// <summary>
    /// The full exception is logged, then everything is torn down so the world is not left half
    /// changed.
    /// </summary>
    private void Fail(string where, Exception e)
    {
        Logger.LogError($"{where}: {e}");
        _failed = true;
        Teardown();
    }

    private void Update()
    {
        // The menu key is read even when inactive or failed, so the window can still open and show
        // the error notice.
        if (Input.GetKeyDown(_menuKey.Value)) ToggleMenu();
        else if (_menuOpen && Input.GetKeyDown(KeyCode.Escape)) CloseMenu();
        if (!_active || _failed) return;
        try
        {
            TickClock();
            ApplySun();
            ApplySky();
            TickTint();
            TickGrade();
            TickLamps();
            TickScreens();
        }
        catch (Exception e) { Fail("Update", e); }
    }

    /// <summary>
    /// These parts read the camera's transform and run after every script's Update in the frame.
    /// </summary>
    private void LateUpdate()
    {
        if (!_active || _failed) return;
        try
        {
            TickNightSky();
            TickAurora();
            TickWater();
            TickHalos();
        }
        catch (Exception e) { Fail("LateUpdate", e); }
    }

    private void OnDestroy()
    {
        CloseMenu();
        Teardown();
    }

    /// <summary>
    /// Returns the cached camera while it is active and enabled; otherwise looks up Camera.main at
    /// most once a second and may return null, which every caller handles by skipping its camera
    /// work.
    /// </summary>
    private Camera MainCamera()
    {
        if (_camera != null && _camera.isActiveAndEnabled) return _camera;
        if (Time.unscaledTime < _nextCameraLookup) return null;
        _nextCameraLookup = Time.unscaledTime + 1f;
        _camera = Camera.main;
        return _camera;
    }

    /// <summary>
    /// Smoothstep of where x lies between from and to, clamped to 0..1; from may be larger than to
    /// for a falling ramp. Ramp(2, -8, -3): InverseLerp gives 0.5 and smoothstep of 0.5 stays 0.5.
    /// </summary>
    private static float Ramp(float from, float to, float x) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, x));

    /// <summary>
    /// Unit vector with azimuth measured from +z toward +x and elevation above the horizontal:
    /// Direction(90, 0) is +x, Direction(0, 0) is +z, and any azimuth at elevation 90 is straight
    /// up.
    /// </summary>
    private static Vector3 Direction(float azimuth, float elevation)
    {
        float a = azimuth * Mathf.Deg2Rad;
        float e = elevation * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(a) * Mathf.Cos(e), Mathf.Sin(e), Mathf.Cos(a) * Mathf.Cos(e));
    }

    /// <summary>
    /// Wraps before formatting, so 25.5 gives 01:30 and -0.25 gives 23:45.
    /// </summary>
    private static string Hhmm(float hour)
    {
        int m = Mathf.FloorToInt(Mathf.Repeat(hour, 24f) * 60f);
        return $"{m / 60:00}:{m % 60:00}";
    }

    private static void DestroyAll(params Object[] objects)
    {
        foreach (Object o in objects) if (o != null) Destroy(o);
    }

    /// <summary>
    /// When Shader.Find returns null, every loaded shader is searched by exact name; the result can
    /// still be null and callers check for it.
    /// </summary>
    private static Shader FindShader(string name)
    {
        Shader shader = Shader.Find(name);
        return shader != null ? shader : Array.Find(Resources.FindObjectsOfTypeAll<Shader>(), s => s.name == name);
    }

    // ---- lit screens ----------------------------------------------------------------------------

    // Screen materials glow at night, and a held device casts a small light toward its holder.
    private static bool IsScreenMaterial(string name)
    {
        // Prefix match, so names with something appended to a listed name still count.
        foreach (string n in ScreenMaterialNames) if (name.StartsWith(n)) return true;
        return false;
    }

    private static bool IsDevice(string name)
    {
        // Substring match anywhere in the object name.
        foreach (string n in DeviceNames) if (name.Contains(n)) return true;
        return false;
    }

    /// <summary>
    /// Only materials with both emissive properties are used. Their original colour and texture are
    /// kept for TeardownScreens, then the main texture is put in the emissive slot so the glow
    /// shows the screen's own picture; resetting _appliedScreenGlow makes the next tick write the
    /// glow onto this material too.
    /// </summary>
    private void AddScreen(Material material)
    {
        if (!material.HasProperty(EmissiveColor) || !material.HasProperty(EmissiveTex)) return;
        _screens.Add(new ScreenMaterial
        {
            Material = material,
            Emissive = material.GetColor(EmissiveColor),
            EmissiveTexture = material.GetTexture(EmissiveTex)
        });
        if (material.HasProperty(MainTex)) material.SetTexture(EmissiveTex, material.GetTexture(MainTex));
        _appliedScreenGlow = -1f;
    }

    /// <summary>
    /// Lights are pooled up front and only moved and toggled later; they all hang under one root so
    /// TeardownScreens can destroy them in one call.
    /// </summary>
    private void SetupScreens()
    {
        _screenRoot = new GameObject("Dawn Screens");
        for (int i = 0; i < MaxScreenLights; i++)
        {
            var go = new GameObject("Screen Light");
            go.transform.SetParent(_screenRoot.transform, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Spot;
            light.spotAngle = 120f;
            light.innerSpotAngle = 50f;
            light.range = ScreenLightRange;
            light.color = ScreenLightColor;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            // Stays off until TickScreens places it next to a held device.
            light.enabled = false;
            _screenLights.Add(light);
        }
        // Zero makes the first light update search for players at once.
        _nextPlayerScan = 0f;
    }

    /// <summary>
    /// Every screen material gets its emissive colour and texture back before the list is dropped;
    /// the lights are destroyed with their root, so their list is only cleared.
    /// </summary>
    private void TeardownScreens()
    {
        foreach (ScreenMaterial screen in _screens)
        {
            if (screen.Material == null) continue;
            screen.Material.SetColor(EmissiveColor, screen.Emissive);
            screen.Material.SetTexture(EmissiveTex, screen.EmissiveTexture);
        }
        _screens.Clear();
        if (_screenRoot != null) Destroy(_screenRoot);
        _screenRoot = null;
        _screenLights.Clear();
        _players = new PlayerFocusController[0];
        _appliedScreenGlow = -1f;
    }

    /// <summary>
    /// 0 while the sun is 2 degrees up or higher, 1 at 8 degrees below; at -3 degrees it is 0.5.
    /// TickLamps also reads it to decide whether per-pixel lights are needed.
    /// </summary>
    private float ScreenGlow()
    {
        return Ramp(2f, -8f, _sunElevation);
    }

    private void TickScreens()
    {
        float glow = ScreenGlow();
        // Material colours are only rewritten once the glow has moved by more than 0.003.
        if (Mathf.Abs(glow - _appliedScreenGlow) > 0.003f)
        {
            _appliedScreenGlow = glow;
            foreach (ScreenMaterial screen in _screens)
            {
                if (screen.Material != null)
                    screen.Material.SetColor(EmissiveColor, Color.Lerp(screen.Emissive, ScreenGlowColor, Mathf.Clamp01(glow)));
            }
        }

        float now = Time.unscaledTime;
        // Positions and intensities are refreshed twice a second rather than every frame.
        if (now < _nextScreenLightUpdate) return;
        _nextScreenLightUpdate = now + 0.5f;

        int used = 0;
        // Device lights need _forwardPlus, which TickLamps refreshes earlier in the same Update.
        if (glow > 0.01f && _forwardPlus)
        {
            if (now >= _nextPlayerScan)
            {
                _nextPlayerScan = now + 3f;
                _players = Object.FindObjectsByType<PlayerFocusController>(FindObjectsSortMode.None);
            }
            foreach (PlayerFocusController player in _players)
            {
                if (used >= _screenLights.Count) break;
                // Only players whose IsFocus is true and who hold a screen or device get a light.
                if (player == null || !player.IsFocus || !TryFindHeldScreen(player, out Vector3 screen)) continue;

                // Pointed from the device toward the holder's face.
                Vector3 face = player.transform.position + Vector3.up * 1.3f;
                Light light = _screenLights[used++];
                Vector3 toward = face - screen;
                // LookRotation needs a non-zero vector, so a device sitting exactly at the face
                // point aims straight up.
                if (toward.sqrMagnitude < 0.0001f) toward = Vector3.up;
                // Placed 5 cm from the screen toward the face and aimed at it.
                light.transform.SetPositionAndRotation(screen + toward.normalized * 0.05f, Quaternion.LookRotation(toward));
                light.intensity = ScreenLightStrength * glow;
                light.enabled = true;
            }
        }
        // Pooled lights not used this round are switched off, which also clears every light when
        // the glow is gone.
        for (int i = used; i < _screenLights.Count; i++) _screenLights[i].enabled = false;
    }

    /// <summary>
    /// Takes the first active child renderer whose shared material is a screen material, or whose
    /// object name contains a device word, and returns its bounds centre. The shared buffer avoids
    /// a new list on every call.
    /// </summary>
    private bool TryFindHeldScreen(PlayerFocusController player, out Vector3 position)
    {
        player.GetComponentsInChildren(false, _rendererBuffer);
        foreach (Renderer renderer in _rendererBuffer)
        {
            Material material = renderer.sharedMaterial;
            if ((material != null && IsScreenMaterial(material.name)) || IsDevice(renderer.gameObject.name))
            {
                position = renderer.bounds.center;
                return true;
            }
        }
        position = default;
        return false;
    }

    /// <summary>
    /// Original emissive colour and texture of one screen material, written back by
    /// TeardownScreens.
    /// </summary>
    private class ScreenMaterial
    {
        public Material Material;
        public Color Emissive;
        public Texture EmissiveTexture;
    }
}
