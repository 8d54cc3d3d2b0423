/*
 * One short test for each of Dawn's jobs, through the plug-in as the start joins it, asserting on
 * what the job changes in the world, the settings, the drawn menu and the log.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Xunit;
using static Harness;
using Object = UnityEngine.Object;

/// <summary>
/// Each fact builds a fresh world with NewWorld, whose optional arguments are settings lines of the
/// form "Section.Key = value". It then starts the plug-in with Start and steps frames with Run or
/// FrameLoop.Frame before asserting on the scene, the render settings, the config file and the Log
/// text.
/// </summary>
public class JobTests
{
    [Fact]
    public void Settings_AreWrittenWithTheirDefaultsAndHandEditsAreClamped()
    {
        NewWorld();
        Start();
        string file = File.ReadAllText(ConfigPath);
        // Each expected line is checked with a trailing "\n" so that a value is matched whole. For
        // example, "StartHour = 1\n" cannot be satisfied by a line such as "StartHour = 10".
        foreach (string line in new[] { "[General]", "Enabled = true", "MenuKey = F8", "[Time]", "Mode = Cycle",
                     "CycleMinutes = 24", "StartHour = 9", "Sunrise = 6.5", "Sunset = 19", "SunAzimuth = 180",
                     "[Sky]", "StarCount = 1500", "Aurora = Sometimes", "[Lights]", "LampLights = true", "LightDistance = 0" })
            Assert.Contains(line + "\n", file);
        Assert.Contains("Dawn loaded. menu=F8", Log);

        // Every value here except Aurora is out of range, and the list below holds what Start
        // writes back. CycleMinutes 0 becomes 1, NoonElevation 95 becomes 85, StarCount 9000
        // becomes 6000 and LightDistance 5 becomes 10. The valid Aurora value EveryNight passes
        // through unchanged.
        NewWorld("Time.CycleMinutes = 0", "Time.StartHour = 25", "Time.Sunrise = 30", "Time.MoonCycleDays = 0",
            "Time.NoonElevation = 95", "Sky.NightBrightness = 2", "Sky.StarCount = 9000", "Sky.ShootingStarSeconds = 1",
            "Lights.LightDistance = 5", "Sky.Aurora = EveryNight");
        Start();
        file = File.ReadAllText(ConfigPath);
        foreach (string line in new[] { "CycleMinutes = 1", "StartHour = 1", "Sunrise = 6", "MoonCycleDays = 1",
                     "NoonElevation = 85", "NightBrightness = 1", "StarCount = 6000", "ShootingStarSeconds = 5",
                     "LightDistance = 10", "Aurora = EveryNight" })
            Assert.Contains(line + "\n", file);
    }

    [Fact]
    public void ServerLaunch_StaysIdleThroughAWorldLoad()
    {
        World world = NewWorld();
        // Batch mode is switched on before Start, so the plug-in sees a server launch from its
        // first call. Thirty seconds of frames must then leave the world's skybox, its sun colour
        // and the count of Dawn objects untouched.
        FrameLoop.SetBatchMode(true);
        Start();
        Run(30);
        Assert.Contains("Dawn idle (server launch).", Log);
        Assert.DoesNotContain("Dawn ready", Log);
        Assert.Same(world.Skybox, RenderSettings.skybox);
        Assert.Equal(World.SunColor, world.Sun.color);
        Assert.Equal(0, DawnObjects());
    }

    [Fact]
    public void WorldLoad_BuildsOnTheWorldScene_TearsDownElsewhere_IgnoresAdditive()
    {
        World world = NewWorld();
        Start();
        Assert.Contains("Dawn ready. time=09:00 mode=Cycle", Log);
        Assert.Equal("Dawn Sky", RenderSettings.skybox.name);
        Assert.NotNull(Named<Volume>("Dawn Night Grade"));

        // An additive load must leave the build in place, so the sky is still Dawn's after the
        // frame.
        SceneManager.LoadScene(5, LoadSceneMode.Additive);
        FrameLoop.Frame(Step);
        Assert.Equal("Dawn Sky", RenderSettings.skybox.name);

        // A single-mode load of another scene tears the build down: the world's own skybox is back
        // and no Dawn objects remain.
        SceneManager.LoadScene(3, LoadSceneMode.Single);
        FrameLoop.Frame(Step);
        Assert.Same(world.Skybox, RenderSettings.skybox);
        Assert.Equal(0, DawnObjects());
    }

    [Fact]
    public void EnabledSwitch_PutsTheWorldBackAndRebuilds()
    {
        // Starting at 22:00 makes the night changes visible, so the snapshot taken before Start
        // differs once a frame has run.
        World world = NewWorld("Time.StartHour = 22");
        string before = Snapshot(world);
        DawnPlugin dawn = Start();
        Run(1);
        Assert.NotEqual(before, Snapshot(world));

        // Switching the setting off restores the world at once, with no frame stepped, and leaves
        // exactly one Light in the scene.
        Entry<bool>(dawn, "General", "Enabled").Value = false;
        Assert.Equal(before, Snapshot(world));
        Assert.Equal(0, DawnObjects());
        Assert.Single(Object.FindObjectsByType<Light>(FindObjectsSortMode.None));

        Entry<bool>(dawn, "General", "Enabled").Value = true;
        // Switching it back on needs a frame before the sky and the lamp lights are rebuilt.
        FrameLoop.Frame(Step);
        Assert.Equal("Dawn Sky", RenderSettings.skybox.name);
        Assert.NotEmpty(LampLights().Where(l => l.enabled));
    }

    [Fact]
    public void Clock_RunsAMinuteASecond_CountsDays_AndFollowsTheRealClock()
    {
        NewWorld();
        Start();
        // With the default 24-minute cycle, the 1440 minutes of a game day last 1440 real seconds.
        // So 60 seconds from 09:00 give 10:00.
        Run(60);
        OpenMenu();
        Assert.Equal("10:00", MenuTime());

        // Halving the cycle to 12 minutes doubles the rate, so 60 seconds are two game hours:
        // 09:00 becomes 11:00.
        NewWorld("Time.CycleMinutes = 12");
        Start();
        Run(60);
        OpenMenu();
        Assert.Equal("11:00", MenuTime());

        // Passing midnight adds a day, which turns the stars a little further than the hour alone.
        NewWorld("Time.StartHour = 23.5");
        Start();
        Run(60);
        // 23:30 plus one game hour is 00:30 the next day. The expected turn is therefore half an
        // hour's share of 360 degrees, plus one day's extra step, about the star axis Direction(0,
        // 50).
        Quaternion expected = Quaternion.AngleAxis(0.5f / 24f * 360f + 0.9856474f, Direction(0f, 50f));
        Assert.True(Quaternion.Angle(expected, Named<MeshRenderer>("Stars").transform.parent.localRotation) < 0.05f);

        NewWorld("Time.Mode = RealClock", "Time.ClockOffsetHours = 5");
        Start();
        OpenMenu();
        // The label may be read just after a minute ticks over, so the previous minute is also
        // accepted.
        DateTime now = DateTime.Now.AddHours(5);
        Assert.Contains(MenuTime(), new[] { now.AddMinutes(-1).ToString("HH:mm"), now.ToString("HH:mm") });
        // Noon sits halfway between the default sunrise and sunset, (6.5 + 19) / 2 = 12.75, which
        // is the 12:45 expected below.
        Click(FrameLoop.Find("Noon"));
        Run(1);
        // The shift is a float of hours and the label floors the minutes, so 12:45 can read 12:44.
        Assert.Contains(MenuTime(), new[] { "12:44", "12:45", "12:46" });
    }

    [Fact]
    public void SunAndMoonLight_FollowTheSunByDayAndTheMoonByNight()
    {
        World world = NewWorld("Time.StartHour = 12.75");
        Start();
        // At 12:45 the sun stands at the default azimuth 180 and elevation 70. The light's forward
        // points away from the sun, hence the negated direction, while the shader global holds the
        // direction towards it.
        Vector3 sun = Direction(180f, 70f);
        Near(-sun, world.Sun.transform.forward);
        Near(World.SunColor, world.Sun.color);
        Assert.Equal(1f, world.Sun.shadowStrength, 3);
        Near(sun, Shader.GetGlobalVector("_WorldSpaceLightPos0"));

        // A new moon at 01:00: moonlight at the configured brightness, the moon's direction global.
        world = NewWorld("Time.StartHour = 1", "Time.MoonCycleDays = 2");
        Start();
        Color newMoon = world.Sun.color;
        // At 01:00 the directional light carries the moonlight colour scaled by 0.55, not the
        // daylight colour.
        Near(new Color(0.72f, 0.8f, 1f) * 0.55f, newMoon, 0.01f);
        Assert.True(Shader.GetGlobalVector("_WorldSpaceLightPos0").y > 0.5f);

        // The next night's 01:00 falls at full moon.
        world = NewWorld("Time.StartHour = 23", "Time.CycleMinutes = 1", "Time.MoonCycleDays = 2");
        Start();
        // With a one-minute cycle, a real second is 24 game minutes, so five seconds move 23:00 to
        // 01:00 the next day. That is half of the two-day moon cycle later, and the moonlight's
        // blue must exceed the new moon's by more than 0.2.
        Run(5);
        Assert.True(world.Sun.color.b > newMoon.b + 0.2f, $"{world.Sun.color} vs {newMoon}");

        world = NewWorld();
        // With the sun gone, setup throws. The error is logged under the Setup prefix, and the
        // world's skybox and object count stay as they were.
        Object.Destroy(world.Sun.gameObject);
        Start();
        Assert.Contains("Setup: System.Exception: No directional light in the world.", Log);
        Assert.Same(world.Skybox, RenderSettings.skybox);
        Assert.Equal(0, DawnObjects());
    }

    [Fact]
    public void Sky_TakesTheSunsColoursOnACopy_AndDimsTheAmbient()
    {
        World world = NewWorld("Time.StartHour = 12.75");
        Start();
        // At noon the copy carries the same top colour as the world's skybox.
        Material sky = RenderSettings.skybox;
        Assert.Equal("Dawn Sky", sky.name);
        Assert.Equal(world.Skybox.GetColor("_SkyGradientTop"), sky.GetColor("_SkyGradientTop"));
        // The first spherical-harmonics coefficient of the ambient probe is kept as the day's
        // level, which the night checks below compare against.
        float dayAmbient = RenderSettings.ambientProbe[0, 0];

        world = NewWorld("Time.StartHour = 1");
        Color worldTop = world.Skybox.GetColor("_SkyGradientTop");
        Start();
        Near(new Color(0.012f, 0.02f, 0.055f), RenderSettings.skybox.GetColor("_SkyGradientTop"), 0.01f);
        Assert.Equal(0f, RenderSettings.skybox.GetFloat("_SunDiscMultiplier"));
        // The world's own material keeps its colour at night, showing that only the copy is
        // written.
        Assert.Equal(worldTop, world.Skybox.GetColor("_SkyGradientTop"));
        Assert.True(RenderSettings.ambientProbe[0, 0] < dayAmbient * 0.5f);
        Assert.Equal(0.2f, RenderSettings.reflectionIntensity, 3);

        // A skybox without the sky properties: a warning, but the ambient still dims.
        NewWorld("Time.StartHour = 1");
        // This shader carries only _Tint, so the sky colour properties are absent and the material
        // is left in place as the skybox.
        var plain = new Material(new Shader("Skybox/Procedural", "_Tint"));
        RenderSettings.skybox = plain;
        Start();
        Assert.Contains("Sky material not recognised, sky colors off.", Log);
        Assert.Same(plain, RenderSettings.skybox);
        Assert.True(RenderSettings.ambientProbe[0, 0] < dayAmbient * 0.5f);
    }

    [Fact]
    public void WorldTint_FollowsTheLightOnMaterialsItDoesNotReach()
    {
        World world = NewWorld("Time.StartHour = 1");
        Color sign = world.UrpUnlit.GetColor("_BaseColor");
        Color lamp = world.LightUnlit.GetColor("_BaseColor");
        Color band = world.Fire.GetColor("_Color_2");
        Start();
        Color light = world.Sun.color;
        // The tint is the current light divided, channel by channel, by the daylight sun colour,
        // so it would be white at full daylight.
        var tint = new Color(light.r / World.SunColor.r, light.g / World.SunColor.g, light.b / World.SunColor.b);

        // A material the light does not reach is multiplied by the tint with its alpha kept, while
        // LightUnlit is left exactly as it was.
        Near(new Color(sign.r * tint.r, sign.g * tint.g, sign.b * tint.b, sign.a), world.UrpUnlit.GetColor("_BaseColor"));
        Assert.Equal(lamp, world.LightUnlit.GetColor("_BaseColor"));
        // The legacy material is moved onto URP Unlit. Its texture is carried over to _BaseMap,
        // and its base colour is set to the tint itself.
        Assert.Equal("Universal Render Pipeline/Unlit", world.Legacy.shader.name);
        Assert.Equal("Banner Art", world.Legacy.GetTexture("_BaseMap").name);
        Near(tint, world.Legacy.GetColor("_BaseColor"));
        // The toon material is switched to take the light colour, and its step is lowered below
        // 0.6.
        Assert.Equal(1f, world.Toon.GetFloat("_Is_LightColor_Base"), 3);
        Assert.True(world.Toon.GetFloat("_BaseColor_Step") < 0.6f);
        // The flame keeps its brightness once the tint multiplies it.
        Near(band, world.Fire.GetColor("_Color_2") * tint, 0.01f);

        // A material created after Start, with a white base, must be found and tinted within ten
        // seconds of frames.
        var late = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Late Sign" };
        late.SetColor("_BaseColor", Color.white);
        Run(10);
        Near(tint, late.GetColor("_BaseColor"), 0.01f);
    }

    [Fact]
    public void PortraitCameras_RenderInDaylight()
    {
        World world = NewWorld("Time.StartHour = 1");
        Camera portrait = new GameObject("CustomizationCamera").AddComponent<Camera>();
        Camera map = new GameObject("Map Camera").AddComponent<Camera>();
        // The mask ~1 leaves out layer 0 only, and this camera must still be counted as rendering
        // in daylight below.
        map.cullingMask = ~1;
        Start();
        Color seenSun = default, seenTop = default, seenSign = default;
        int portraits = 0;
        // This handler is subscribed after Start, so it is invoked after any handler the plug-in
        // added during Start. It therefore records what each of the two named cameras sees while
        // rendering.
        RenderPipelineManager.beginCameraRendering += (context, camera) =>
        {
            if (camera != portrait && camera != map) return;
            portraits++;
            seenSun = world.Sun.color;
            seenTop = RenderSettings.skybox.GetColor("_SkyGradientTop");
            seenSign = world.UrpUnlit.GetColor("_BaseColor");
        };
        Color nightSign = world.UrpUnlit.GetColor("_BaseColor");
        FrameLoop.Frame(Step);

        // Each named camera rendered once in the frame and saw daylight values: the full sun
        // colour, the world's own sky top and the sign's untinted colour. After the frame, the
        // night values are back.
        Assert.Equal(2, portraits);
        Assert.Equal(World.SunColor, seenSun);
        Assert.Equal(world.Skybox.GetColor("_SkyGradientTop"), seenTop);
        Assert.Equal(new Color(0.8f, 0.6f, 0.4f, 0.9f), seenSign);
        Assert.NotEqual(World.SunColor, world.Sun.color);
        Near(nightSign, world.UrpUnlit.GetColor("_BaseColor"));
    }

    [Fact]
    public void NightSky_StarsMoonAndShootingStars()
    {
        NewWorld("Time.StartHour = 1", "Sky.StarCount = 200", "Sky.ShootingStarSeconds = 5");
        Start();
        Freeze();
        Assert.True(Shown("Stars"));
        Assert.True(Shown("Disc"));
        Mesh stars = Named<MeshFilter>("Stars").sharedMesh;
        // Each star takes four vertices, so 200 stars give 800.
        Assert.Equal(800, stars.vertices.Length);
        Color32[] first = stars.colors32;
        bool shooting = false;
        // A shooting star shows only briefly, so visibility is OR-ed over 240 frames instead of
        // being checked once at the end.
        for (int i = 0; i < 240; i++)
        {
            FrameLoop.Frame(Step);
            shooting |= Shown("Shooting Star");
        }
        Assert.True(shooting);
        Assert.NotEqual(first, stars.colors32);

        // With twinkling and shooting stars off and time frozen, nothing may change the star
        // colours, so the first and last colour arrays must match.
        NewWorld("Time.StartHour = 1", "Sky.Twinkle = false", "Sky.ShootingStars = false", "Sky.ShootingStarSeconds = 5");
        Start();
        Freeze();
        stars = Named<MeshFilter>("Stars").sharedMesh;
        first = stars.colors32;
        for (int i = 0; i < 240; i++)
        {
            FrameLoop.Frame(Step);
            Assert.False(Shown("Shooting Star"));
        }
        Assert.Equal(first, stars.colors32);

        // Switching the stars off must not hide the moon's disc.
        NewWorld("Time.StartHour = 1", "Sky.Stars = false");
        Start();
        Assert.False(Shown("Stars"));
        Assert.True(Shown("Disc"));

        // At noon the moon is down.
        NewWorld("Time.StartHour = 12.75");
        Start();
        Assert.False(Shown("Disc"));
    }

    // The sky turns with the hour, which moves stars through the horizon fade; frozen, only
    // twinkling changes their colours.
    private static void Freeze()
    {
        // The click toggles the control beside the "Freeze time" label, and one frame lets the
        // change apply.
        OpenMenu();
        Click(FrameLoop.ControlBeside("Freeze time"));
        FrameLoop.Frame(Step);
    }

    [Fact]
    public void Aurora_ShowsOnceTheSunIsTenDegreesDown()
    {
        // Nine degrees below the horizon is short of the ten-degree threshold, so the aurora
        // starts hidden. The following minute of default-cycle time, one game hour, must carry the
        // sun past that threshold.
        NewWorld("Sky.Aurora = EveryNight", StartAt(-9f, true));
        Start();
        Assert.False(Shown("Aurora"));
        Run(60);
        Assert.True(Shown("Aurora"));

        NewWorld("Sky.Aurora = Off", "Time.StartHour = 23");
        Start();
        Assert.False(Shown("Aurora"));
    }

    [Fact]
    public void NightGrade_FadesInAsTheSunGoesDown()
    {
        // The three starts check the fade's ends and middle. At 1 degree up the weight is 0, and
        // at 12 degrees down it is 1. At -5.5 degrees, midway between the two ends, the weight is
        // 0.5.
        NewWorld(StartAt(1f, true));
        Start();
        Volume grade = Named<Volume>("Dawn Night Grade");
        Assert.True(grade.isGlobal);
        Assert.Equal(200f, grade.priority);
        Assert.Equal("Dawn Night", grade.sharedProfile.name);
        Assert.Equal(0f, grade.weight, 3);

        NewWorld(StartAt(-5.5f, true));
        Start();
        Assert.Equal(0.5f, Named<Volume>("Dawn Night Grade").weight, 2);

        NewWorld(StartAt(-12f, true));
        Start();
        Assert.Equal(1f, Named<Volume>("Dawn Night Grade").weight, 3);
        // The volume must be gone straight after the load, with no frame stepped.
        SceneManager.LoadScene(3);
        Assert.Null(Named<Volume>("Dawn Night Grade"));
    }

    [Fact]
    public void Lamps_GlowAndLightAtNight_AndAreBackByDay()
    {
        World world = NewWorld("Time.StartHour = 22");
        Color bulb = world.StreetBulb.GetColor("_Emissive_Color");
        MeshRenderer table = Named<MeshRenderer>("MD_TableLight");
        Start();
        // While lamps are lit, the pipeline's additional lights are per-pixel. At 22:00 twenty
        // lamp lights are on, three of them street lamps at full strength above 7.9.
        Assert.Equal(LightRenderingMode.PerPixel, world.Pipeline.additionalLightsRenderingMode);
        Assert.Equal(20, LampLights().Count(l => l.enabled));
        Assert.Equal(3, LampLights("Street Lamp").Count(l => l.enabled && l.intensity > 7.9f));
        Assert.Equal(6, LampLights("Cafeteria Rings").Length);
        Assert.Single(LampLights("Lighthouse Glass"));
        Assert.NotEqual(bulb, world.StreetBulb.GetColor("_Emissive_Color"));
        // The table light's second material slot is replaced by a Dawn material.
        Assert.Equal("Dawn White 5", table.sharedMaterials[1].name);
        Assert.True(Shown("Halos"));

        // With lamp lights and glow both off, only the three string lights still give light, and
        // the bulb's emissive colour is left alone.
        world = NewWorld("Time.StartHour = 22", "Lights.LampLights = false", "Lights.LampGlow = false");
        Start();
        Assert.Equal(3, LampLights("String Lights").Count(l => l.enabled));
        Assert.Equal(3, LampLights().Count(l => l.enabled));
        Assert.Equal(bulb, world.StreetBulb.GetColor("_Emissive_Color"));

        // Without string lights, 20 - 3 = 17 lamps remain. A one-minute cycle makes 30 seconds
        // twelve game hours, 22:00 to 10:00, by which all lamps are off, per-vertex lighting is
        // back and the bulb is restored.
        world = NewWorld("Time.StartHour = 22", "Lights.StringLights = false", "Time.CycleMinutes = 1");
        Start();
        Assert.Equal(17, LampLights().Count(l => l.enabled));
        Run(30);
        Assert.Equal(0, LampLights().Count(l => l.enabled));
        Assert.Equal(LightRenderingMode.PerVertex, world.Pipeline.additionalLightsRenderingMode);
        Assert.Equal(bulb, world.StreetBulb.GetColor("_Emissive_Color"));
    }

    [Fact]
    public void LitScreens_GlowAndLightTheHoldersFaceAtNight()
    {
        World world = NewWorld("Time.StartHour = 1");
        Texture desktop = world.Screen.GetTexture("_MainTex");
        Start();
        // The screen's own desktop texture object is reused as its emission map.
        Near(new Color(0.85f, 0.9f, 1f), world.Screen.GetColor("_Emissive_Color"));
        Assert.Same(desktop, world.Screen.GetTexture("_Emissive_Tex"));
        Light light = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Single(l => l.name == "Screen Light" && l.enabled);
        // The screen light shines up and back along the unit vector (0, 0.6, -0.8).
        Near(new Vector3(0f, 0.6f, -0.8f), light.transform.forward);
        Assert.Equal(0.45f, light.intensity, 3);

        world = NewWorld("Time.StartHour = 12");
        Start();
        // By day the emission colour is cleared, and no screen light is left on.
        Assert.Equal(default(Color), world.Screen.GetColor("_Emissive_Color"));
        Assert.DoesNotContain(Object.FindObjectsByType<Light>(FindObjectsSortMode.None), l => l.name == "Screen Light" && l.enabled);
    }

    [Fact]
    public void Menu_OpensWithF8_AndEveryControlChangesItsSetting()
    {
        World world = NewWorld();
        DawnPlugin dawn = Start();
        // The cursor is locked and hidden first, so that opening the menu can be seen to free it
        // and closing the menu to restore both.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        OpenMenu();
        foreach (string text in new[] { "Dawn", "v0.1.2", "Enabled", "Time of day", "Freeze time", "Clock", "Day length", "Stars",
                     "Twinkle", "Shooting stars", "Aurora", "Lamp glow", "String lights give light", "Light distance", "Unlimited" })
            Assert.NotNull(FrameLoop.Find(text));
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        // IsWriting stays set while the menu is open and is cleared again on Escape.
        Assert.True(world.Tasks.IsWriting);

        Click(FrameLoop.ControlBeside("Stars"));
        Assert.False(Entry<bool>(dawn, "Sky", "Stars").Value);
        Click(FrameLoop.Find("Every night"));
        Assert.Equal(AuroraMode.EveryNight, Entry<AuroraMode>(dawn, "Sky", "Aurora").Value);
        Click(FrameLoop.Find("Real clock"));
        Assert.Equal(TimeMode.RealClock, Entry<TimeMode>(dawn, "Time", "Mode").Value);
        Click(FrameLoop.Find("Cycle"));
        // Day length steps by four above ten minutes. One press of - takes 24 to 20, two presses
        // of + give 28, and the last - returns to 24.
        Click(FrameLoop.Find("-"));
        Assert.Equal(20f, Entry<float>(dawn, "Time", "CycleMinutes").Value);
        Click(FrameLoop.Find("+"));
        Click(FrameLoop.Find("+"));
        Assert.Equal(28f, Entry<float>(dawn, "Time", "CycleMinutes").Value);
        Click(FrameLoop.Find("-"));
        // Sunset jumps to the configured 19:00. Midnight jumps to 00:45, twelve hours from the
        // 12:45 noon.
        Click(FrameLoop.Find("Sunset"));
        Assert.Equal("19:00", MenuTime());
        Click(FrameLoop.Find("Midnight"));
        Assert.Equal("00:45", MenuTime());

        // The clock holds while the slider is held and runs on from where it was let go.
        FrameLoop.DrawnItem slider = FrameLoop.ControlBelow("Time of day");
        // Three quarters along the slider is 0.75 × 24 = 18:00.
        Vector2 evening = SliderPoint(slider, 0.75f);
        FrameLoop.MouseDown(evening);
        FrameLoop.Frame(0.01f);
        Assert.Equal("18:00", MenuTime());
        Run(60);
        Assert.Equal("18:00", MenuTime());
        FrameLoop.MouseUp(evening);
        // After release, the clock runs at a game minute per second again. The extra quarter
        // second keeps 19:00 from reading 18:59 on the floored label.
        Run(60.25f);
        Assert.Equal("19:00", MenuTime());

        FrameLoop.PressKey(KeyCode.Escape);
        FrameLoop.Frame(0.01f);
        Assert.Null(FrameLoop.Find("Dawn"));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
        Assert.False(world.Tasks.IsWriting);

        // Outside the world the key only shows a notice, for 2.5 seconds.
        SceneManager.LoadScene(3);
        OpenMenu();
        Assert.NotNull(FrameLoop.Find("Enter a world first"));
        Assert.Null(FrameLoop.Find("Time of day"));
        // The notice is still up at 2.25 seconds and gone by 2.75, on either side of its
        // 2.5-second life.
        Run(2.25f);
        Assert.NotNull(FrameLoop.Find("Enter a world first"));
        Run(0.5f);
        Assert.Null(FrameLoop.Find("Enter a world first"));
    }

    [Fact]
    public void Failure_LogsTurnsOffAndTriesAgainOnALoadOrReEnable()
    {
        World world = NewWorld("Time.StartHour = 22");
        string before = Snapshot(world);
        DawnPlugin dawn = Start();
        // The stars' sphere is destroyed behind the plug-in's back, so the next tick throws.
        Object.Destroy(Named<MeshRenderer>("Stars").transform.parent.gameObject);
        FrameLoop.Frame(Step);
        // The exception is logged under the LateUpdate prefix, and the world returns to its
        // snapshot from before Start.
        Assert.Contains("LateUpdate: UnityEngine.MissingReferenceException", Log);
        Assert.Equal(before, Snapshot(world));
        OpenMenu();
        Assert.NotNull(FrameLoop.Find("Dawn hit an error and turned itself off. See BepInEx/LogOutput.log."));
        FrameLoop.PressKey(KeyCode.Escape);

        // A new world load retries the build, and after one frame the stars are back.
        SceneManager.LoadScene(2);
        FrameLoop.Frame(Step);
        Assert.True(Shown("Stars"));

        Object.Destroy(Named<MeshRenderer>("Stars").transform.parent.gameObject);
        FrameLoop.Frame(Step);
        Assert.Equal(before, Snapshot(world));
        // The menu's Enabled switch, clicked off and on as the notice invites.
        OpenMenu();
        Click(FrameLoop.ControlBeside("Enabled"));
        Assert.False(Entry<bool>(dawn, "General", "Enabled").Value);
        Click(FrameLoop.ControlBeside("Enabled"));
        FrameLoop.Frame(Step);
        Assert.Null(FrameLoop.Find("Dawn hit an error and turned itself off. See BepInEx/LogOutput.log."));
        Assert.True(Shown("Stars"));
        // Three builds each log "Dawn ready.": the first start, the reload and the re-enable.
        // Splitting on the phrase gives one more piece than there are occurrences.
        Assert.Equal(3, Log.Split("Dawn ready.").Length - 1);
    }
}
