/*
 * Tests a markup-driven form toolkit. Each test reads markup through FormReader, sometimes with a
 * code-behind object whose methods are named in event attributes, and lays the form out at 200 by
 * 150 under one fixed theme. Layout tests compare element bounds. Drawing tests render into a
 * canvas and sample single pixels. Input tests feed pointer, wheel, key, text and clock calls and
 * then check focus, selection, bound values and handler counts. The fault test checks that
 * MarkupException carries the markup line and a telling message.
 */
using PellaDex.Forms;
using PellaDex.Forms.Controls;
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Forms.Layout;
using PellaDex.Forms.Markup;
using PellaDex.Render;
using PellaDex.Render.TrueColor;
using PellaDex.Tests.Render;

namespace PellaDex.Tests.Forms;

public class FormTests
{
    /// <summary>
    /// Answers every art lookup with null, so the theme's art source holds no images.
    /// </summary>
    private sealed class NoArt : IArtSource
    {
        public RgbaImage? Get(string name) => null;
    }

    /// <summary>The test bitmap font (line height 7, ascent 5, regular glyphs 4 wide, bold 5) behind every index.</summary>
    private static readonly BitmapText _font = new FontLibrary(TestFonts.Sheets()).ForIndex(0);

    /// <summary>
    /// The combo test compares the open list's pixels against this colour, so it is kept as a field
    /// rather than built inline.
    /// </summary>
    private static readonly Color _well = Color.Rgb(0, 0, 90);

    /// <summary>
    /// The theme is set before Layout because sizes come from the font, such as the button's width
    /// from the bold glyph's 5.
    /// </summary>
    private static Form Read(string markup, object? codeBehind = null)
    {
        var form = new FormReader().Read(markup, codeBehind);
        form.Theme = new Theme { Fonts = _ => _font, Art = new NoArt(), Well = _well };
        form.Layout(200, 150);
        return form;
    }

    /// <summary>
    /// Clearing to transparent makes any pixel no element paints read as packed 0. Laying out again
    /// lets scroll and drop-down changes take effect. The pixel is read row-major at y times width
    /// plus x.
    /// </summary>
    private static Color Draw(Form form, Canvas canvas, int x, int y)
    {
        canvas.Clear(Color.Transparent);
        form.Layout(200, 150);
        form.Draw(new DrawContext(canvas, form.Theme, 1));
        return new Color(canvas.Pixels[y * canvas.Width + x]);
    }

