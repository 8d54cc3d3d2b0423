/*
 * The rules Dawn's jobs rest on, each through the plug-in in the start's world: the settings
 * clamps, the sun's path, the real clock's shift, the light and sky keys, the tint and water
 * colours, the lamps' grouping, fade and culling, the aurora's nights and the menu's steps.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Harness;

public class RuleTests
{
    [Theory]
    [InlineData("5", "10")]
    [InlineData("60", "60")]
    [InlineData("200", "0")]
    [InlineData("-3", "0")]
    public void LightDistance_IsClampedOrUnlimited(string edited, string kept)
    {
        NewWorld("Lights.LightDistance = " + edited);
        Start();
        Assert.Contains($"LightDistance = {kept}\n", File.ReadAllText(ConfigPath));
    }

    [Theory]
    [InlineData("6.5", "6.5", "19", 90f, 0f)]     // sunrise: due east on the horizon
    [InlineData("19", "6.5", "19", 270f, 0f)]     // sunset: due west
    [InlineData("0.75", "6.5", "19", 180f, 63f)]  // the middle of the night: the moon high in the south
    [InlineData("0", "20", "4", 180f, 70f)]       // a sunset before sunrise puts noon at midnight
    public void SunPath_RisesAndSetsAtTheConfiguredHours(string hour, string sunrise, string sunset, float azimuth, float elevation)
    {
        NewWorld("Time.StartHour = " + hour, "Time.Sunrise = " + sunrise, "Time.Sunset = " + sunset);
        Start();
        Near(Direction(azimuth, elevation), Shader.GetGlobalVector("_WorldSpaceLightPos0"), 0.01f);
    }

    [Fact]
    public void RealClock_KeepsAMenuJumpAsTheNearestShift()
    {
        // The offset puts the real clock at 23:00, so Midnight (00:45) lies 1.75 hours ahead, in
        // tomorrow, which the stars' daily turn shows.
        double offset = 23.0 - DateTime.Now.TimeOfDay.TotalHours;
        NewWorld("Time.Mode = RealClock", "Time.ClockOffsetHours = " + offset.ToString(CultureInfo.InvariantCulture));
        Start();
        OpenMenu();
        Click(FrameLoop.Find("Midnight"));
        FrameLoop.Frame(Step);
        DateTime shifted = DateTime.Now.AddHours(offset + 1.75);
        int day = (int)(shifted.Date - new DateTime(2000, 1, 1)).TotalDays;
        Quaternion expected = Quaternion.AngleAxis((float)shifted.TimeOfDay.TotalHours / 24f * 360f + day * 0.9856474f,
            Direction(0f, 50f));
        Assert.True(Quaternion.Angle(expected, Named<MeshRenderer>("Stars").transform.parent.localRotation) < 0.1f);
    }

    [Fact]
    public void LightColour_BlendsItsKeysByTheSunsHeight()
    {
        World world = NewWorld(StartAt(5f, false));
        Start();
        // Halfway from the sunset colour to the golden hour.
        Near(new Color(1f, 0.75f, 0.55f), world.Sun.color);

        world = NewWorld(StartAt(-8f, false));
        Start();
        Near(new Color(0.72f, 0.8f, 1f) * 0.55f, world.Sun.color, 0.01f);

        world = NewWorld(StartAt(30f, false));
        Start();
        Near(World.SunColor, world.Sun.color);
    }

    [Fact]
    public void Sky_BlendsTheTwoNeighbouringKeys()
    {
        NewWorld(StartAt(3f, true));
        Start();
        // Every colour halfway between the sunset and golden hour skies.
        Near(new Color(0.39f, 0.57f, 0.78f), RenderSettings.skybox.GetColor("_SkyGradientTop"));
        Near(new Color(1f, 0.66f, 0.45f), RenderSettings.skybox.GetColor("_HorizonLineColor"));
        Assert.Equal(0.375f, RenderSettings.skybox.GetFloat("_HorizonLineContribution"), 3);
    }

    [Fact]
    public void Water_FollowsTheSkysHorizonAndItsFoamDims()
    {
        World world = NewWorld("Time.StartHour = 12.75");
        Color foam = world.Water.GetColor("_FoamColor");
        Color shallow = world.Water.GetColor("_ShallowColor");
        Start();
        Near(shallow, world.Water.GetColor("_ShallowColor"));
        Near(foam, world.Water.GetColor("_FoamColor"));

        world = NewWorld("Time.StartHour = 1");
        Start();
        Material sky = RenderSettings.skybox;
        Color horizon = sky.GetColor("_SkyGradientBottom").linear
                        + sky.GetColor("_HorizonLineColor").linear * sky.GetFloat("_HorizonLineContribution");
        // Written as the gamma colour of that linear sum, as the sky shows it.
        horizon = horizon.gamma;
        Near(new Color(horizon.r, horizon.g, horizon.b, shallow.a), world.Water.GetColor("_ShallowColor"), 0.0001f);
        float grey = foam.grayscale * 0.5f;
        Near(new Color(grey, grey, grey, foam.a), world.Water.GetColor("_FoamColor"));
    }

    [Fact]
    public void StringBulbs_GroupFiveAtMostAndCountDuplicatesOnce()
    {
        World world = NewWorld("Time.StartHour = 22");
        world.DeckLights.DeckLightBatches.Matrices.Clear();
        foreach (float x in new[] { 0f, 0.5f, 1f, 1.5f, 2f, 2.5f, 3f, 0.02f })
            world.DeckLights.DeckLightBatches.Matrices.Add(Matrix4x4.TRS(new Vector3(x, 3f, 8f), Quaternion.identity, Vector3.one));
        Start();
        // Five bulbs, then the two left over, then the tool shop's two copies of one bulb.
        float[] strengths = LampLights("String Lights").Select(l => l.intensity).OrderByDescending(i => i).ToArray();
        Assert.Equal(new[] { 1.5f, 0.6f, 0.3f }, strengths.Select(s => (float)Math.Round(s, 3)));
    }

    [Fact]
    public void CaveLights_OneForEachClump_AndTheyGlowByDay()
    {
        NewWorld("Time.StartHour = 12");
        Start();
        Assert.Single(LampLights("Cave Mushroom Cap"));
        Assert.Single(LampLights("Cave Mushroom"));
        Assert.Single(LampLights("Cave Crystal"));
        Material cap = Named<MeshRenderer>("MushroomTop 2").sharedMaterials[0];
        Assert.Equal("Dawn Cave MushroomTop", cap.name);
        Near(new Color(1f, 0.25f, 0.7f), cap.GetColor("_Emissive_Color"));
    }

    [Theory]
    [InlineData("18", 0f)]          // the sun is down, but it is not yet 18:30
    [InlineData("18.533333", 2.816f)] // 18:32, 0.4 of the way through the five-minute fade
    [InlineData("5", 8f)]           // before noon only the sun decides
    public void Lamps_WaitFor1830InTheEvening(string hour, float strength)
    {
        NewWorld("Time.Sunset = 17", "Time.StartHour = " + hour);
        Start();
        Light lamp = LampLights("Street Lamp")[0];
        Assert.Equal(strength, lamp.enabled ? lamp.intensity : 0f, 1);
    }

    [Fact]
    public void LampLights_OutOfReachOrSightGoOff()
    {
        World world = NewWorld("Time.StartHour = 22", "Lights.LightDistance = 20");
        Start();
        Assert.Equal(3, LampLights("Street Lamp").Count(l => l.enabled));
        // String lights reach 0.8 of the distance; the lighthouse is never cut by distance.
        Assert.DoesNotContain(LampLights("String Lights"), l => l.enabled);
        Assert.DoesNotContain(LampLights("Cafeteria Rings"), l => l.enabled);
        Assert.True(LampLights("Lighthouse Glass")[0].enabled);

        world.Camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        FrameLoop.Frame(Step);
        Assert.DoesNotContain(LampLights(), l => l.enabled);
    }

    [Fact]
    public void Aurora_SometimesKeepsOneAnswerForAWholeNight()
    {
        NewWorld("Time.CycleMinutes = 1", "Time.StartHour = 21", "Sky.StarCount = 0");
        Start();
        int nights = 0;
        for (int night = 0; night < 30; night++)
        {
            Run(5f, 1.25f);            // 23:00
            bool evening = Shown("Aurora");
            Run(10f, 1.25f);           // 03:00 the next day
            Assert.Equal(evening, Shown("Aurora"));
            if (evening) nights++;
            Run(45f, 1.25f);           // 21:00
        }
        Assert.InRange(nights, 5, 16);
    }

    [Theory]
    [InlineData("10", "-", 9f)]
    [InlineData("10", "+", 11f)]
    [InlineData("1", "-", 1f)]
    [InlineData("1440", "+", 1440f)]
    public void DayLength_StepsByOneUpToTenThenByFour(string minutes, string button, float after)
    {
        NewWorld("Time.CycleMinutes = " + minutes);
        DawnPlugin dawn = Start();
        OpenMenu();
        Click(FrameLoop.Find(button));
        Assert.Equal(after, Entry<float>(dawn, "Time", "CycleMinutes").Value);
    }

    [Fact]
    public void LightDistanceSlider_StoresItsTopAsUnlimited()
    {
        NewWorld("Lights.LightDistance = 60");
        DawnPlugin dawn = Start();
        OpenMenu();
        Assert.NotNull(FrameLoop.Find("60 m"));
        Drag(FrameLoop.ControlBelow("Light distance"), 1f);
        Assert.Equal(0f, Entry<float>(dawn, "Lights", "LightDistance").Value);
        Assert.NotNull(FrameLoop.Find("Unlimited"));
        Drag(FrameLoop.ControlBelow("Light distance"), 0f);
        Assert.Equal(10f, Entry<float>(dawn, "Lights", "LightDistance").Value);
    }

    [Fact]
    public void Menu_LeavesATypingFlagTheGameHadSet()
    {
        World world = NewWorld();
        Start();
        world.Tasks.IsWriting = true;
        OpenMenu();
        FrameLoop.PressKey(KeyCode.Escape);
        FrameLoop.Frame(Step);
        Assert.Null(FrameLoop.Find("Dawn"));
        Assert.True(world.Tasks.IsWriting);
    }
}
