/*
 * Keeps the in-game clock and derives the sun and moon from it. TickClock advances the hour either
 * from the computer's local time or at an accelerated rate, updates the day count and moon phase,
 * then computes the elevations, azimuths and directions of sun and moon, plus the darkness and
 * moon-up factors that the sky, lights and tint read each frame. SetHour lets the menu move the
 * clock, and in RealClock mode stores the jump as a shift from real time.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

public partial class DawnPlugin
{
    private const double SynodicMonth = 29.530588853;
    private static readonly DateTime KnownNewMoon = new DateTime(2000, 1, 6, 18, 14, 0, DateTimeKind.Utc);
    private ConfigEntry<TimeMode> _mode;
    private ConfigEntry<float> _cycleMinutes;
    private ConfigEntry<float> _startHour;
    private ConfigEntry<float> _clockOffset;
    private ConfigEntry<float> _sunrise;
    private ConfigEntry<float> _sunset;
    private ConfigEntry<float> _moonCycleDays;
    private ConfigEntry<float> _noonElevation;
    private ConfigEntry<float> _noonAzimuth;
    private float _hour;
    private float _realClockShift;
    private float _moonPhase;
    private float _moonIllumination;
    private int _day;
    /// <summary>
    /// Either flag stops the hour from advancing; the moon phase and positions are still
    /// recomputed.
    /// </summary>
    private bool _frozen;
    private bool _draggingTime;
    private float _sunElevation;
    private float _sunAzimuth;
    private float _moonElevation;
    private float _moonAzimuth;
    private float _darkness;
    private float _moonUp;
    private Vector3 _sunDirection;
    private Vector3 _moonDirection;

    /// <summary>
    /// Moon phase brightness times how far it has risen, so 0..1; a full moon below the horizon
    /// gives nothing.
    /// </summary>
    private float Moonlight { get { return _moonIllumination * _moonUp; } }

    private void BindTime()
    {
        _mode = Config.Bind("Time", "Mode", TimeMode.Cycle,
            "Cycle = accelerated day. RealClock = follows your computer's clock.");
        _cycleMinutes = Config.Bind("Time", "CycleMinutes", 24f,
            "Real minutes for one full day in Cycle mode.");
        _startHour = Config.Bind("Time", "StartHour", 9f,
            "Hour of day when the world loads in Cycle mode (0 to 24).");
        _clockOffset = Config.Bind("Time", "ClockOffsetHours", 0f,
            "Hours added to your clock in RealClock mode.");
        _sunrise = Config.Bind("Time", "Sunrise", 6.5f,
            "Hour the sun rises.");
        _sunset = Config.Bind("Time", "Sunset", 19f,
            "Hour the sun sets.");
        _moonCycleDays = Config.Bind("Time", "MoonCycleDays", 8f,
            "In-game days for a full moon cycle in Cycle mode. RealClock uses the real moon.");
        _noonElevation = Config.Bind("Time", "NoonElevation", 70f,
            "Height of the sun at noon in degrees (20 to 85).");
        _noonAzimuth = Config.Bind("Time", "SunAzimuth", 180f,
            "Compass direction of the noon sun in degrees. Sunrise is 90 degrees to the left of it.");
    }

    /// <summary>
    /// Each world load starts at day 0 and, in Cycle mode, at the configured start hour.
    /// </summary>
    private void SetupClock()
    {
        _day = 0;
        _realClockShift = 0f;
        _hour = _mode.Value == TimeMode.RealClock ? RealHour() : _startHour.Value;
    }

    private float RealHour()
    {
        // Local time, not UTC, so midnight is still night here.
        DateTime now = DateTime.Now.AddHours(_clockOffset.Value);
        return (float)now.TimeOfDay.TotalHours;
    }

    /// <summary>
    /// The shift is wrapped into -12..12 hours so the nearest jump is stored: setting 02:00 when
    /// the real clock reads 23:00 gives +3, not -21.
    /// </summary>
    private void SetHour(float hour)
    {
        _hour = Mathf.Repeat(hour, 24f);
        if (_mode.Value != TimeMode.RealClock) return;
        _realClockShift = Mathf.Repeat(_hour - RealHour() + 12f, 24f) - 12f;
    }

    private void TickClock()
    {
        bool paused = _frozen || _draggingTime;

        if (_mode.Value == TimeMode.RealClock)
        {
            DateTime now = DateTime.Now.AddHours(_clockOffset.Value + _realClockShift);
            // While paused the hour stays put; SetHour is called when the pause ends so the shift
            // matches the held hour.
            if (!paused) _hour = (float)now.TimeOfDay.TotalHours;
            // Whole days since a fixed reference date on the shifted local clock, so the aurora's
            // night choice changes day by day.
            _day = (int)(now.Date - new DateTime(2000, 1, 1)).TotalDays;

            // Days since a known new moon divided by the lunar cycle length; the fraction is the
            // phase, 0 new and 0.5 full.
            double days = (DateTime.UtcNow.AddHours(_clockOffset.Value + _realClockShift)
                - KnownNewMoon).TotalDays;
            _moonPhase = (float)(days / SynodicMonth % 1.0);
        }
        else
        {
            if (!paused)
            {
                // At the default 24 minutes per day each real second adds 24 / 1440 = 1/60 hour,
                // one in-game minute; unscaled time keeps the clock running when the game's time
                // scale changes.
                _hour += Time.unscaledDeltaTime * 24f / (_cycleMinutes.Value * 60f);
                // A long frame can carry past midnight more than once, and each wrap counts a day.
                while (_hour >= 24f) { _hour -= 24f; _day++; }
            }
            // Changing MoonCycleDays mid-game skips the moon to its new place rather than
            // sliding it there.
            _moonPhase = Mathf.Repeat((_day + _hour / 24f) / _moonCycleDays.Value, 1f);
        }

        // 0 at new moon, 1 at full moon and 0.5 at each quarter.
        _moonIllumination = (1f - Mathf.Cos(_moonPhase * 2f * Mathf.PI)) * 0.5f;

        float angle = SunHourAngle(_hour);
        // Noon elevation at hour angle 0, zero at ±90 (sunrise and sunset), and the negative of it
        // at 180; with the default 70 the sun is 70 degrees below the horizon in the middle of the
        // night.
        _sunElevation = _noonElevation.Value * Mathf.Cos(angle * Mathf.Deg2Rad);
        _sunAzimuth = _noonAzimuth.Value + angle;
        _sunDirection = Direction(_sunAzimuth, _sunElevation);

        // The moon is opposite the sun and rides a little lower.
        float moonAngle = angle + 180f;
        _moonElevation = _noonElevation.Value * 0.9f
                       * Mathf.Cos(moonAngle * Mathf.Deg2Rad);
        _moonAzimuth = _noonAzimuth.Value + moonAngle;
        _moonDirection = Direction(_moonAzimuth, _moonElevation);

        // 0 while the sun is above -2 degrees, full below -12; the stars and shooting stars use
        // it.
        _darkness = Ramp(-2f, -12f, _sunElevation);
        _moonUp = Ramp(-1f, 6f, _moonElevation);
    }

    // The sun rises and sets at the configured hours and moves evenly between them, so noon falls
    // halfway through the daylight. The night half is stretched over the remaining hours.
    private float SunHourAngle(float hour)
    {
        // Daylight length is clamped to 1..23 hours so neither half has zero span. With sunrise
        // 6.5 and sunset 19 the day lasts 12.5: at 12:45, 6.25 hours in, the angle is -90 + 180 ×
        // 0.5 = 0; at 01:00, 18.5 hours in, it is 90 + 180 × 6 / 11.5 ≈ 183.9.
        float day = Mathf.Clamp(Mathf.Repeat(_sunset.Value - _sunrise.Value, 24f),
                                1f, 23f);
        float since = Mathf.Repeat(hour - _sunrise.Value, 24f);
        if (since <= day) return -90f + 180f * (since / day);
        return 90f + 180f * ((since - day) / (24f - day));
    }
}

/// <summary>
/// The menu casts the index of ClockModes to this, so the order follows that list.
/// </summary>
public enum TimeMode
{
    Cycle,
    RealClock
}