    [Fact]
    public void MarkupLaysOutDockGridStackCanvasAndScrollAndDraws()
    {
        var form = Read("""
            <Form>
              <DockPanel>
                <Border DockPanel.Dock="Top" Height="20" Background="#ff0000ff" />
                <Grid DockPanel.Dock="Left" Width="60" ColumnDefinitions="20,*" RowDefinitions="Auto,*">
                  <TextBlock Text="AB" />
                  <Border Name="Cell" Grid.Column="1" Grid.Row="1" Background="#00ff00" />
                </Grid>
                <StackPanel DockPanel.Dock="Bottom" Orientation="Horizontal" Spacing="3">
                  <Button Name="Ok" Text="A" />
                  <ProgressBar Name="Bar" Value="50" />
                </StackPanel>
                <ScrollViewer Name="Scroll">
                  <Canvas>
                    <Border Name="Far" Canvas.Left="5" Canvas.Top="300" Width="10" Height="10" Background="#0000ff" />
                  </Canvas>
                </ScrollViewer>
              </DockPanel>
            </Form>
            """);
        // The grid docks left under the 20-high top border, with all 130 rows below it. Its Auto
        // row holds the 7-high text, so the star cell starts at 27 and runs 123 to the bottom, 40
        // wide after the 20 column.
        Assert.Equal(new Rect(20, 27, 40, 123), form.Get<Border>("Cell")!.Bounds);
        // The button is the bold "A" (5) plus 24 wide and 17 high, at the bottom; the bar follows 3 on.
        Assert.Equal(new Rect(60, 133, 29, 17), form.Get<Button>("Ok")!.Bounds);
        // The bar starts at 60 plus the button's 29 plus the spacing of 3, so at 92, and shares
        // the stack's height of 17.
        Assert.Equal(new Rect(92, 133, 100, 17), form.Get<ProgressBar>("Bar")!.Bounds);
        // The scroll viewer takes what is left: 140 wide from 60, and 113 high between the top
        // border and the bottom stack.
        Assert.Equal(new Rect(60, 20, 140, 113), form.Get<ScrollViewer>("Scroll")!.Bounds);
        // Canvas offsets add to the viewer's origin, 60 plus 5 and 20 plus 300, so Far lies far
        // below the 150-high form.
        Assert.Equal(new Rect(65, 320, 10, 10), form.Get<Border>("Far")!.Bounds);

        var canvas = new Canvas(200, 150);
        var theme = form.Theme;
        Assert.Equal(Color.Rgb(255, 0, 0), Draw(form, canvas, 100, 10));
        // Pixel (30, 100) lies inside Cell, which spans x 20 to 60 and y 27 to 150.
        Assert.Equal(Color.Rgb(0, 255, 0), Draw(form, canvas, 30, 100));
        Assert.Equal(theme.PanelText, Draw(form, canvas, 1, 22));
        // Pixel (70, 140) is inside the button but left of its glyph. The centred 5-wide "A" spans
        // x 72 to 76, which the next check hits.
        Assert.Equal(theme.Light, Draw(form, canvas, 70, 140));
        Assert.Equal(theme.ButtonText, Draw(form, canvas, 76, 140));
        // With Value 50, the filled part covers the left half of the 100-wide bar, 92 to 142.
        // Pixel 180 lies in the unfilled part.
        Assert.Equal(theme.Accent, Draw(form, canvas, 100, 140));
        Assert.Equal(theme.Well, Draw(form, canvas, 180, 140));
        // Far lies below the view and is clipped, until the wheel scrolls it in: 310 of content
        // in 113 scrolls at most 197, which puts it at 123.
        Assert.Equal(0u, Draw(form, canvas, 70, 128).Packed);
        // The wheel reaches the element under the last pointer position, here the scroll viewer,
        // and returns true when it was used.
        form.MouseMove(100, 50);
        Assert.True(form.Wheel(-40));
        Assert.Equal(Color.Rgb(0, 0, 255), Draw(form, canvas, 70, 128));
    }

    /// <summary>
    /// Set goes through the Observable base. The Count change below shows that bound elements hear
    /// it.
    /// </summary>
    private sealed class Model : Observable
    {
        private string _name = "AB";
        private int _count;
        public string Name { get => _name; set => Set(ref _name, value); }
        public int Count { get => _count; set => Set(ref _count, value); }
    }

    [Fact]
    public void BindingsGoOneWayAndTwoWays()
    {
        var form = Read("""
            <Form>
              <StackPanel>
                <TextBox Name="Box" Text="{Binding Name}" />
                <TextBox Name="Number" Text="{Binding Count}" />
                <TextBlock Name="Label" Text="{Binding Count}" />
                <Slider Name="Slider" Value="{Binding Count, Mode=OneWay}" />
              </StackPanel>
            </Form>
            """);
        var model = new Model();
        // Binding pushes the model's values into the elements at once, giving the box "AB" and the
        // label "0".
        form.Bind(model);
        var (box, label, slider) = (form.Get<TextBox>("Box")!, form.Get<TextBlock>("Label")!, form.Get<Slider>("Slider")!);
        Assert.Equal(("AB", "0"), (box.Text, label.Text));

        model.Count = 5;
        Assert.Equal(("5", 5), (label.Text, slider.Value));
        // A TextBox binding writes back to the model without any Mode given.
        box.Text = "BA";
        Assert.Equal("BA", model.Name);
        // The slider's binding is OneWay, so moving it leaves Count at 5.
        slider.Value = 9;
        Assert.Equal(5, model.Count);
        // Text that is no number gives the int no value, so it falls back to 0.
        var number = form.Get<TextBox>("Number")!;
        number.Text = "7";
        Assert.Equal(7, model.Count);
        number.Text = "x";
        Assert.Equal(0, model.Count);
    }

    /// <summary>
    /// Click="OnOk" in the markup names this method, and each click adds one to Clicks.
    /// </summary>
    public sealed class Behind
    {
        public int Clicks;
        public void OnOk() => Clicks++;
    }

