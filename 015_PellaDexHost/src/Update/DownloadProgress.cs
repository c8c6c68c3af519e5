namespace PellaDex.Host.Update;

/// <summary>Tells the whole percent of a download as it moves, once for each new percent.</summary>
internal sealed class DownloadProgress(Action<int> percent)
{
    private int _last = -1;

    public void Report(long done, long total)
    {
        int now = total <= 0 ? 0 : (int)Math.Clamp(done * 100 / total, 0, 100);
        if (now == _last)
            return;
        _last = now;
        percent(now);
    }
}
