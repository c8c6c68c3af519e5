/*
 * Binds the SDL3 native library for a game: startup, windows and displays, a renderer with
 * streaming textures, an audio stream, event polling, text input, message boxes and native file
 * and folder pickers. Most members are bare imports, and the hand-written wrappers pin spans, turn
 * pointer out-parameters into tuples, turn one-byte results into bool and copy SDL-owned strings
 * into managed ones. The dialog members share static state: a Show method takes a new request id,
 * records its native allocations under that id and starts the picker. DialogDone, called back by
 * SDL, queues the outcome and frees that memory, and the game polls TakeDialogResult to receive
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PellaDex.Sdl;

/// <summary>
/// SDL3 through source-generated P/Invoke — no third-party bindings library.
/// </summary>
public static partial class Sdl
{
    /// <summary>
    /// Every import in the class names this library, so all entry points resolve from the one
    /// native SDL3 library, which the runtime locates by its platform naming rules.
    /// </summary>
    public const string LibraryName = "SDL3";

    /// <summary>
    /// AudioS16 goes in AudioSpec.Format for signed 16-bit samples, matching the short spans
    /// PutAudioStreamData takes; DefaultPlaybackDevice is the device id given to
    /// OpenAudioDeviceStream.
    /// </summary>
    public const uint AudioS16 = 0x8010;
    public const uint DefaultPlaybackDevice = 0xFFFFFFFF;

    /// <summary>
    /// Keycodes as SDL reports them: keys that type a character use its lower-case character value
    /// (KeyN is 110, 'n'), while keys without one, such as the arrows and F1, have 0x40000000 set.
    /// </summary>
    public const uint KeyReturn = 13;
    public const uint KeyEscape = 27;
    public const uint KeyBackspace = 8;
    public const uint KeyTab = 9;
    public const uint KeyDelete = 127;
    public const uint KeyHome = 0x4000004A;
    public const uint KeyEnd = 0x4000004D;
    public const uint KeyRight = 0x4000004F;
    public const uint KeyLeft = 0x40000050;
    public const uint KeyDown = 0x40000051;
    public const uint KeyUp = 0x40000052;
    public const uint KeyPadEnter = 0x40000058;
    public const uint KeyMinus = 45;
    public const uint KeyGrave = 96;
    public const uint KeyEquals = 61;
    public const uint KeyBackslash = 92;
    public const uint KeyN = 110;
    public const uint KeyX = 120;
    public const uint KeyF1 = 0x4000003A;

    /// <summary>
    /// Each modifier is a bit mask with two bits set, so a test written as (mod &amp; ModCtrl) != 0
    /// matches when either of its bits is present.
    /// </summary>
    public const ushort ModCtrl = 0x00C0;
    public const ushort ModAlt = 0x0300;
    public const ushort ModShift = 0x0003;

    /// <summary>
    /// Flag for SDL_ShowSimpleMessageBox, used only by ShowError.
    /// </summary>
    private const uint MessageBoxError = 0x10;

    /// <summary>
    /// Pixel format for streaming textures and for the icon surface in SetWindowIcon, whose rgba
    /// array uses the same four-bytes-per-pixel layout.
    /// </summary>
    public const uint PixelFormatRgba32 = 376840196;
    /// <summary>
    /// Access mode for textures whose pixels are replaced through UpdateTexture.
    /// </summary>
    public const int TextureAccessStreaming = 1;
    /// <summary>
    /// Presentation modes go to SetRenderLogicalPresentation and scale modes to
    /// SetTextureScaleMode.
    /// </summary>
    public const int LogicalPresentationLetterbox = 2;
    public const int ScaleModeNearest = 0;
    public const int ScaleModeLinear = 1;
    public const int LogicalPresentationDisabled = 0;
    public const uint BlendModeBlend = 1;

    /// <summary>
    /// Bits of the GetWindowFlags result; test them with &amp; rather than ==, since other flags
    /// are set alongside.
    /// </summary>
    public const ulong WindowMinimizedFlag = 0x40;
    public const ulong WindowMaximizedFlag = 0x80;

    // SDL3 returns bool — one byte in the ABI.
    [LibraryImport(LibraryName, EntryPoint = "SDL_InitSubSystem")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool InitSubSystem(InitFlags flags);

    /// <summary>
    /// Sequential layout keeps the fields in SDL_AudioSpec's order (format, channels, freq),
    /// because the struct is handed to SDL by pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AudioSpec
    {
        public uint Format;
        public int Channels, Freq;
    }

    /// <summary>
    /// Zero callback and userdata leave the stream without a callback, so samples reach the device
    /// only through PutAudioStreamData.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "SDL_OpenAudioDeviceStream")]
    static unsafe extern nint SDL_OpenAudioDeviceStream(
        uint device, AudioSpec* spec, nint callback, nint userdata);
    /// <summary>
    /// spec is a by-value parameter living on the stack, so &amp;spec stays a fixed address for the
    /// whole call without pinning; a zero handle means the open failed and GetError holds the
    /// reason.
    /// </summary>
    public static unsafe nint OpenAudioDeviceStream(uint device, AudioSpec spec)
        => SDL_OpenAudioDeviceStream(device, &spec, 0, 0);

    /// <summary>
    /// SDL opens the device stream paused, so nothing queued is heard until this is called.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "SDL_ResumeAudioStreamDevice")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool ResumeAudioStreamDevice(nint stream);

    /// <summary>int16 samples; SDL takes the length in bytes.</summary>
    [DllImport(LibraryName, EntryPoint = "SDL_PutAudioStreamData")]
    static unsafe extern byte SDL_PutAudioStreamData(nint stream, short* buf, int len);
    /// <summary>
    /// SDL wants a byte count, so 512 samples become 1024 bytes; a nonzero native result means the
    /// data was queued.
    /// </summary>
    public static unsafe bool PutAudioStreamData(nint stream, ReadOnlySpan<short> samples)
    {
        // For an empty span the pinned pointer is null and the length passed is 0.
        fixed (short* p = &samples.GetPinnableReference())
        {
            return SDL_PutAudioStreamData(stream, p, samples.Length * 2) != 0;
        }
    }

    /// <summary>
    /// The queued amount is in bytes, so with AudioS16 each sample accounts for two of them.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "SDL_GetAudioStreamQueued")]
    public static partial int GetAudioStreamQueued(nint stream);

    /// <summary>
    /// The handle must not be used after this call.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "SDL_DestroyAudioStream")]
    public static partial void DestroyAudioStream(nint stream);

    [DllImport(LibraryName, EntryPoint = "SDL_GetError")]
    static unsafe extern byte* SDL_GetError();
    /// <summary>
    /// The message text belongs to SDL and is copied out; a null pointer becomes an empty string.
    /// </summary>
    public static unsafe string GetError()
        => Marshal.PtrToStringUTF8((nint)SDL_GetError()) ?? string.Empty;

    // native file and folder pickers — SDL may invoke the callback on another
    // thread, so each result is queued by request id for the game thread.
    static readonly ConcurrentQueue<(int Request, string? Path, bool Failed)> _dialogResults = new();
    /// <summary>
    /// Holds every native allocation made for a dialog under its request id, kept alive until
    /// DialogDone because SDL may read them while the picker is open.
    /// </summary>
    static readonly ConcurrentDictionary<int, nint[]> _dialogMemory = new();
    /// <summary>
    /// Advanced with Interlocked.Increment, so ids start at 1 and the 0 that TakeDialogResult
    /// reports on an empty queue never matches a real request.
    /// </summary>
    static int _nextDialog;
    /// <summary>
    /// Does not block: each call takes at most one result, in the order the callbacks arrived, so
    /// callers loop until it returns false and match results by request id.
    /// </summary>
    public static bool TakeDialogResult(out int request, out string? path, out bool failed)
    {
        if (_dialogResults.TryDequeue(out var r)) { request = r.Request; path = r.Path; failed = r.Failed; return true; }
        request = 0; path = null; failed = false; return false;
    }

    /// <summary>
    /// UnmanagedCallersOnly with Cdecl lets its address go to SDL as a plain function pointer; an
    /// exception must not escape it, because it cannot cross back into native code.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    static unsafe void DialogDone(nint userdata, byte** files, int filter)
    {
        // userdata carries the request id itself rather than a pointer, so it is cast straight
        // back.
        int request = (int)userdata;
        // A null list means the dialog failed, a list whose first entry is null means the user
        // cancelled, and otherwise only the first path is taken since allowMany is false.
        string? result = files != null && *files != null
            ? Marshal.PtrToStringUTF8(*(nint*)files) : null;
        // Failed is set only for a null list, so a cancel arrives as a null path with Failed
        // false.
        _dialogResults.Enqueue((request, result, files == null));
        // Release the native memory held for this request.
        if (_dialogMemory.TryRemove(request, out var owned))
            foreach (var p in owned.Where(p => p != 0)) Marshal.FreeCoTaskMem(p);
    }

    /// <summary>Opens the native folder picker; its answer comes back through TakeDialogResult
    /// under the request id returned here.</summary>
    public static unsafe int ShowOpenFolderDialog(nint window, string? defaultLocation)
    {
        // Interlocked keeps ids unique even if dialogs are opened from several threads.
        int request = Interlocked.Increment(ref _nextDialog);
        // A null default location is passed as a null pointer, which leaves the starting folder to
        // the system.
        nint location = defaultLocation is null ? 0 : Marshal.StringToCoTaskMemUTF8(defaultLocation);
        // Registered before the SDL call, since the callback can run during it or on another
        // thread, and TryRemove in DialogDone must find the entry to free it.
        _dialogMemory[request] = [location];
        // The request id travels as userdata and false limits the picker to a single folder.
        SDL_ShowOpenFolderDialog(&DialogDone, request, window, (byte*)location, false);
        return request;
    }

    /// <summary>Opens the native file picker, showing files whose extension is
    /// <paramref name="pattern"/> under the filter's <paramref name="name"/>.</summary>
    public static unsafe int ShowOpenFileDialog(nint window, string name, string pattern, string? defaultLocation)
    {
        int request = Interlocked.Increment(ref _nextDialog);
        // One SDL_DialogFileFilter: the name and the pattern, each a UTF-8 string.
        nint filter = Marshal.AllocCoTaskMem(2 * sizeof(nint));
        // The filter struct and both strings are allocated separately, so all three go into the
        // request's memory list.
        nint filterName = Marshal.StringToCoTaskMemUTF8(name), filterPattern = Marshal.StringToCoTaskMemUTF8(pattern);
        ((nint*)filter)[0] = filterName;
        ((nint*)filter)[1] = filterPattern;
        nint location = defaultLocation is null ? 0 : Marshal.StringToCoTaskMemUTF8(defaultLocation);
        // A zero location is kept in the array too; DialogDone skips zero entries when freeing.
        _dialogMemory[request] = [filter, filterName, filterPattern, location];
        // A count of 1 tells SDL the filter block holds a single name and pattern pair.
        SDL_ShowOpenFileDialog(&DialogDone, request, window, (void*)filter, 1, (byte*)location, false);
        return request;
    }

    /// <summary>
    /// The callback pointer type must match DialogDone's signature exactly: userdata, file list,
    /// filter index.
    /// </summary>
    [LibraryImport(LibraryName)]
    static unsafe partial void SDL_ShowOpenFolderDialog(
        delegate* unmanaged[Cdecl]<nint, byte**, int, void> callback,
        nint userdata, nint window, byte* defaultLocation,
        [MarshalAs(UnmanagedType.U1)] bool allowMany);
    [LibraryImport(LibraryName)]
    static unsafe partial void SDL_ShowOpenFileDialog(
        delegate* unmanaged[Cdecl]<nint, byte**, int, void> callback,
        nint userdata, nint window, void* filters, int filterCount,
        byte* defaultLocation, [MarshalAs(UnmanagedType.U1)] bool allowMany);

    /// <summary>
    /// Returns 0 when no display id is available, which both display queries below treat as
    /// unknown.
    /// </summary>
    [LibraryImport(LibraryName)]
    private static partial uint SDL_GetPrimaryDisplay();
    /// <summary>
    /// The mode structure belongs to SDL and is read in place, never freed here.
    /// </summary>
    [LibraryImport(LibraryName)]
    private static unsafe partial void* SDL_GetDesktopDisplayMode(uint display);

    /// <summary>
    /// The desktop mode of the primary display, or null when SDL cannot report it.
    /// </summary>
    public static unsafe (int W, int H)? DesktopSize()
    {
        uint display = SDL_GetPrimaryDisplay();
        if (display == 0) return null;
        // SDL_DisplayMode: displayID Uint32 @0, format Uint32 @4, w/h Int32 @8/12.
        var mode = SDL_GetDesktopDisplayMode(display);
        return mode == null ? null : (((int*)mode)[2], ((int*)mode)[3]);
    }

    /// <summary>
    /// The primary display's refresh rate, or null when it is unknown.
    /// SDL_DisplayMode.refresh_rate is a float at offset 20, after w/h Int32
    /// at 8/12 and pixel_density at 16.
    /// </summary>
    public static unsafe float? RefreshRate()
    {
        uint display = SDL_GetPrimaryDisplay();
        if (display == 0) return null;
        var mode = SDL_GetDesktopDisplayMode(display);
        // A null mode yields 0 here, which then falls through to the null result below.
        float hz = mode == null ? 0 : *(float*)((byte*)mode + 20);
        return hz > 1 ? hz : null;   // 0 = unknown; anything below 1 Hz is not a panel
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [LibraryImport(LibraryName, EntryPoint = "SDL_SetWindowFullscreen")]
    public static partial bool SetWindowFullscreen(nint window,
        [MarshalAs(UnmanagedType.U1)] bool fullscreen);

    /// <summary>
    /// ev is pinned because an out argument may refer to a field of a heap object; false means the
    /// event queue was empty, so callers loop until it returns false.
    /// </summary>
    public static unsafe bool PollEvent(out Event ev)
    {
        fixed (Event* p = &ev) return SDL_PollEvent(p) != 0;
    }
    [DllImport(LibraryName, EntryPoint = "SDL_PollEvent")]
    static unsafe extern byte SDL_PollEvent(Event* ev);

    /// <summary>SDL's preference directory; the native string is freed after copying.</summary>
    public static unsafe string? GetPrefPath(string? organization, string? application)
    {
        // The strings are marshalled as UTF-8 and nulls pass through as null pointers; a null
        // result means SDL could not produce a directory.
        byte* path = SDL_GetPrefPath(organization, application);
        if (path == null) return null;
        string? result = Marshal.PtrToStringUTF8((IntPtr)path);
        // The buffer was allocated by SDL and is released only after the managed copy is made.
        SDL_free(path);
        return result;
    }
    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial byte* SDL_GetPrefPath(string? org, string? app);
    [LibraryImport(LibraryName, EntryPoint = "SDL_free")]
    private static unsafe partial void SDL_free(void* memory);

    [LibraryImport(LibraryName, EntryPoint = "SDL_Quit")]
    public static partial void Quit();

    [LibraryImport(LibraryName, EntryPoint = "SDL_DestroyRenderer")]
    public static partial void DestroyRenderer(IntPtr renderer);

    /// <summary>
    /// A zero handle means creation failed; streaming textures here pair with UpdateTexture.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "SDL_CreateTexture")]
    public static partial IntPtr CreateTexture(
        IntPtr renderer, uint format, int access, int width, int height);
    [LibraryImport(LibraryName, EntryPoint = "SDL_DestroyTexture")]
    public static partial void DestroyTexture(IntPtr texture);

    [LibraryImport(LibraryName, EntryPoint = "SDL_Init")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool Init(InitFlags flags);

    [LibraryImport(LibraryName, EntryPoint = "SDL_SetAppMetadata", StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool SetAppMetadata(string? name, string? version, string? identifier);

    [LibraryImport(LibraryName, EntryPoint = "SDL_StartTextInput")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool StartTextInput(IntPtr window);

    [LibraryImport(LibraryName, EntryPoint = "SDL_StopTextInput")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool StopTextInput(IntPtr window);

    /// <summary>
    /// ev.Text points at a UTF-8 string in a text input event; copying it lets the text outlive the
    /// event, and a null pointer gives an empty string.
    /// </summary>
    public static string TextOf(in Event ev) => Marshal.PtrToStringUTF8(ev.Text) ?? "";

    /// <summary>
    /// The default zero window shows the box without a parent window.
    /// </summary>
    public static bool ShowError(string title, string message, IntPtr window = default)
        => SDL_ShowSimpleMessageBox(MessageBoxError, title, message, window);

    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool SDL_ShowSimpleMessageBox(uint flags, string title, string message, IntPtr window);

    [LibraryImport(LibraryName, EntryPoint = "SDL_HideCursor")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool HideCursor();

    [DllImport(LibraryName, EntryPoint = "SDL_CreateRenderer")]
    static unsafe extern IntPtr SDL_CreateRenderer(IntPtr window, byte* name);
    /// <summary>
    /// A null name lets SDL choose the rendering driver itself.
    /// </summary>
    public static unsafe IntPtr CreateRenderer(IntPtr window) => SDL_CreateRenderer(window, null);

    [LibraryImport(LibraryName, EntryPoint = "SDL_SetRenderLogicalPresentation")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool SetRenderLogicalPresentation(IntPtr renderer, int width, int height, int mode);

    [LibraryImport(LibraryName, EntryPoint = "SDL_SetTextureScaleMode")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool SetTextureScaleMode(IntPtr texture, int mode);

    [DllImport(LibraryName, EntryPoint = "SDL_UpdateTexture")]
    static unsafe extern byte SDL_UpdateTexture(IntPtr texture, void* rect, byte* pixels, int pitch);
    /// <summary>
    /// A null rect updates the whole texture, so pixels must hold height rows of pitch bytes; a
    /// 320-pixel-wide RGBA texture has a pitch of 1280.
    /// </summary>
    public static unsafe bool UpdateTexture(IntPtr texture, ReadOnlySpan<byte> pixels, int pitch)
    {
        fixed (byte* p = &pixels.GetPinnableReference())
        {
            return SDL_UpdateTexture(texture, null, p, pitch) != 0;
        }
    }

    [LibraryImport(LibraryName, EntryPoint = "SDL_SetRenderDrawColor")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool SetRenderDrawColor(IntPtr renderer, byte r, byte g, byte b, byte a);

    [LibraryImport(LibraryName, EntryPoint = "SDL_RenderClear")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool RenderClear(IntPtr renderer);

    [DllImport(LibraryName, EntryPoint = "SDL_RenderTexture")]
    static unsafe extern byte SDL_RenderTexture(IntPtr renderer, IntPtr texture, void* source, void* destination);
    /// <summary>
    /// Null source and destination draw the whole texture over the whole render target.
    /// </summary>
    public static unsafe bool RenderTexture(IntPtr renderer, IntPtr texture)
        => SDL_RenderTexture(renderer, texture, null, null) != 0;
    public static unsafe bool RenderTexture(IntPtr renderer, IntPtr texture,
        float x, float y, float width, float height)
    {
        // Four floats in SDL_FRect order x, y, w, h; the stack buffer lives only for this call,
        // which is as long as SDL needs it.
        var d = stackalloc float[4] { x, y, width, height };
        return SDL_RenderTexture(renderer, texture, null, d) != 0;
    }

    [DllImport(LibraryName, EntryPoint = "SDL_GetRenderOutputSize")]
    static unsafe extern byte SDL_GetRenderOutputSize(IntPtr renderer, int* width, int* height);
    /// <summary>
    /// Reports the output size in pixels, independent of any logical presentation size.
    /// </summary>
    public static unsafe (int W, int H) RenderOutputSize(IntPtr renderer)
    { int w, h; SDL_GetRenderOutputSize(renderer, &w, &h); return (w, h); }

    [LibraryImport(LibraryName, EntryPoint = "SDL_SetTextureBlendMode")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool SetTextureBlendMode(IntPtr texture, uint mode);

    /// <summary>
    /// The vsync value is an interval: 1 waits for every refresh and 0 turns syncing off.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "SDL_SetRenderVSync")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool SetRenderVSync(IntPtr renderer, int vsync);

    [LibraryImport(LibraryName, EntryPoint = "SDL_RenderPresent")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool RenderPresent(IntPtr renderer);

    [LibraryImport(LibraryName, EntryPoint = "SDL_Delay")]
    public static partial void Delay(uint milliseconds);

    [LibraryImport(LibraryName, EntryPoint = "SDL_GetTicks")]
    public static partial ulong GetTicks();

    /// <summary>
    /// GetTicksNs and DelayPrecise work in nanoseconds while Delay and GetTicks use milliseconds,
    /// so mixing the pairs is off by a factor of 1,000,000.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "SDL_GetTicksNS")]
    public static partial ulong GetTicksNs();

    [LibraryImport(LibraryName, EntryPoint = "SDL_DelayPrecise")]
    public static partial void DelayPrecise(ulong nanoseconds);

    /// <summary>
    /// A zero handle means the window could not be created.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "SDL_CreateWindow", StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr CreateWindow(string title, int width, int height, WindowFlags flags);

    [LibraryImport(LibraryName, EntryPoint = "SDL_DestroyWindow")]
    public static partial void DestroyWindow(IntPtr window);

    [LibraryImport(LibraryName, EntryPoint = "SDL_GetWindowFlags")]
    public static partial ulong GetWindowFlags(IntPtr window);

    // With logical presentation a window point must pass through the
    // renderer's own mapping before it means anything as a render coordinate.
    [DllImport(LibraryName, EntryPoint = "SDL_RenderCoordinatesFromWindow")]
    static unsafe extern byte SDL_RenderCoordinatesFromWindow(
        IntPtr renderer, float windowX, float windowY, float* x, float* y);
    /// <summary>
    /// Maps a window-space point, such as a mouse position, into the renderer's logical
    /// coordinates.
    /// </summary>
    public static unsafe (float X, float Y) RenderCoordinatesFromWindow(
        IntPtr renderer, float windowX, float windowY)
    { float x, y; SDL_RenderCoordinatesFromWindow(renderer, windowX, windowY, &x, &y);
      return (x, y); }

    [DllImport(LibraryName, EntryPoint = "SDL_CreateSurfaceFrom")]
    static unsafe extern IntPtr SDL_CreateSurfaceFrom(
        int width, int height, uint format, void* pixels, int pitch);
    [DllImport(LibraryName, EntryPoint = "SDL_DestroySurface")]
    static extern void SDL_DestroySurface(IntPtr surface);
    [LibraryImport(LibraryName, EntryPoint = "SDL_SetWindowIcon")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool SDL_SetWindowIcon(IntPtr window, IntPtr surface);

    /// <summary>
    /// Sets the window icon from RGBA pixels, tightly packed.
    /// </summary>
    public static unsafe bool SetWindowIcon(
        IntPtr window, int width, int height, byte[] rgba)
    {
        // Guards the native read: a 32 by 32 icon needs at least 32 * 32 * 4 = 4096 bytes.
        if (rgba.Length < width * height * 4) return false;
        // The surface wraps the pinned array without its own copy, so it is created, used and
        // destroyed entirely inside the fixed block.
        fixed (byte* p = rgba)
        {
            var surface = SDL_CreateSurfaceFrom(width, height,
                Sdl.PixelFormatRgba32, p, width * 4);
            if (surface == IntPtr.Zero) return false;
            bool ok = SDL_SetWindowIcon(window, surface);
            SDL_DestroySurface(surface);   // SDL copies the icon
            return ok;
        }
    }

    /// <summary>
    /// Window position and size, and the usable bounds of every display.
    /// </summary>
    public static unsafe (int X, int Y)? WindowPosition(IntPtr window)
    {
        int x, y;
        // Null when SDL cannot report the position; WindowSize below follows the same rule.
        return SDL_GetWindowPosition(window, &x, &y) ? (x, y) : null;
    }
    public static unsafe (int W, int H)? WindowSize(IntPtr window)
    {
        int w, h;
        return SDL_GetWindowSize(window, &w, &h) ? (w, h) : null;
    }
    /// <summary>
    /// Usable bounds leave out areas the system reserves, and displays whose bounds cannot be read
    /// are skipped, so the list can be shorter than the display count.
    /// </summary>
    public static unsafe IReadOnlyList<(int X, int Y, int W, int H)> DisplayAreas()
    {
        int count;
        var displays = SDL_GetDisplays(&count);
        // If SDL cannot list the displays the result is empty rather than null.
        if (displays == null) return Array.Empty<(int, int, int, int)>();
        var found = new List<(int, int, int, int)>();
        for (int i = 0; i < count; i++)
        {
            SdlRect rect;
            if (SDL_GetDisplayUsableBounds(displays[i], &rect)) found.Add((rect.X, rect.Y, rect.W, rect.H));
        }
        // The id array was allocated by SDL and is freed only after every entry has been read.
        SDL_free(displays);
        return found;
    }
    /// <summary>
    /// Fills count with the number of display ids in the returned array.
    /// </summary>
    [LibraryImport(LibraryName)]
    private static unsafe partial uint* SDL_GetDisplays(int* count);
    [LibraryImport(LibraryName, EntryPoint = "SDL_SetWindowPosition")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool SetWindowPosition(IntPtr window, int x, int y);
    [LibraryImport(LibraryName, EntryPoint = "SDL_SetWindowSize")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool SetWindowSize(IntPtr window, int width, int height);
    [LibraryImport(LibraryName, EntryPoint = "SDL_MaximizeWindow")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool MaximizeWindow(IntPtr window);
    [LibraryImport(LibraryName, EntryPoint = "SDL_ShowWindow")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool ShowWindow(IntPtr window);
    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static unsafe partial bool SDL_GetWindowPosition(IntPtr window, int* x, int* y);
    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static unsafe partial bool SDL_GetWindowSize(IntPtr window, int* w, int* h);
    [LibraryImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static unsafe partial bool SDL_GetDisplayUsableBounds(uint display, SdlRect* rect);
}