    [Fact]
    public void InputGoesToTheElementsByPointerFocusAndKeys()
    {
        var behind = new Behind();
        var form = Read("""
            <Form>
              <StackPanel>
                <Button Name="Ok" Text="A" Click="OnOk" HorizontalAlignment="Left" />
                <CheckBox Name="Check" Text="B" />
                <TextBox Name="Box" />
                <ListBox Name="List" Height="30"><Item>A</Item><Item>B</Item><Item>C</Item><Item>D</Item><Item>E</Item><Item>F</Item></ListBox>
              </StackPanel>
            </Form>
            """, behind);
        var (ok, check, box, list) = (form.Get<Button>("Ok")!, form.Get<CheckBox>("Check")!, form.Get<TextBox>("Box")!, form.Get<ListBox>("List")!);

        // A press and release over the button clicks it; a release elsewhere does not.
        form.MouseDown(5, 5, false);
        Assert.True(ok.IsPressed && ok.IsFocused);
        form.MouseUp(5, 5);
        form.Tick(1000);
        form.MouseDown(5, 5, false);
        form.MouseUp(150, 140);
        Assert.Equal(1, behind.Clicks);
        // Pressed state ends on any release, even one away from the button.
        Assert.False(ok.IsPressed);

        // Tab walks the focus on; Space checks the box; typed text goes into the field.
        Assert.True(form.Key(FormKey.Tab, false));
        Assert.True(form.Key(FormKey.Space, false));
        Assert.True(check.IsChecked);
        form.Key(FormKey.Tab, false);
        Assert.True(box.IsFocused);
        // Text returns true when the focused field takes the character.
        Assert.True(form.Text('A') && form.Text('B'));
        form.Key(FormKey.Backspace, false);
        Assert.Equal("A", box.Text);
        // With true as the second argument, Tab moves the focus backwards, from the box to the
        // check box.
        form.Key(FormKey.Tab, true);
        Assert.True(check.IsFocused);

        // The wheel over the list scrolls it a row; a press there focuses it and keys move the
        // selection.
        int x = list.Bounds.X + 5, y = list.Bounds.Y + 4;
        form.MouseMove(x, y);
        Assert.True(form.Wheel(-1));
        // The wheel moved the list one row, so the row under the point is now item 1.
        Assert.Equal(1, list.IndexAt(x, y));
        form.MouseDown(x, y, false);
        form.MouseUp(x, y);
        Assert.True(list.IsFocused);
        // The press selects whichever row is under the pointer, which after the scroll is 1.
        Assert.Equal(1, list.SelectedIndex);
        Assert.True(form.Key(FormKey.Down, false));
        Assert.Equal(2, list.SelectedIndex);
        // Typed text goes only to the focused element, so the list takes it and the box keeps "A".
        form.Text('x');
        Assert.Equal("A", box.Text);
    }

    [Fact]
    public void ComboBoxOpensItsListAsAnOverlay()
    {
        var form = Read("""
            <Form>
              <StackPanel>
                <ComboBox Name="Combo" HorizontalAlignment="Left"><Item>A</Item><Item>B</Item><Item>AB</Item></ComboBox>
              </StackPanel>
            </Form>
            """);
        var combo = form.Get<ComboBox>("Combo")!;
        var r = combo.Bounds;
        var canvas = new Canvas(200, 150);
        // Three rows of 9 and the well's 6: the list covers 33 below the field.
        Assert.Equal(0u, Draw(form, canvas, r.X + 20, r.Bottom + 30).Packed);

        // A press and release on the field opens the list.
        form.MouseDown(r.X + 5, r.Y + 5, false);
        form.MouseUp(r.X + 5, r.Y + 5);
        Assert.True(combo.IsDropDownOpen);
        // The well colour where the closed list left transparency shows the open list is drawn
        // over the form.
        Assert.Equal(_well, Draw(form, canvas, r.X + 20, r.Bottom + 30));

        // A press on the second row picks it and closes the list, the focus back on the combo.
        int row = r.Bottom + 3 + 9 + 4;
        // The y is 3 past the field for the list's edge, then past the 9 of the first row, and 4
        // into the second.
        form.MouseDown(r.X + 10, row, false);
        form.MouseUp(r.X + 10, row);
        Assert.Equal(1, combo.SelectedIndex);
        Assert.False(combo.IsDropDownOpen);
        Assert.True(combo.IsFocused);
        Assert.Equal(0u, Draw(form, canvas, r.X + 20, r.Bottom + 30).Packed);

        // Return opens it, the list hears Down and Return, and a press outside closes it.
        form.Key(FormKey.Return, false);
        Assert.True(combo.IsDropDownOpen);
        form.Key(FormKey.Down, false);
        form.Key(FormKey.Return, false);
        Assert.Equal(2, combo.SelectedIndex);
        // Return opens the list once more so the press outside has something to close.
        form.Key(FormKey.Return, false);
        form.MouseDown(190, 140, false);
        Assert.False(combo.IsDropDownOpen);
    }

