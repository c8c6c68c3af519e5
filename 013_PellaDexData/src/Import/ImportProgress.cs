namespace PellaDex.Data.Import;

// Places a step's progress within the whole import.
internal sealed class ScaledProgress(System.IProgress<ImportProgress>? whole, double start, double share) : System.IProgress<ImportProgress>
{
    public void Report(ImportProgress value)
    {
        if (whole is not { } progress)
        {
            return;
        }
        // With start 0.4 and share 0.2, a step at 0.5 reports 0.5. Clamping keeps a step inside
        // its slice.
        var scaled = value with { Fraction = start + share * System.Math.Clamp(value.Fraction, 0d, 1d) };
        progress.Report(scaled);
    }
}

// GOG's installer progress, placed within the whole import as the unpacking step.
internal sealed class UnpackProgress(System.IProgress<ImportProgress>? whole, double share) : System.IProgress<double>
{
    /// <summary>
    /// Unpacking fills the slice from 0 to share; the value is not clamped.
    /// </summary>
    public void Report(double value) => whole?.Report(new ImportProgress(share * value, "Unpacking GOG's installer"));
}
