using PellaDex.Audio;
using PellaDex.Media.Video;
using PellaDex.Render;
using PellaDex.Sdl;

namespace PellaDex.Host;

/// <summary>
/// Runs a whole FLC across the screen, feeding its sound to the mixer.
/// </summary>
internal static class MoviePlayer
{
    /// <returns><see langword="false"/> when the window was closed; otherwise it has run to the end or been skipped (true).</returns>
    public static bool Play(PellaDex.Render.Screen screen, string path, Mixer mixer, AudioOutput? audio)
    {
        // A missing movie counts as played (true); only a closed window gives false.
        if (!File.Exists(path))
        {
            Console.Error.WriteLine($"Movie not found: {path}");
            return true;
        }

        using var movie = Open(path);
        if (movie is null)
            return true;
        Event e = default;
        ulong epoch = Sdl.Sdl.GetTicks();

        while (movie.Next() is { } part)
        {
            if (part is AudioChunk a)
            {
                // Without an audio output the movie's sound is dropped, not queued.
                if (audio is not null)
                {
                    mixer.QueueMovie(a.Samples, a.SampleRate, a.Channels);
                }

                continue;
            }

            if (part is not VideoFrame frame)
            {
                continue;
            }

            audio?.Pump(mixer);
            while (Sdl.Sdl.PollEvent(out e))
            {
                switch (e.Type)
                {
                    case EventType.Quit or EventType.WindowCloseRequested:
                        // Sound already queued is cleared so it does not play on after the movie
                        // stops.
                        mixer.ClearMovie();
                        return false;
                    case EventType.KeyDown or EventType.MouseButtonDown:
                        mixer.ClearMovie();
                        return true;
                }
            }

            // frame.Time is in seconds from the start; a frame at 2.5 is due 2500 ms after epoch.
            // A late frame is shown at once, never skipped.
            ulong due = epoch + (ulong)(frame.Time * 1000);
            ulong now = Sdl.Sdl.GetTicks();
            if (due > now)
            {
                Sdl.Sdl.Delay((uint)(due - now));
                audio?.Pump(mixer);
            }

            screen.PresentRgba(frame.Rgba, frame.Width, frame.Height);
        }

        return true;
    }

    /// <summary>The movie's decoder, or null without ffmpeg's libraries at the majors it was
    /// built for: the game goes on without movies, as it does for a missing one.</summary>
    static MovieDecoder? Open(string path)
    {
        try
        {
            return new MovieDecoder(path);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            Console.Error.WriteLine($"Movie not played, ffmpeg's libraries are missing ({error.Message}): {path}");
            return null;
        }
    }
}
