namespace NorlaTo.Services.Account;

/// <summary>
/// Builds the account object without making startup conditional on the identity service.
/// The build runs in the background and is retried until it succeeds.
/// Callers await the one shared task, so only one account service is ever created.
/// </summary>
internal sealed class AccountBootstrap
{
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly Func<CancellationToken, Task<TaldaToService>> _create;
    private readonly TaskCompletionSource<TaldaToService> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _building;
    private int _retryRequested;
    private CancellationTokenSource? _retryWait;

    public AccountBootstrap(Func<CancellationToken, Task<TaldaToService>> create)
    {
        _create = create ?? throw new ArgumentNullException(nameof(create));
    }

    public Task<TaldaToService> Ready => _ready.Task;

    public bool IsReady => _ready.Task.IsCompletedSuccessfully;

    public Exception? LastFailure { get; private set; }

    public event Action<Exception>? BuildFailed;

    public void Start()
    {
        // The flag ensures only one build loop runs at a time.
        if (IsReady || Interlocked.CompareExchange(ref _building, 1, 0) != 0) return;
        _ = Task.Run(BuildLoopAsync);
    }

    public void RetryNow()
    {
        if (IsReady) return;
        Interlocked.Exchange(ref _retryRequested, 1);
        try
        {
            // The wait handle can be disposed between the read and Cancel; that race is swallowed
            // and the flag still forces an immediate retry.
            _retryWait?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        // Start restarts the loop if it has already exited without success.
        Start();
    }

    private async Task BuildLoopAsync()
    {
        try
        {
            while (!IsReady)
            {
                try
                {
                    // CancellationToken.None is passed because the build is meant to run until it
                    // succeeds.
                    var service = await _create(CancellationToken.None).ConfigureAwait(false);
                    LastFailure = null;
                    _ready.TrySetResult(service);
                    return;
                }
                catch (Exception error)
                {
                    LastFailure = error;
                    Utilities.Log.Warn($"Account service could not start yet: {error.Message}", "startup");
                    // A throwing subscriber must not end the retry loop.
                    try { BuildFailed?.Invoke(error); }
                    catch { }
                }

                if (Interlocked.Exchange(ref _retryRequested, 0) == 1)
                    continue;

                using var wait = new CancellationTokenSource();
                _retryWait = wait;
                try
                {
                    // A retry can be requested between the failed build above and the assignment of _retryWait.
                    // Recheck after publishing the cancellation handle so that such a request cannot be lost.
                    if (Interlocked.Exchange(ref _retryRequested, 0) == 1)
                        continue;
                    await Task.Delay(RetryDelay, wait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    continue;
                }
                finally
                {
                    _retryWait = null;
                    // A request that arrives during the delay is consumed here, because the
                    // cancelled delay already causes the immediate retry.
                    Interlocked.Exchange(ref _retryRequested, 0);
                }
            }
        }
        finally
        {
            // Clearing the flag lets a later Start begin a new loop.
            Interlocked.Exchange(ref _building, 0);
        }
    }
}
