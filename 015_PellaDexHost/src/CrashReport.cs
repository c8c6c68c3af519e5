namespace PellaDex.Host;

/// <summary>The crash reporting and the console log for the modern launcher.</summary>
/// <remarks>
/// Installed before the game comes up, so the console output goes to pelladex.log as well and
/// an unhandled exception anywhere after that is reported.
/// </remarks>
internal static partial class CrashReport
{
    public const string CrashFile = "crash.log";
    public const string LogFile = "pelladex.log";

    /// <summary>The install's folder, for Report.</summary>
    static string? _folder;

    /// <summary>The once-only guard for Report.</summary>
    static int _reported;

    public static void Install(string folder)
    {
        _folder = folder;
        // With no folder the console is not copied to a log, but crashes are still reported.
        if (folder is not null)
            try
            {
                // One writer for both streams, so their lines do not tear each other's.
                var log = new StreamWriter(Path.Combine(folder, LogFile), append: false) { AutoFlush = true };
                Console.SetOut(new TeeWriter(Console.Out, log));
                Console.SetError(new TeeWriter(Console.Error, log));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        // ExceptionObject need not be an Exception; in that case Report gets null.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception);
    }

    static readonly object _gate = new();

    /// <summary>Write a crash.log.</summary>
    public static void Report(Exception? error) => Report(error, true);

    /// <summary>Reset the once-only guard, from the tests.</summary>
    internal static void ResetForTests(string? folder)
    {
        _folder = folder;
        // Clearing the guard lets the next Report write again.
        _reported = 0;
    }
}
