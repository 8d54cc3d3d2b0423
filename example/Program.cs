/*
 * The start: does the host's part that BepInEx and the game do. It builds the world, adds Dawn to
 * a GameObject as the loader does, loads the world scene, runs the frame loop through one in-game
 * day printing a line an hour, then opens the menu with F8, prints it as drawn and closes it with
 * Escape. The command line reaches the plug-in unchanged, so -hotserver gives a server launch.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

public static class Program
{
    private const float FrameSeconds = 0.25f;

    public static void Main()
    {
        World world = World.Build();
        DawnPlugin plugin = World.StartPlugin();
        plugin.Config.TryGetEntry("Time", "CycleMinutes", out ConfigEntry<float> cycle);

        // One in-game hour of real seconds at the configured day length.
        float hourSeconds = cycle.Value * 60f / 24f;
        for (int hour = 1; hour <= 24; hour++)
        {
            for (float t = 0f; t < hourSeconds; t += FrameSeconds) FrameLoop.Frame(FrameSeconds);
            Console.WriteLine(Describe(hour, world));
        }

        FrameLoop.PressKey(KeyCode.F8);
        FrameLoop.Frame(FrameSeconds);
        Console.WriteLine("Menu:");
        Console.WriteLine(FrameLoop.DrawnText());
        FrameLoop.PressKey(KeyCode.Escape);
        FrameLoop.Frame(FrameSeconds);
    }

    private static string Describe(int hour, World world)
    {
        Material sky = RenderSettings.skybox;
        Volume grade = UnityEngine.Object.FindAnyObjectByType<Volume>();
        int lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
            .Count(l => l.enabled && l != world.Sun);
        return $"+{hour,2}h sun={Rgb(world.Sun.color)} shadows={world.Sun.shadowStrength:0.00} " +
               $"skyTop={(sky.HasProperty("_SkyGradientTop") ? Rgb(sky.GetColor("_SkyGradientTop")) : "-")} " +
               $"grade={(grade != null ? grade.weight : 0f):0.00} lights={lights} " +
               $"stars={Shown("Stars")} moon={Shown("Disc")} aurora={Shown("Aurora")}";
    }

    private static string Rgb(Color c) => $"({c.r:0.00},{c.g:0.00},{c.b:0.00})";

    private static string Shown(string name) =>
        UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
            .Any(r => r.name == name && r.enabled) ? "on" : "off";
}
