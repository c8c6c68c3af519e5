using PellaDex.Data.Resources;
using PellaDex.Data.Views;
using PellaDex.Forms.Drawing;
using PellaDex.Render;
using PellaDex.Render.TrueColor;

namespace PellaDex.Ui.Forms;

// The interface's look, drawn out of the data it comes from. The colours
// come out of the interface's own palette, the fonts out of the set the
// game loaded, and the skins out of the picture views the stock interface
// is made of.
public static class GameTheme
{
    // The palette every Forms screen is built from.
    public const int Palette = 5;

    /// <summary>
    /// The Need lookups throw when their picture is missing, so the theme cannot be built without
    /// those pictures. A picture missing from a Get lookup only leaves its slot null.
    /// </summary>
    public static Theme Build(UiAssets assets)
    {
        var art = new GameArt(assets.Files);
        var palette = assets.Palette(Palette);
        // At(40, 160) below needs this picture to be at least 161 pixels high.
        var panel = art.Need("Main:44300");
        // This is also the CheckOn picture, and the store reads it only once.
        var checkOn = art.Need("Main:32133");
        var label = ViewReader.Parse(assets.Views
            .Get(ResourceType.View, 44300).Span)
            .Find(44315)?.Details as LabelDetails;
        // The heading colour is the one the label in view 44300 names.
        var text = label?.Style.Color ?? 18;
        // C(255) requires the palette to hold at least 256 colours.
        Color C(int i) => Color.Of(palette.Colors[i]);
        BitmapText F(int i) => assets.Fonts.ForIndex(i);
        var spin = art.Get("Main:18011");
        var t = new Theme
        {
            Fonts = F,
            Art = art,
            DefaultFont = 1,
            Text = C(255),
            DimText = C(9),
            DisabledText = C(10),
            Heading = C(text),
            ButtonText = C(17),
            ButtonPressedText = C(18),
            Accent = checkOn.At(checkOn.Width / 2, checkOn.Height / 2),
            // A translucent copy of the accent, laid over the item's cell.
            Selection = checkOn.At(checkOn.Width / 2, checkOn.Height / 2)
                .WithAlpha(90),
            Light = panel.At(40, 160),
            Shade = panel.At(44, 152),
            // The 2x backdrop is preferred. With neither edition present, the backdrop stays null.
            Backdrop = art.Get("Universe@2x:1") ?? art.Get("Universe:1"),
            Panel = Color.Rgb(18, 21, 32, 255),
            PanelFrame = Color.Rgb(128, 136, 156, 255),
            PanelShadow = Color.Rgb(0, 0, 0, 170),
            Field = new Skin(panel.Crop(43, 15, 250, 18), 8, 3, 8, 3),
            HeaderStrip = new Skin(panel.Crop(43, 15, 250, 18), 8, 3, 8, 3),
            ListWell = new Skin(panel.Crop(45, 38, 232, 112), 3, 3, 3, 3),
            Button = new Skin(art.Need("Main:44501"), 9, 4, 4, 4),
            ButtonPressed = new Skin(art.Need("Main:44601"), 9, 4, 4, 4),
            // The basic tabs' own face
            Tab = new Skin(art.Need("Main:44501"), 9, 4, 4, 4),
            TabPressed = new Skin(art.Need("Main:44601"), 9, 4, 4, 4),
            CheckOff = art.Get("Main:32033"),
            CheckOn = art.Get("Main:32133"),
            // Radios and lights share the indicator pictures; the unlit light
            // is the lit one turned red.
            RadioOff = art.Get("Main:25004"),
            RadioOn = art.Get("Main:25104"),
            LightOn = art.Get("Main:25104"),
            // For a pixel 0xFF20C010, Red gives 0xFF2010C0: the top two bytes stay and the lowest two
            // trade places.
            LightOff = Red(art.Get("Main:25104")),
            ArrowLeft = art.Get("Main:44502"),
            ArrowLeftPressed = art.Get("Main:44602"),
            ArrowRight = art.Get("Main:44504"),
            ArrowRightPressed = art.Get("Main:44604"),
            // Without picture 18011 the spin box has no skin.
            SpinBox = spin is null ? null : new Skin(spin, 3, 3, 3, 3),
            // The interface's own scroll arrows and bar.
            ArrowUp = art.Get("Main:44312"),
            ArrowDown = art.Get("Main:44311"),
            ScrollTrack = new Skin(art.Need("Main:44313"), 0, 13, 0, 13),
            ScrollThumb = new Skin(art.Need("Main:44310"), 0, 2, 0, 2)
        };
        return t;
    }

    // The red counterpart of a green indicator: its two lowest colour
    // channels swapped. Null passes through, so an indicator the data
    // lacks stays unset.
    private static RgbaImage? Red(RgbaImage? green) =>
        green is null ? null : new RgbaImage(green.Width, green.Height,
            green.Pixels.Select(p => (p & 0xFFFF0000) | (p & 0xFF) << 8
                | ((p >> 8) & 0xFF)).ToArray());
}
