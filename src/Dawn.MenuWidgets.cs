/*
 * Draws the menu's own controls: a switch, a segmented picker, a slider and a raised button. Each
 * one reserves its rect from GUILayout on every event, handles clicks with an invisible GUI.Button
 * or a GUI.HorizontalSlider, and paints only on Repaint. Switches and pickers ease toward their
 * new state through Slide, which keeps one position per key across frames.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class DawnPlugin
{
    // Animation positions of the switches and segmented controls, by control name.
    private readonly Dictionary<string, float> _slides = new Dictionary<string, float>();

    private bool Switch(string key, bool on)
    {
        Rect rect = GUILayoutUtility.GetRect(52f, 30f, GUILayout.Width(52f), GUILayout.Height(30f));
        // The click is handled before the Repaint check, so it works on mouse events; the button
        // itself draws nothing.
        if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) on = !on;
        if (Event.current.type != EventType.Repaint) return on;

        // The key has to be unique per control; SwitchRow passes each row's label, and the freeze
        // switch passes its own key.
        float position = Slide(key, on ? 1f : 0f);
        _switchOff.Draw(rect, false, false, false, false);
        Color fade = GUI.color;
        // The "on" background is laid over the "off" one with alpha set by the slide position, so
        // the colour fades as the knob moves.
        GUI.color = new Color(fade.r, fade.g, fade.b, fade.a * position);
        _switchOn.Draw(rect, false, false, false, false);
        GUI.color = fade;
        // The knob travels from x + 4 to x + 26 across the 52-wide switch.
        _knob.Draw(new Rect(rect.x + 4f + position * (rect.width - 30f), rect.y + 4f, 22f, 22f),
                   false, false, false, false);
        return on;
    }

    // Equal slots as wide as the widest option, with a thumb that slides under the selected one.
    private int Segmented(string key, int index, string[] options)
    {
        // Every slot is as wide as the widest option plus 24 padding, so the thumb keeps one size
        // as it slides.
        float slot = 0f;
        foreach (string option in options)
            slot = Mathf.Max(slot, _segmentText.CalcSize(new GUIContent(option)).x + 24f);
        float width = slot * options.Length + 8f;

        Rect track = GUILayoutUtility.GetRect(width, 34f, GUILayout.Width(width), GUILayout.Height(34f));
        for (int i = 0; i < options.Length; i++)
            if (GUI.Button(SegmentRect(track, slot, i), GUIContent.none, GUIStyle.none)) index = i;
        if (Event.current.type != EventType.Repaint) return index;

        _segmentTrack.Draw(track, false, false, false, false);
        // The index is eased as a float, so the thumb passes between slots on its way.
        _segmentThumb.Draw(SegmentRect(track, slot, Slide(key, index)), false, false, false, false);
        for (int i = 0; i < options.Length; i++)
            (i == index ? _segmentTextOn : _segmentText)
                .Draw(SegmentRect(track, slot, i), new GUIContent(options[i]), false, false, false, false);
        return index;
    }

    private static Rect SegmentRect(Rect track, float width, float slot) =>
        new Rect(track.x + 4f + slot * width, track.y + 4f, width, track.height - 8f);

    private float Slider(float value, float min, float max)
    {
        Rect rect = GUILayoutUtility.GetRect(100f, 22f, GUILayout.ExpandWidth(true), GUILayout.Height(22f));
        if (Event.current.type == EventType.Repaint)
        {
            Rect track = new Rect(rect.x, rect.y + 7f, rect.width, 8f);
            _sliderTrack.Draw(track, false, false, false, false);
            // Only as wide as the value, so it reads as a fill rather than a second thumb.
            float fill = 11f + Mathf.InverseLerp(min, max, value) * (rect.width - 22f);
            // The fill starts 11 pixels in, half the 22-pixel thumb, so it ends under the thumb's
            // centre, and it is never narrower than 8.
            _sliderFill.Draw(new Rect(track.x, track.y, Mathf.Max(8f, fill), track.height),
                             false, false, false, false);
        }
        // The track style is none because the track and fill are drawn above; only the thumb is
        // drawn here.
        return GUI.HorizontalSlider(rect, value, min, max, GUIStyle.none, _sliderThumb);
    }

    private bool RaisedButton(string text, params GUILayoutOption[] options)
    {
        // Every raised button is 30 high, added after the caller's options.
        var all = new List<GUILayoutOption>(options) { GUILayout.Height(30f) };
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(text), _button, all.ToArray());
        // The shadow is drawn 3 pixels lower before the button, so it shows only along the bottom.
        if (Event.current.type == EventType.Repaint)
            _buttonShadow.Draw(new Rect(rect.x, rect.y + 3f, rect.width, rect.height),
                               false, false, false, false);
        return GUI.Button(rect, text, _button);
    }

    // Each control eases toward its target and snaps once it is within a thousandth of it.
    private float Slide(string key, float target)
    {
        // A key seen for the first time starts at its target, so nothing animates when the menu
        // opens.
        if (!_slides.TryGetValue(key, out float position)) position = target;
        // The blend depends on elapsed time, not the frame rate: after 0.1 s the remaining gap has
        // shrunk to about 25%.
        position = Mathf.Lerp(position, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 14f));
        if (Mathf.Abs(position - target) < 0.001f) position = target;
        _slides[key] = position;
        return position;
    }
}
