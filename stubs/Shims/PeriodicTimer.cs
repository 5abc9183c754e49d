// Stand-in for System.Threading.PeriodicTimer (.NET 6), which net48 lacks: ticks every period,
// counted from its creation; a wait ends false once the timer is disposed.
namespace System.Threading;

internal sealed class PeriodicTimer : IDisposable
{
    private readonly TimeSpan _period;
    private readonly CancellationTokenSource _disposed = new();
    private DateTime _nextTickUtc;

    public PeriodicTimer(TimeSpan period)
    {
        _period = period;
        _nextTickUtc = DateTime.UtcNow + period;
    }

    public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
        var delay = _nextTickUtc - DateTime.UtcNow;
        try
        {
            if (delay > TimeSpan.Zero) await Task.Delay(delay, linked.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        _nextTickUtc = DateTime.UtcNow + _period;
        return !_disposed.IsCancellationRequested;
    }

    public void Dispose() => _disposed.Cancel();
}
