namespace PellaDex.Render;

using PellaDex.Data.Art;
using PellaDex.Render.TrueColor;
using PellaDex.Sdl;

/// <summary>The presentation window's display side: an SDL renderer that draws the 8-bit framebuffer through the palette into the classic placement — nearest-neighbour at whole multiples, linear otherwise — with an optional truecolour canvas on top, and movie frames stretched linearly into the same placement. Dispose frees them.</summary>
public sealed class Screen : IDisposable
{
    // SDL's ABGR8888: bytes R, G, B, A in memory.
    private const uint PixelFormatRgba32 = Sdl.PixelFormatRgba32;
    /// <summary>
    /// SDL's alpha blend mode, which lets the canvas's transparent pixels show the frame below.
    /// </summary>
    private const uint BlendModeBlend = Sdl.BlendModeBlend;

    private readonly nint _renderer;

    private Screen(nint renderer, int width, int height)
    {
        _renderer = renderer;
        _width = width;
        _height = height;
    }

    /// <summary>Create the display renderer for a window, logical presentation off, or none on failure.</summary>
    public static Screen? Create(nint window, int width, int height)
    {
        var renderer = Sdl.CreateRenderer(window);
        if (renderer == 0) return null;
        // Logical presentation is off, so renderer coordinates are output pixels and
        // ClassicPlacement alone decides where the surface goes.
        Sdl.SetRenderLogicalPresentation(renderer, 0, 0, Sdl.LogicalPresentationDisabled);
        return new Screen(renderer, width, height);
    }

    /// <summary>The renderer's current output size in pixels, which tracks a window that has been resized or moved across displays.</summary>
    public (int Width, int Height) OutputSize => Sdl.RenderOutputSize(_renderer);

    /// <summary>Ask the display for synced presentation, true where the renderer grants it.</summary>
    public bool SetVSync(bool on) => Sdl.SetRenderVSync(_renderer, on ? 1 : 0);

    /// <summary>The classic surface size fitted into the window, never below one.</summary>
    public int ClassicWidth { get => _width; set => _width = Math.Max(1, value); }
    public int ClassicHeight { get => _height; set => _height = Math.Max(1, value); }
    private int _width, _height;

    /// <summary>Where the classic surface sits in the window. Read fresh per frame, the window resizes freely.</summary>
    public ClassicPlacement Classic { get => ClassicPlacement.For(OutputSize.Width, OutputSize.Height, _width, _height); }

    public void Present(Framebuffer frame, PellaDex.Data.Art.Palette palette, Canvas? overlay = null)
    {
        // If the texture cannot be made, the frame is skipped and nothing is presented.
        if (!EnsureTexture(frame.PixelWidth, frame.PixelHeight)) return;
        frame.ToRgba(palette, _rgba);
        Sdl.UpdateTexture(_texture, _rgba, _textureWidth * 4);
        // The clear to black also paints the bars around the placement.
        Sdl.SetRenderDrawColor(_renderer, 0, 0, 0, 255);
        Sdl.RenderClear(_renderer);
        var placement = Classic;
        // Only the width is tested. For example, a 640-wide texture placed at 1280 uses
        // nearest-neighbour, while placed at 1000 it uses linear.
        Sdl.SetTextureScaleMode(_texture, placement.Width % _textureWidth != 0 ? Sdl.ScaleModeLinear : Sdl.ScaleModeNearest);
        Sdl.RenderTexture(_renderer, _texture, placement.X, placement.Y, placement.Width, placement.Height);
        // The truecolour canvas lands over the framebuffer at its own size from the top-left corner.
        if (overlay is not null && UploadCanvas(overlay))
            Sdl.RenderTexture(_renderer, _canvasTexture, 0, 0, overlay.Width, overlay.Height);
        Sdl.RenderPresent(_renderer);
    }

