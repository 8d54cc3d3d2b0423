/*
 * Drives the world's directional light. SetupSun finds it, first the render settings sun, then any
 * directional light, or throws so Setup fails, and saves its rotation, colour, intensity and
 * shadow strength. ApplySun points it along the sun, the moon or a fixed steep direction by
 * elevation, colours it from LightColorAt, hands that colour to the world tint and sets the global
 * light direction; TeardownSun writes the saved values back.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class DawnPlugin
{
    private static readonly int WorldSpaceLightPos = Shader.PropertyToID("_WorldSpaceLightPos0");
    private static readonly Color GoldenHourColor = new Color(1f, 0.86f, 0.68f);
    private static readonly Color SunsetColor = new Color(1f, 0.64f, 0.42f);
    private static readonly Color TwilightColor = new Color(0.62f, 0.56f, 0.72f);
    private static readonly Color MoonlightColor = new Color(0.72f, 0.8f, 1f);
    /// <summary>
    /// Must rise, and lines up index by index with the five colour keys in LightColorAt.
    /// </summary>
    private static readonly float[] LightColorElevations = { -8f, -3f, 2f, 8f, 20f };

    private void SetupSun()
    {
        _sunLight = RenderSettings.sun;
        if (_sunLight == null || _sunLight.type != LightType.Directional)
            _sunLight = Array.Find(UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None),
                l => l.type == LightType.Directional);
        if (_sunLight == null) throw new Exception("No directional light in the world.");

        _originalSunRotation = _sunLight.transform.rotation;
        _originalSunColor = _sunLight.color;
        _originalSunIntensity = _sunLight.intensity;
        _originalShadowStrength = _sunLight.shadowStrength;
    }

    private void TeardownSun()
    {
        if (_sunLight == null) return;
        _sunLight.transform.rotation = _originalSunRotation;
        _sunLight.color = _originalSunColor;
        _sunLight.intensity = _originalSunIntensity;
        _sunLight.shadowStrength = _originalShadowStrength;
        _sunLight = null;
    }

    private Color NightLightColor()
    {
        // Brighter with more moon, up to a quarter above the configured night brightness.
        float brightness = _nightBrightness.Value;
        // At the default 0.55 the colour is scaled by 0.55 with no moon and by 0.8 under a full
        // moon high in the sky.
        return MoonlightColor * Mathf.Lerp(brightness, Mathf.Min(1f, brightness + 0.25f), Moonlight);
    }

    // The light's colour by the sun's height, from moonlight through twilight, sunset and golden
    // hour to the world's own sun colour.
    private Color LightColorAt(float elevation)
    {
        Color night = NightLightColor();
        // Written into a reused array, so this allocates nothing per frame.
        _lightColorKeys[0] = night;
        // The twilight key is dimmed twilight mixed 30% toward the night colour.
        _lightColorKeys[1] = Color.Lerp(TwilightColor * 0.7f, night, 0.3f);
        _lightColorKeys[2] = SunsetColor;
        _lightColorKeys[3] = GoldenHourColor;
        _lightColorKeys[4] = _originalSunColor;

        // A sun at 5 degrees lies between 2 and 8, so Ramp gives 0.5 and the colour is halfway
        // from sunset to golden hour.
        if (elevation <= LightColorElevations[0]) return _lightColorKeys[0];
        for (int i = 1; i < LightColorElevations.Length; i++)
        {
            if (elevation <= LightColorElevations[i])
                return Color.Lerp(_lightColorKeys[i - 1], _lightColorKeys[i],
                    Ramp(LightColorElevations[i - 1], LightColorElevations[i], elevation));
        }
        return _lightColorKeys[_lightColorKeys.Length - 1];
    }

    private void ApplySun()
    {
        if (_sunLight == null) return;

        // The directional light follows the sun while it is up, then the moon, and otherwise
        // points down from a fixed direction with no shadows.
        Vector3 path;
        float shadows;
        if (_sunElevation > -4f)
        {
            // The light never comes in lower than 4 degrees, and shadows fade in from -4 to 6.
            path = Direction(_sunAzimuth, Mathf.Max(_sunElevation, 4f));
            shadows = Ramp(-4f, 6f, _sunElevation);
        }
        else if (_moonElevation > 2f)
        {
            // The moon's light comes from at least 12 degrees up; its shadows need the moon up,
            // the sun down, and are weaker at thin phases.
            path = Direction(_moonAzimuth, Mathf.Max(_moonElevation, 12f));
            shadows = Ramp(2f, 12f, _moonElevation)
                    * Ramp(-4f, -10f, _sunElevation)
                    * (0.4f + 0.6f * _moonIllumination);
        }
        else
        {
            // With neither up, the light comes steeply from the opposite side of the noon sun and
            // casts no shadows.
            path = Direction(_noonAzimuth.Value + 180f, 70f);
            shadows = 0f;
        }
        Color light = LightColorAt(_sunElevation);

        // ShadeScale reads this, so toon shading follows the light actually used.
        _lightHeight = path.y;
        _sunLight.transform.rotation = Quaternion.LookRotation(-path);
        _sunLight.color = light;
        UpdateWorldTint(light);
        // Intensity is held at its original value; only the colour makes night darker.
        _sunLight.intensity = _originalSunIntensity;
        _sunLight.shadowStrength = _originalShadowStrength * shadows;

        // The global light direction follows the sun by day and the moon by night.
        Vector3 outdoors = _sunElevation > -6f ? _sunDirection : _moonDirection;
        // W of 0 marks a direction. This switches to the moon at -6 degrees, while the light
        // itself leaves the sun at -4.
        Shader.SetGlobalVector(WorldSpaceLightPos, new Vector4(outdoors.x, outdoors.y, outdoors.z, 0f));
    }
}
