using PellaDex.Render;
using PellaDex.Render.TrueColor;
using System;
using System.Collections.Generic;

namespace PellaDex.Forms.Drawing;

/// <summary>The visual theme: font lookup by index, colors, and (optional) 9-slice chrome skins: without skins the context draws fills and bevels.</summary>
public sealed class Theme
{
    /// <summary>Pixels per UI unit.</summary>
    public int Scale { get; set; } = 1;

    /// <summary>Measures text as drawn at the theme scale.</summary>
    public int Measure(int font, string text, bool bold = false) =>
        Fonts(font).MeasureDrawn(text, bold, Scale);

    /// <summary>Font line height in drawn pixels (at the theme scale).</summary>
    public int LineHeight(int font) =>
        Math.Max(1, Fonts(font).DrawnLineHeight(Scale));

    /// <summary>The font's drawn ascent at the theme scale: draw offsets use it to compensate the internal leading at the top of bitmap glyph cells.</summary>
    public int Ascent(int font, bool bold = false) =>
        Fonts(font).DrawnAscent(bold, Scale);

    /// <summary>Resolves a font index to a font.</summary>
    public required Func<int, BitmapText> Fonts { get; init; }

    /// <summary>The default font index.</summary>
    public int DefaultFont { get; init; } = 1;

    /// <summary>The art source hosted images load from (theme resources).</summary>
    public required IArtSource Art { get; init; }

    /// <summary>Background text color.</summary>
    public Color Text { get; init; } = Color.White;
    /// <summary>Text on panels: the panel fill is mid-grey, so over-panel text needs light tones or it is unreadable.</summary>
    public Color PanelText { get; init; } = Color.Rgb(225, 225, 225);
    /// <summary>Dim text on panels.</summary>
    public Color PanelDimText { get; init; } = Color.Rgb(150, 150, 150);
    /// <summary>Dim text.</summary>
    public Color DimText { get; init; } = Color.Rgb(150, 150, 150);
    /// <summary>Color substituted for every text draw while the context is disabled.</summary>
    public Color DisabledText { get; init; } = Color.Rgb(90, 90, 90);
    /// <summary>Heading text.</summary>
    public Color Heading { get; init; } = Color.Rgb(230, 40, 40);
    /// <summary>Button face text.</summary>
    public Color ButtonText { get; init; } = Color.Rgb(40, 40, 40);
    /// <summary>Pressed button text.</summary>
    public Color ButtonPressedText { get; init; } = Color.Rgb(220, 30, 30);
    /// <summary>Accent color.</summary>
    public Color Accent { get; init; } = Color.Rgb(40, 200, 40);
    /// <summary>List selection fill.</summary>
    public Color Selection { get; init; } = Color.Rgb(30, 110, 30);
    /// <summary>Backdrop, well, and label background.</summary>
    public Color Well { get; init; } = Color.Black;
    /// <summary>Bevel highlight edge.</summary>
    public Color Light { get; init; } = Color.Rgb(170, 170, 170);
    /// <summary>Bevel shadow edge.</summary>
    public Color Shade { get; init; } = Color.Rgb(40, 40, 40);
    /// <summary>List/control panel fill: forms and menus share it.</summary>
    public Color Panel { get; init; } = Color.Rgb(110, 110, 110);
    /// <summary>Panel frame outline color, or null.</summary>
    public Color? PanelFrame { get; init; }
    /// <summary>Panel drop shadow color, or null.</summary>
    public Color? PanelShadow { get; init; }
    /// <summary>Tiled backdrop image, or null.</summary>
    public RgbaImage? Backdrop { get; init; }
    /// <summary>Behind-window backdrop effect; when set it replaces the tiled backdrop/fill.</summary>
    public WarpField? Warp { get; set; }

    /// <summary>Beveled plate chrome (null: fill-and-bevel fallback).</summary>
    public Skin? PanelSkin { get; init; }
    /// <summary>Control strip skin (null: sunken well fallback).</summary>
    public Skin? HeaderStrip { get; init; }
    /// <summary>Button face.</summary>
    public Skin? Button { get; init; }
    /// <summary>Button pressed face.</summary>
    public Skin? ButtonPressed { get; init; }
    /// <summary>Sunken field well.</summary>
    public Skin? Field { get; init; }

    /// <summary>Text inset inside a field skin (skin left border, or 2, plus 6)</summary>
    public int FieldTextInset => (Field?.Left ?? 2) + 6;
    /// <summary>List well skin.</summary>
    public Skin? ListWell { get; init; }
    /// <summary>Tab face.</summary>
    public Skin? Tab { get; init; }
    /// <summary>Pressed tab.</summary>
    public Skin? TabPressed { get; init; }
    /// <summary>Checkbox unchecked.</summary>
    public RgbaImage? CheckOff { get; init; }
    /// <summary>Checkbox checked.</summary>
    public RgbaImage? CheckOn { get; init; }
    /// <summary>Radiobox unchecked.</summary>
    public RgbaImage? RadioOff { get; init; }
    /// <summary>Radiobox checked.</summary>
    public RgbaImage? RadioOn { get; init; }

    /// <summary>Indicator light: lit.</summary>
    public RgbaImage? LightOn { get; init; }
    /// <summary>Indicator light: dark.</summary>
    public RgbaImage? LightOff { get; init; }
    /// <summary>SpinBox decrement arrow.</summary>
    public RgbaImage? ArrowLeft { get; init; }
    /// <summary>Decrement arrow while held.</summary>
    public RgbaImage? ArrowLeftPressed { get; init; }
    /// <summary>SpinBox increment arrow.</summary>
    public RgbaImage? ArrowRight { get; init; }
    /// <summary>Increment arrow while held.</summary>
    public RgbaImage? ArrowRightPressed { get; init; }
    /// <summary>SpinBox well skin.</summary>
    public Skin? SpinBox { get; init; }
    /// <summary>Scrollbar up-arrow.</summary>
    public RgbaImage? ArrowUp { get; init; }
    /// <summary>Scrollbar down-arrow.</summary>
    public RgbaImage? ArrowDown { get; init; }
    /// <summary>Scrollbar track skin.</summary>
    public Skin? ScrollTrack { get; init; }
    /// <summary>Scrollbar thumb skin.</summary>
    public Skin? ScrollThumb { get; init; }
}