    /// <summary>Present an RGBA movie frame linearly stretched to the classic placement; the 8-bit framebuffer goes unseen while it plays. The frame texture is recreated when the frame size changes.</summary>
    public void PresentRgba(byte[] rgba, int width, int height)
    {
        if (_movieTexture == 0 || _movieWidth != width || _movieHeight != height)
        {
            if (_movieTexture != 0) Sdl.DestroyTexture(_movieTexture);
            _movieTexture = Sdl.CreateTexture(_renderer, PixelFormatRgba32, Sdl.TextureAccessStreaming, width, height);
            (_movieWidth, _movieHeight) = (width, height);
            if (_movieTexture == 0) return;
        }
        Sdl.UpdateTexture(_movieTexture, rgba, width * 4);
        Sdl.SetRenderDrawColor(_renderer, 0, 0, 0, 255);
        Sdl.RenderClear(_renderer);
        var placement = Classic;
        // Movie frames are always filtered linearly, whatever the placement.
        Sdl.SetTextureScaleMode(_movieTexture, Sdl.ScaleModeLinear);
        Sdl.RenderTexture(_renderer, _movieTexture, placement.X, placement.Y, placement.Width, placement.Height);
        Sdl.RenderPresent(_renderer);
    }

    /// <summary>Map a window pixel (float, as the mouse reports) to its classic screen pixel through the renderer's coordinates.</summary>
    public (int X, int Y) ToScreen(float windowX, float windowY)
    {
        var (rx, ry) = ToCanvas(windowX, windowY);
        return Classic.ToClassic(rx, ry, _width, _height);
    }

    /// <summary>Map a window pixel (float, as the mouse reports) to its render-output pixel through the renderer's coordinates.</summary>
    public (int X, int Y) ToCanvas(float windowX, float windowY)
    {
        var (rx, ry) = Sdl.RenderCoordinatesFromWindow(_renderer, windowX, windowY);
        // Floor rather than truncation, so a point just left of or above the origin maps to -1,
        // not 0.
        return ((int)MathF.Floor(rx), (int)MathF.Floor(ry));
    }

    public void Dispose()
    {
        if (_movieTexture != 0) Sdl.DestroyTexture(_movieTexture);
        if (_canvasTexture != 0) Sdl.DestroyTexture(_canvasTexture);
        if (_texture != 0) Sdl.DestroyTexture(_texture);
        // The renderer is destroyed after the textures created from it.
        Sdl.DestroyRenderer(_renderer);
    }

    private bool EnsureTexture(int width, int height)
    {
        if (_texture != 0 && _textureWidth == width && _textureHeight == height) return true;
        if (_texture != 0) Sdl.DestroyTexture(_texture);
        _texture = Sdl.CreateTexture(_renderer, PixelFormatRgba32, Sdl.TextureAccessStreaming, width, height);
        (_textureWidth, _textureHeight) = (width, height);
        // The RGBA staging buffer is four bytes per frame pixel and is replaced whenever the
        // texture size changes.
        _rgba = new byte[width * height * 4];
        return _texture != 0;
    }

    private bool UploadCanvas(Canvas canvas)
    {
        if (_canvasTexture == 0 || _canvasWidth != canvas.Width || _canvasHeight != canvas.Height)
        {
            if (_canvasTexture != 0) Sdl.DestroyTexture(_canvasTexture);
            _canvasTexture = Sdl.CreateTexture(_renderer, PixelFormatRgba32, Sdl.TextureAccessStreaming, canvas.Width, canvas.Height);
            (_canvasWidth, _canvasHeight) = (canvas.Width, canvas.Height);
            // A failed creation leaves the handle zero, so the overlay is skipped and creation is
            // retried on the next call.
            if (_canvasTexture == 0) return false;
            Sdl.SetTextureBlendMode(_canvasTexture, BlendModeBlend);
            Sdl.SetTextureScaleMode(_canvasTexture, Sdl.ScaleModeNearest); // crisp pixel art on the scaled surface
        }
        // The pitch is four bytes per canvas pixel, matching the texture's RGBA layout.
        Sdl.UpdateTexture(_canvasTexture, System.Runtime.InteropServices.MemoryMarshal.AsBytes(canvas.Pixels.AsSpan()), canvas.Width * 4);
        return true;
    }

    private nint _texture;
    private int _textureWidth, _textureHeight;
    // The truecolour canvas's own texture, recreated to the canvas's current dimensions.
    private nint _canvasTexture;
    private int _canvasWidth, _canvasHeight;
    // The movie's texture, recreated to the frame's current dimensions.
    private nint _movieTexture;
    private int _movieWidth, _movieHeight;
    private byte[] _rgba = [];
}
