/*
 * Starts Dawn the way the start does, in a fresh working folder with a fresh engine for each test:
 * the start's world, the plug-in on a GameObject, the world scene loaded and frames from the
 * stand-in's frame loop. Settings come in as a hand-edited file, the log is read back from disk
 * and the menu is used through the stand-in's keys and mouse.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins hold the engine's global state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Harness
{
    public const float Step = 0.25f;

    public static string ConfigPath => Path.Combine("BepInEx", "config", "awe.dawn.cfg");

    public static string Log
    {
        get
        {
            string path = Path.Combine("BepInEx", "LogOutput.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }

    /// <summary>
    /// A fresh folder, engine and world; each setting is "Section.Key = value", written as a hand
    /// edit of the settings file.
    /// </summary>
    public static World NewWorld(params string[] settings)
    {
        // The last test's plug-in is destroyed before the folder changes, so its teardown stays in
        // its own log.
        FrameLoop.Reset();
        string folder = Path.Combine(Path.GetTempPath(), "dawn-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        Directory.SetCurrentDirectory(folder);
        var file = new StringBuilder();
        foreach (var section in settings.GroupBy(s => s.Substring(0, s.IndexOf('.'))))
        {
            file.Append('[').Append(section.Key).Append("]\n");
            foreach (string setting in section) file.Append(setting.Substring(section.Key.Length + 1)).Append('\n');
        }
        File.WriteAllText(ConfigPath, file.ToString());
        return World.Build();
    }

    /// <summary>
    /// The plug-in started and the world loaded, then one short frame so the first tick has run.
    /// </summary>
    public static DawnPlugin Start()
    {
        DawnPlugin dawn = World.StartPlugin();
        FrameLoop.Frame(0.01f);
        return dawn;
    }

    public static void Run(float seconds, float step = Step)
    {
        for (int i = 0; i < Math.Round(seconds / step); i++) FrameLoop.Frame(step);
    }

    public static ConfigEntry<T> Entry<T>(DawnPlugin dawn, string section, string key)
    {
        Assert.True(dawn.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
        return entry;
    }

    public static T Named<T>(string name) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == name);

    public static Light[] LampLights(string name = null) =>
        Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
            .Where(l => l.transform.parent != null && l.transform.parent.name == "Dawn Lamps" && (name == null || l.name == name))
            .ToArray();

    public static bool Shown(string renderer) => Named<MeshRenderer>(renderer)?.enabled == true;

    // Everything the plug-in makes is named from "Dawn".
    public static int DawnObjects() => Resources.FindObjectsOfTypeAll<Object>().Count(o => o.name.StartsWith("Dawn"));

    /// <summary>
    /// The hour at which the sun stands at this elevation with the default sunrise, sunset and noon
    /// height, in the morning or the evening.
    /// </summary>
    public static float HourAt(float elevation, bool evening)
    {
        float angle = (float)(Math.Acos(Mathf.Clamp(elevation / 70f, -1f, 1f)) * 180.0 / Math.PI);
        if (!evening) angle = 360f - angle;
        if (angle <= 90f || angle >= 270f) return Mathf.Repeat(6.5f + (Mathf.Repeat(angle + 90f, 360f)) / 180f * 12.5f, 24f);
        return Mathf.Repeat(19f + (angle - 90f) / 180f * 11.5f, 24f);
    }

    // The start hour as a hand-edited setting, written the way the settings file reads numbers.
    public static string StartAt(float elevation, bool evening) =>
        "Time.StartHour = " + HourAt(elevation, evening).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static Vector3 Direction(float azimuth, float elevation)
    {
        float a = azimuth * Mathf.Deg2Rad, e = elevation * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(a) * Mathf.Cos(e), Mathf.Sin(e), Mathf.Cos(a) * Mathf.Cos(e));
    }

    public static void Near(Color expected, Color actual, float tolerance = 0.005f)
    {
        Assert.True(Mathf.Abs(expected.r - actual.r) < tolerance && Mathf.Abs(expected.g - actual.g) < tolerance
            && Mathf.Abs(expected.b - actual.b) < tolerance && Mathf.Abs(expected.a - actual.a) < tolerance,
            $"expected {expected}, got {actual}");
    }

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.005f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    // ---- the menu ----

    public static void OpenMenu()
    {
        FrameLoop.PressKey(KeyCode.F8);
        FrameLoop.Frame(0.01f);
    }

    public static void Click(FrameLoop.DrawnItem control)
    {
        Assert.NotNull(control);
        FrameLoop.MouseDown(control.Center);
        FrameLoop.MouseUp(control.Center);
        FrameLoop.Frame(0.01f);
    }

    // The point on the slider's track at a fraction of its travel (the menu's thumb is 22 wide).
    public static Vector2 SliderPoint(FrameLoop.DrawnItem slider, float fraction) =>
        new Vector2(slider.Rect.x + 11f + fraction * (slider.Rect.width - 22f), slider.Center.y);

    /// <summary>
    /// Presses the slider at a fraction of its travel, holds it for a frame, then lets go.
    /// </summary>
    public static void Drag(FrameLoop.DrawnItem slider, float fraction)
    {
        Vector2 point = SliderPoint(slider, fraction);
        FrameLoop.MouseDown(slider.Center);
        FrameLoop.Frame(0.01f);
        FrameLoop.MouseDrag(point);
        FrameLoop.Frame(0.01f);
        FrameLoop.MouseUp(point);
        FrameLoop.Frame(0.01f);
    }

    // The time of day as the open menu shows it.
    public static string MenuTime() =>
        FrameLoop.Drawn.First(d => d.Text != null && Regex.IsMatch(d.Text, @"^\d\d:\d\d$")).Text;

    // ---- what the world had ----

    private static readonly string[] Properties =
    {
        "_BaseColor", "_BaseMap", "_MainTex", "_Color", "_OutlineColor", "_Emissive_Color", "_Emissive_Tex",
        "_BaseColor_Step", "_ShadeColor_Step", "_Is_LightColor_Base", "_Is_LightColor_1st_Shade", "_Color_1",
        "_Color_2", "_Color_3", "_Color_4", "_ShallowColor", "_FoamColor", "_IntersectionColor", "_Surface"
    };

    /// <summary>
    /// The world's lighting, materials and renderer slots as text, so a teardown can be compared
    /// with the world as it was.
    /// </summary>
    public static string Snapshot(World world)
    {
        var text = new StringBuilder();
        text.Append($"sun {world.Sun.transform.rotation} {world.Sun.color} {world.Sun.intensity} {world.Sun.shadowStrength}\n");
        text.Append($"sky {RenderSettings.skybox.name} {RenderSettings.ambientProbe[0, 0]} {RenderSettings.reflectionIntensity}\n");
        text.Append($"pipeline {world.Pipeline.additionalLightsRenderingMode}\n");
        foreach (Material m in Resources.FindObjectsOfTypeAll<Material>().Where(m => !m.name.StartsWith("Dawn")))
        {
            text.Append($"{m.name} {m.shader.name} {m.renderQueue}");
            foreach (string p in Properties.Where(m.HasProperty))
                text.Append($" {m.GetColor(p)} {m.GetFloat(p)} {m.GetTexture(p)?.name}");
            text.Append('\n');
        }
        foreach (MeshRenderer r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            text.Append($"{r.name}: {string.Join(",", r.sharedMaterials.Select(m => m.name))}\n");
        return text.ToString();
    }
}
