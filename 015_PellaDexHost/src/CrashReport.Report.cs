namespace PellaDex.Host;

internal static partial class CrashReport
{
    /// <summary>Write crash.log once, and tell the player where it is: on the console, and in a
    /// message box when <paramref name="box"/> is set.</summary>
    public static void Report(Exception? error, bool box)
    {
        if (Interlocked.Exchange(ref _reported, 1) != 0)
            return;
        lock (_gate)
        {
            var where = Strings.CrashNoLog;
            if (_folder is not null)
                try
                {
                    var path = Path.Combine(_folder, CrashFile);
                    File.WriteAllText(path, $"{DateTime.Now:u}\n{error?.ToString() ?? Strings.CrashUnknown}\n");
                    where = path;
                }
                catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
            var message = string.Format(Strings.CrashMessage, error?.Message ?? Strings.CrashUnknown, where);
            Console.Error.WriteLine(message);
            if (box)
                Sdl.Sdl.ShowError(Strings.CrashTitle, message);
        }
    }
}