    public sealed class Counter
    {
        public int Count;
        public void OnEvent() => Count++;
    }

    [Fact]
    public void CollapsedHiddenAndDisabledElementsKeepOutOfTheWay()
    {
        var counter = new Counter();
        var form = Read("""
            <Form>
              <StackPanel>
                <Button Name="Gone" Text="A" Visibility="Collapsed" />
                <Button Name="Ghost" Text="A" Visibility="Hidden" Click="OnEvent" />
                <Button Name="Off" Text="A" IsEnabled="False" Click="OnEvent" />
              </StackPanel>
            </Form>
            """, counter);
        // Collapsed gives up its room; Hidden keeps it.
        Assert.Equal(new Rect(0, 17, 200, 17), form.Get<Button>("Off")!.Bounds);
        // With Gone collapsed, (5, 5) falls on Ghost and (5, 20) on Off. Neither press reaches
        // OnEvent.
        foreach (var (x, y) in new[] { (5, 5), (5, 20) })
        {
            form.MouseDown(x, y, false);
            form.MouseUp(x, y);
        }
        Assert.Equal(0, counter.Count);
        Assert.Null(form.Focused);
        var canvas = new Canvas(200, 150);
        // Hidden keeps its room but paints nothing there.
        Assert.Equal(0u, Draw(form, canvas, 5, 5).Packed);
        // The disabled button's "A", centred 3 right, is drawn in the disabled colour.
        Assert.Equal(form.Theme.DisabledText, Draw(form, canvas, 101, 24));
    }

    [Fact]
    public void ASecondPressSoonAfterIsADoubleClickAndAThirdStartsAgain()
    {
        var counter = new Counter();
        var form = Read("""
            <Form><ListBox Name="List" ItemActivated="OnEvent"><Item>A</Item><Item>B</Item></ListBox></Form>
            """, counter);
        var list = form.Get<ListBox>("List")!;
        void Click()
        {
            form.MouseDown(list.Bounds.X + 5, list.Bounds.Y + 5, false);
            form.MouseUp(list.Bounds.X + 5, list.Bounds.Y + 5);
        }
        // Tick sets the clock, and the presses below are timed against it.
        form.Tick(0);
        // Two presses at the same moment make one double click, so ItemActivated fires once.
        Click(); Click();
        Assert.Equal(1, counter.Count);
        // The third press begins a new pair rather than making a second double click.
        Click();
        Assert.Equal(1, counter.Count);
        form.Tick(1000);
        // A press 1000 after the last one is too late to pair with it, so it starts afresh.
        Click();
        Assert.Equal(1, counter.Count);
        form.Tick(1300);
        // This press comes 300 after the one at 1000, which is close enough to complete a double
        // click.
        Click();
        Assert.Equal(2, counter.Count);
    }

    [Fact]
    public void MarkupFaultsNameTheirLine()
    {
        var reader = new FormReader();
        Assert.Equal(2, Assert.Throws<MarkupException>(() => reader.Read("<Form>\n<Blob /></Form>")).Line);
        Assert.Contains("Button.Width cannot be", Assert.Throws<MarkupException>(() => reader.Read("<Form><Button Width=\"wide\" /></Form>")).Message);
        // Markup whose root is not Form is refused.
        Assert.Contains("must be a Form", Assert.Throws<MarkupException>(() => reader.Read("<Button />")).Message);
    }
}
