/*
 * Runs the in-game settings window with Unity's immediate-mode GUI. The menu key toggles it
 * through ToggleMenu; outside the world it only shows a short notice. OpenMenu and CloseMenu save
 * and put back the cursor state and the game's writing flag. OnGUI lays everything out for a
 * 1080-pixel screen and scales it, then draws the notice and a shadowed, draggable window whose
 * sections write straight into config entries or, for the time of day, go through SetHour, pausing
 * the clock while the slider is held.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class DawnPlugin
{
    // An in-game settings window. While it is open the cursor is freed and the game's own input
    // lock is held; closing puts both back as they were.

    private const int MenuWindowId = 3495;
    private const float MenuWidth = 460f;
    private const float MenuIconSize = 36f;
    private const float ToastSeconds = 2.5f;
    /// <summary>
    /// The top of the light distance slider stands for unlimited and is stored as 0.
    /// </summary>
    private const float MaxLightDistance = 150f;
    /// <summary>
    /// The selected index is cast to and from TimeMode, so this order has to follow that enum's
    /// values; the same holds for AuroraModes and AuroraMode.
    /// </summary>
    private static readonly string[] ClockModes = { "Cycle", "Real clock" };
    private static readonly string[] AuroraModes = { "Sometimes", "Every night", "Off" };
    private bool _menuOpen;
    private bool _restoreWriting;
    private bool _cursorVisible;
    private CursorLockMode _cursorLock;
    private Vector2 _menuScroll;
    private float _toastUntil;
    private Texture2D _menuIcon;
    /// <summary>
    /// Height starts small; GUILayout.Window grows it to fit the content.
    /// </summary>
    private Rect _menuRect = new Rect(40f, 40f, MenuWidth, 10f);
    private float _menuScale = 1f;
    /// <summary>
    /// Large until the first repaint measures the real content height.
    /// </summary>
    private float _menuContentHeight = 2000f;
    private GUIStyle _panel, _shadow, _title, _chip, _section, _label, _value, _body, _row;
    private GUIStyle _button, _buttonShadow, _switchOff, _switchOn, _knob;
    private GUIStyle _segmentTrack, _segmentThumb, _segmentText, _segmentTextOn;
    private GUIStyle _sliderTrack, _sliderFill, _sliderThumb;

    // Outside the world there is nothing to set, so the key only shows a short notice.
    private void ToggleMenu()
    {
        if (_menuOpen) { CloseMenu(); return; }
        // Outside the world the key only sets the notice's end time.
        if (!_inWorld) { _toastUntil = Time.unscaledTime + ToastSeconds; return; }
        OpenMenu();
    }

    private void OpenMenu()
    {
        _menuOpen = true;
        // The cursor state is saved before it is freed, so closing can put back whatever the game
        // had.
        _cursorLock = Cursor.lockState;
        _cursorVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        SetWriting(true);
    }

    private void CloseMenu()
    {
        // Repeated calls from scene loads, teardown and the Escape key do nothing once closed.
        if (!_menuOpen) return;
        _menuOpen = false;
        // Ending a drag here stores the dragged hour as a shift in RealClock mode.
        if (_draggingTime) EndTimeDrag();
        Cursor.lockState = _cursorLock;
        Cursor.visible = _cursorVisible;
        SetWriting(false);
    }

    // The game's own typing flag blocks player input; it is only cleared again if we set it.
    private void SetWriting(bool on)
    {
        // _restoreWriting remembers whether the menu set the flag itself; if the game already had
        // it set, closing leaves it set. Any failure is logged and the menu still opens or closes.
        try
        {
            TaskManager tasks = MonoSingleton<TaskManager>.I;
            if (tasks == null) return;
            if (on)
            {
                _restoreWriting = !tasks.IsWriting;
                if (_restoreWriting) tasks.IsWriting = true;
            }
            else if (_restoreWriting)
            {
                tasks.IsWriting = false;
                _restoreWriting = false;
            }
        }
        catch (System.Exception e) { Logger.LogWarning("Input lock: " + e.Message); }
    }

    private void EndTimeDrag()
    {
        _draggingTime = false;
        // SetHour with the current hour updates the real-clock shift so the clock carries on from
        // the dragged time.
        SetHour(_hour);
    }

    // ---- window -------------------------------------------------------------------------------

    private void OnGUI()
    {
        // Nothing is drawn unless the menu is open or the notice is still showing.
        bool toast = Time.unscaledTime < _toastUntil;
        if (!_menuOpen && !toast) return;
        // Textures can be unloaded behind our back, so a missing background rebuilds the styles.
        if (_panel == null || _panel.normal.background == null) BuildStyles();

        _menuScale = Mathf.Max(1f, Screen.height / 1080f);
        // Sizes are kept for 1080 pixels and scaled up on taller screens: a 2160-pixel screen
        // gives 2, while smaller screens stay at 1.
        GUI.matrix = Matrix4x4.Scale(new Vector3(_menuScale, _menuScale, 1f));

        if (toast) DrawToast();
        if (!_menuOpen) return;
        // The slider only reports values, so releasing the mouse is detected here to end the drag.
        if (_draggingTime && !Input.GetMouseButton(0)) EndTimeDrag();

        // The shadow is a box the size of the window, offset down, under the real one.
        GUI.Box(new Rect(_menuRect.x, _menuRect.y + 6f, _menuRect.width, _menuRect.height),
                GUIContent.none, _shadow);
        // The returned rect includes drags and the grown height, and is kept for the next frame.
        _menuRect = GUILayout.Window(MenuWindowId, _menuRect, DrawMenu, GUIContent.none, _panel,
                                     GUILayout.Width(MenuWidth));
    }

    private void DrawToast()
    {
        const string Message = "Enter a world first";
        Vector2 size = _label.CalcSize(new GUIContent(Message));
        // Centred in scaled coordinates, since GUI.matrix scales everything drawn.
        Rect rect = new Rect((Screen.width / _menuScale - size.x - 40f) / 2f, 24f, size.x + 40f, 54f);
        GUI.Box(new Rect(rect.x, rect.y + 5f, rect.width, rect.height), GUIContent.none, _shadow);
        GUI.Box(rect, GUIContent.none, _panel);
        GUI.Label(new Rect(rect.x + 20f, rect.y + 12f, size.x, 30f), Message, _label);
    }

    private void DrawMenu(int id)
    {
        DrawHeader();

        // The scroll area never grows taller than the screen.
        float height = Screen.height / _menuScale - 140f;
        // No horizontal scrollbar. The height is the smaller of the content and the screen less
        // 140: at 1080 pixels and scale 1, at most 940.
        _menuScroll = GUILayout.BeginScrollView(_menuScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar,
                                                GUIStyle.none, GUILayout.Height(Mathf.Min(_menuContentHeight, height)));
        GUILayout.BeginVertical();
        // _failed is cleared by a new scene load or by turning Enabled on again.
        if (_failed) GUILayout.Label("Dawn hit an error and turned itself off. See BepInEx/LogOutput.log.", _body);

        SwitchRow("Enabled", _enabled);
        DrawTime();
        DrawSky();
        DrawLights();
        // GetLastRect then returns this vertical group's rect; layout passes use the height from
        // the previous repaint, so it settles one frame late.
        GUILayout.EndVertical();

        // The content height is measured on repaint and used to size the scroll area.
        if (Event.current.type == EventType.Repaint)
            _menuContentHeight = GUILayoutUtility.GetLastRect().height;
        GUILayout.EndScrollView();

        // The top of the window is the drag handle.
        GUI.DragWindow(new Rect(0f, 0f, MenuWidth, 64f));
    }

    private void DrawHeader()
    {
        GUILayout.BeginHorizontal(GUILayout.Height(MenuIconSize));

        Rect icon = GUILayoutUtility.GetRect(MenuIconSize, MenuIconSize,
            GUILayout.Width(MenuIconSize), GUILayout.Height(MenuIconSize));
        if (_menuIcon != null) GUI.DrawTexture(icon, _menuIcon);

        GUILayout.Space(10f);

        Centered(() => GUILayout.Label("Dawn", _title));

        GUILayout.Space(10f);

        // The version is read from the plugin attribute.
        Centered(() => GUILayout.Label($"v{Info.Metadata.Version}", _chip));

        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(6f);
    }

    // Centres a control vertically within the header row.
    private static void Centered(System.Action draw)
    {
        GUILayout.BeginVertical();
        GUILayout.FlexibleSpace();
        draw();
        GUILayout.FlexibleSpace();
        GUILayout.EndVertical();
    }

    private void DrawTime()
    {
        Section("Time");
        // Time controls are greyed out while nothing is active.
        GUI.enabled = _active;

        // A card, so the slider and the presets read as one group.
        GUILayout.BeginVertical(_row);
        GUILayout.BeginHorizontal();
        GUILayout.Label("Time of day", _label);
        GUILayout.FlexibleSpace();
        GUILayout.Label(Hhmm(_hour), _value);
        GUILayout.EndHorizontal();

        float hour = Slider(_hour, 0f, 24f);
        // Any movement counts as a drag, which pauses the clock until the mouse is released.
        if (Mathf.Abs(hour - _hour) > 0.0001f) { _draggingTime = true; SetHour(hour); }
        GUILayout.Space(10f);

        // Noon halfway through the daytime rather than at 12:00, which is not halfway once the
        // sunrise and sunset hours are set to anything else.
        float noon = Mathf.Repeat(_sunrise.Value + Mathf.Repeat(_sunset.Value - _sunrise.Value, 24f) * 0.5f, 24f);

        GUILayout.BeginHorizontal();
        if (RaisedButton("Sunrise")) SetHour(_sunrise.Value);
        // Sunrise 6.5 and sunset 19 give noon at 12.75; sunrise 20 and sunset 4 give 20 + 4 = 24,
        // wrapped to 0. Midnight is that plus 12, wrapped by SetHour.
        if (RaisedButton("Noon")) SetHour(noon);
        if (RaisedButton("Sunset")) SetHour(_sunset.Value);
        if (RaisedButton("Midnight")) SetHour(noon + 12f);
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);
        GUILayout.EndVertical();
        GUILayout.Space(6f);

        BeginRow("Freeze time");
        bool frozen = Switch("freeze", _frozen);
        // Unfreezing calls SetHour so RealClock resumes from the held time.
        if (frozen != _frozen) { _frozen = frozen; if (!frozen) SetHour(_hour); }
        EndRow();

        // Clock mode and day length stay usable even when inactive.
        GUI.enabled = true;
        BeginRow("Clock");
        int mode = Segmented("clock", (int)_mode.Value, ClockModes);
        // A new mode drops the old real-clock shift.
        if (mode != (int)_mode.Value) { _mode.Value = (TimeMode)mode; _realClockShift = 0f; }
        EndRow();

        BeginRow("Day length");
        float minutes = _cycleMinutes.Value;
        // Finer steps in the low range.
        float step = minutes > 10f ? 4f : 1f;
        // Steps of 4 above 10 minutes and 1 below: from 12 "-" gives 8, from 10 it gives 9 and "+"
        // gives 11; results stay within 1..1440.
        if (RaisedButton("-", GUILayout.Width(MenuIconSize))) _cycleMinutes.Value = Mathf.Max(1f, minutes - step);
        GUILayout.Label($"{minutes:0} min", _value, GUILayout.Width(76f));
        if (RaisedButton("+", GUILayout.Width(MenuIconSize))) _cycleMinutes.Value = Mathf.Min(1440f, minutes + step);
        EndRow();
    }

    private void DrawSky()
    {
        Section("Sky");
        SwitchRow("Stars", _stars);
        SwitchRow("Twinkle", _twinkle);
        SwitchRow("Shooting stars", _shootingStars);
        BeginRow("Aurora");
        int aurora = Segmented("aurora", (int)_aurora.Value, AuroraModes);
        if (aurora != (int)_aurora.Value) _aurora.Value = (AuroraMode)aurora;
        EndRow();
    }

    private void DrawLights()
    {
        Section("Lights");
        SwitchRow("Lamp glow", _lampGlow);
        SwitchRow("Street, table and side lamps give light", _lampLights);
        SwitchRow("String lights give light", _stringLightsEnabled);
        GUILayout.BeginVertical(_row);
        GUILayout.BeginHorizontal();
        GUILayout.Label("Light distance", _label);
        GUILayout.FlexibleSpace();
        float distance = _lightDistance.Value;
        GUILayout.Label(distance > 0f ? $"{distance:0} m" : "Unlimited", _value);
        GUILayout.EndHorizontal();
        // Unlimited shows the slider at 150; rounding gives whole metres, and 150 is stored back
        // as 0.
        float value = Mathf.Round(Slider(distance > 0f ? distance : MaxLightDistance, 10f, MaxLightDistance));
        float stored = value >= MaxLightDistance ? 0f : value;
        // Written only when it differs, so the entry is not set on every GUI event.
        if (stored != distance) _lightDistance.Value = stored;
        GUILayout.Space(6f);
        GUILayout.EndVertical();
    }

    private void Section(string title)
    {
        GUILayout.Space(10f);
        GUILayout.Label(title, _section);
        GUILayout.Space(6f);
    }

    private void BeginRow(string label)
    {
        GUILayout.BeginHorizontal(_row);
        GUILayout.Label(label, _label);
        GUILayout.FlexibleSpace();
    }

    private static void EndRow()
    {
        GUILayout.EndHorizontal();
        GUILayout.Space(6f);
    }

    private void SwitchRow(string label, ConfigEntry<bool> entry)
    {
        BeginRow(label);
        bool value = Switch(label, entry.Value);
        // Same rule as the light distance: the entry is only set on a real change.
        if (value != entry.Value) entry.Value = value;
        EndRow();
    }
}
