/*
 * Builds the menu's look in code. BuildStyles makes GUIStyles whose backgrounds are small rounded
 * textures from Rounded, stretched through each style's border so the corners keep their shape at
 * any size, and loads the header icon from an embedded resource. OnGUI calls BuildStyles again
 * whenever the panel's background texture has gone.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class DawnPlugin
{
    // ---- drawing ------------------------------------------------------------------------------

    private void BuildStyles()
    {
        // Warm paper with a brown outline, and a sage accent for switches that are on.
        Color ink = Hex("#4a2f36");
        Color line = Hex("#744f58");
        Color paper = Hex("#f3ece1");
        Color plain = Hex("#f8f2e9");
        Color well = Hex("#ede3d6");

        // Null when the resource is missing or cannot be decoded; the header then leaves the icon
        // space empty.
        _menuIcon = LoadIcon(36);

        _panel = Surface(Rounded(20, 3, paper, line), 20);
        _panel.onNormal.background = _panel.normal.background; // GUI.Window draws from this one
        _panel.padding = new RectOffset(20, 20, 16, 16);

        _shadow = Surface(Rounded(20, 0, ink, ink), 20);

        _title = Text(21, ink);
        _chip = Text(13, ink);
        _chip.normal.background = Rounded(11, 2, plain, line);
        _chip.border = new RectOffset(11, 11, 11, 11);
        _chip.padding = new RectOffset(10, 10, 0, 0);
        _chip.alignment = TextAnchor.MiddleCenter;
        _chip.fixedHeight = 24f;

        _section = Text(15, line);
        _label = Text(15, ink);
        _label.alignment = TextAnchor.MiddleLeft;
        _label.fixedHeight = 30f;
        _value = Text(15, line);
        _value.alignment = TextAnchor.MiddleCenter;
        _value.fixedHeight = 30f;
        _body = Text(14, line, true);
        _body.margin = new RectOffset(0, 0, 0, 8);

        // Rows and cards use one colour for fill and line, so they have no outline.
        _row = Surface(Rounded(14, 0, well, well), 14);
        _row.padding = new RectOffset(14, 14, 6, 6);

        _button = Button(plain, well, Hex("#e9dfd1"), line, ink);
        _buttonShadow = Surface(Rounded(12, 0, line, line), 12);

        _switchOff = Surface(Rounded(14, 3, Hex("#c9b5aa"), line), 14);
        _switchOn = Surface(Rounded(14, 3, Hex("#b3d17f"), line), 14);
        _knob = Surface(Rounded(10, 2, plain, line), 10);

        // A flat track with a raised thumb that slides to the selected segment.
        _segmentTrack = Surface(Rounded(12, 0, Hex("#e6dacb"), Hex("#e6dacb")), 12);
        _segmentThumb = Surface(Rounded(9, 2, plain, line), 9);
        _segmentText = Text(14, line);
        _segmentText.alignment = TextAnchor.MiddleCenter;
        _segmentTextOn = Text(14, ink);
        _segmentTextOn.alignment = TextAnchor.MiddleCenter;

        _sliderTrack = Surface(Rounded(4, 2, Hex("#e9dfd1"), line), 4);
        _sliderFill = Surface(Rounded(4, 2, Hex("#eec295"), line), 4);
        _sliderThumb = Surface(Rounded(11, 3, plain, line), 11);
        _sliderThumb.fixedWidth = 22f;
        _sliderThumb.fixedHeight = 22f;
    }

    private static Color Hex(string hex)
    {
        ColorUtility.TryParseHtmlString(hex, out Color color);
        return color;
    }

    // A small rounded box whose corners are kept fixed by the style border while the middle stretches.
    private static Texture2D Rounded(int radius, int edge, Color fill, Color line)
    {
        // The texture is 2r + 2 pixels square: a two-pixel flat band through the middle plus r on
        // each side, so the corners are quarter circles of radius r. Pixels within edge of the rim
        // take the line colour and inner ones the fill, each blended over half a pixel, and alpha
        // fades past the radius. Radius 20 with edge 3 gives a 42-pixel texture with a 3-pixel
        // outline.
        int size = radius * 2 + 2;
        // DontUnloadUnusedAsset keeps these from being freed by unused-asset unloads.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        float centre = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = Mathf.Max(Mathf.Abs(x + 0.5f - centre) - 1f, 0f);
                float dy = Mathf.Max(Mathf.Abs(y + 0.5f - centre) - 1f, 0f);
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                Color color = Color.Lerp(line, fill, Mathf.Clamp01(radius - edge - distance + 0.5f));
                color.a *= Mathf.Clamp01(radius - distance + 0.5f);
                texture.SetPixel(x, y, color);
            }
        }
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// The border equals the corner radius, so only the flat middle stretches.
    /// </summary>
    private static GUIStyle Surface(Texture2D background, int radius) => new GUIStyle
    {
        normal = { background = background },
        border = new RectOffset(radius, radius, radius, radius)
    };

    /// <summary>
    /// Copies the current skin's label style, which is why BuildStyles is only called from OnGUI.
    /// </summary>
    private static GUIStyle Text(int size, Color color, bool wrap = false) => new GUIStyle(GUI.skin.label)
    {
        fontSize = size,
        fontStyle = FontStyle.Bold,
        wordWrap = wrap,
        padding = new RectOffset(0, 0, 0, 0),
        margin = new RectOffset(0, 0, 0, 0),
        normal = { textColor = color }
    };

    /// <summary>
    /// Focused uses the normal look so a clicked button does not stay highlighted.
    /// </summary>
    private static GUIStyle Button(Color normal, Color hover, Color active, Color line, Color ink) => new GUIStyle
    {
        fontSize = 14,
        fontStyle = FontStyle.Bold,
        alignment = TextAnchor.MiddleCenter,
        border = new RectOffset(12, 12, 12, 12),
        padding = new RectOffset(12, 12, 0, 0),
        margin = new RectOffset(3, 3, 0, 3),
        normal =
        {
            background = Rounded(12, 3, normal, line),
            textColor = ink
        },
        hover =
        {
            background = Rounded(12, 3, hover, line),
            textColor = ink
        },
        active =
        {
            background = Rounded(12, 3, active, line),
            textColor = ink
        },
        focused =
        {
            background = Rounded(12, 3, normal, line),
            textColor = ink
        }
    };

    // The embedded icon is box-filtered down to the menu's size once, with colour weighted by
    // alpha so the transparent edge does not darken.
    private static Texture2D LoadIcon(int size)
    {
        using (Stream stream = typeof(DawnPlugin).Assembly.GetManifestResourceStream("Dawn.icon.png"))
        {
            if (stream == null) return null;
            using (var raw = new MemoryStream())
            {
                stream.CopyTo(raw);
                // A placeholder that LoadImage resizes to the image's real size.
                var art = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(art, raw.ToArray())) return null;

                // Samples per side are twice the shrink factor rounded up: a 512-wide image shrunk
                // to 36 gives ceil(14.2) = 15, doubled to 30, so 900 samples per icon pixel.
                int samples = Mathf.CeilToInt(art.width / (float)size) * 2;
                var icon = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
                };
                for (int oy = 0; oy < size; oy++)
                    for (int ox = 0; ox < size; ox++)
                    {
                        float r = 0f, g = 0f, b = 0f, a = 0f;
                        for (int sy = 0; sy < samples; sy++)
                            for (int sx = 0; sx < samples; sx++)
                            {
                                Color p = art.GetPixelBilinear(
                                    (ox + (sx + 0.5f) / samples) / size,
                                    (oy + (sy + 0.5f) / samples) / size);
                                // Colour is summed weighted by alpha, so transparent samples add
                                // nothing to the colour.
                                r += p.r * p.a; g += p.g * p.a; b += p.b * p.a; a += p.a;
                            }
                        // Colour is the alpha-weighted mean and alpha the plain mean; a fully
                        // clear area stays clear.
                        icon.SetPixel(ox, oy, a > 0f
                            ? new Color(r / a, g / a, b / a, a / (samples * samples))
                            : Color.clear);
                    }
                icon.Apply();
                // The full-size image is only needed for sampling and is freed here.
                Destroy(art);
                return icon;
            }
        }
    }
}
