using System.Threading;

namespace SelsaTor.Services;

/// <summary>
/// Hands out one status refresh at a time: a newer request makes the older one stale and cancels
/// it, so a slow answer never overwrites a newer one.
/// </summary>
public sealed class ServerStatusRefreshCoordinator : IDisposable
{
    private readonly object _sync = new();
    private Request? _current;

    public Request Begin()
    {
        lock (_sync)
        {
            _current?.Cancel();
            _current = new Request(this);
            return _current;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _current?.Cancel();
            _current = null;
        }
    }

    public sealed class Request
    {
        private readonly ServerStatusRefreshCoordinator _owner;
        private readonly CancellationTokenSource _cancellation = new();

        internal Request(ServerStatusRefreshCoordinator owner)
        {
            _owner = owner;
            Token = _cancellation.Token;
        }

        public CancellationToken Token { get; }

        public bool IsCurrent
        {
            get { lock (_owner._sync) return ReferenceEquals(_owner._current, this) && !Token.IsCancellationRequested; }
        }

        internal void Cancel()
        {
            _cancellation.Cancel();
            _cancellation.Dispose();
        }
    }
}
