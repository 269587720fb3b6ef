using WelneLix.Core.Protocols;

namespace WelneLix.Core.Transfers;

/// <summary>
/// The connections of one site for the queue: at most maxConnections sessions at once, idle ones
/// reused, broken ones dropped.
/// </summary>
public sealed class TransferTarget : IAsyncDisposable
{
    private readonly IProtocolProvider _provider;
    private readonly ConnectRequest _request;
    private readonly ISessionCallbacks _callbacks;
    private readonly SemaphoreSlim _slots;
    private readonly object _gate = new();
    private readonly Stack<IRemoteSession> _idle = new();
    private readonly List<IRemoteSession> _open = new();

    public TransferTarget(IProtocolProvider provider, ConnectRequest request, ISessionCallbacks callbacks, int maxConnections)
    {
        _provider = provider;
        _request = request;
        _callbacks = callbacks;
        _slots = new SemaphoreSlim(Math.Max(1, maxConnections));
    }

    public string Label => _request.Site.Name;
    public Guid SiteId => _request.Site.Id;

    /// <summary>Waits for a free slot, then hands out an idle connected session or a new one.</summary>
    public async Task<Lease> RentAsync(CancellationToken ct)
    {
        await _slots.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            while (true)
            {
                IRemoteSession? idle;
                lock (_gate) _idle.TryPop(out idle);
                if (idle is null) break;
                if (idle.IsConnected) return new Lease(this, idle);
                await CloseAsync(idle).ConfigureAwait(false);
            }
            var session = _provider.CreateSession(_request, _callbacks);
            lock (_gate) _open.Add(session);
            try { await session.ConnectAsync(ct).ConfigureAwait(false); }
            catch { await CloseAsync(session).ConfigureAwait(false); throw; }
            return new Lease(this, session);
        }
        catch
        {
            _slots.Release();
            throw;
        }
    }

    private void Return(IRemoteSession session, bool broken)
    {
        if (broken || !session.IsConnected) _ = CloseAsync(session);
        else lock (_gate) _idle.Push(session);
        _slots.Release();
    }

    private async Task CloseAsync(IRemoteSession session)
    {
        lock (_gate) _open.Remove(session);
        // A session that fails to close is gone all the same.
        try { await session.DisposeAsync().ConfigureAwait(false); }
        catch { }
    }

    public async ValueTask DisposeAsync()
    {
        List<IRemoteSession> all;
        lock (_gate)
        {
            all = _open.ToList();
            _idle.Clear();
        }
        foreach (var s in all) await CloseAsync(s).ConfigureAwait(false);
    }

    /// <summary>One rented session. Disposing gives it back, or closes it when Broken.</summary>
    public sealed class Lease : IDisposable
    {
        private readonly TransferTarget _owner;
        private bool _returned;

        internal Lease(TransferTarget owner, IRemoteSession session)
        {
            _owner = owner;
            Session = session;
        }

        public IRemoteSession Session { get; }
        public bool Broken { get; set; }

        public void Dispose()
        {
            if (_returned) return;
            _returned = true;
            _owner.Return(Session, Broken);
        }
    }
}
