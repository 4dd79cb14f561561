using Alrara.Display.Capture;

namespace Alrara.Display;

public sealed partial class DisplayModule
{
    /// <summary>Once a second while the pipeline runs: telemetry for the UI and the PC-locked flag for
    /// the tablet.</summary>
    private async Task StatsLoopAsync(Session s, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(1000, ct).ConfigureAwait(false);
                if (s.Capture?.Stats is { } st) s.LastStats = st;
                lock (s.AckDelays)
                {
                    // The median ignores an ack that sat behind a retransmit; no acks keeps the last value.
                    if (s.AckDelays.Count > 0)
                    {
                        s.AckDelays.Sort();
                        s.DelayMs = (int)Math.Round(s.AckDelays[s.AckDelays.Count / 2]);
                        s.AckDelays.Clear();
                    }
                }
                bool locked = SessionLock.IsLocked();
                if (locked != s.PcLocked)
                {
                    s.PcLocked = locked;
                    await SendStateAsync(s).ConfigureAwait(false);
                }
                Changed?.Invoke();
            }
        }
        catch (OperationCanceledException) { }
    }
}
