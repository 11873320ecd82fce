namespace TaldaTo.Offer;

/// <summary>
/// Buys one card: opens a checkout session for its store product through the manager, hands the checkout URL to the
/// app's opener, then waits for the purchase to activate the app's pro entitlement. Only an activation the service
/// confirms reads as Purchased; a wait that runs out (or that the caller leaves) is Pending.
/// </summary>
public sealed class OfferPurchaseRunner
{
    private readonly TaldaToManager manager;
    private readonly Func<Uri, CancellationToken, Task> openUrl;

    public OfferPurchaseRunner(TaldaToManager manager, Func<Uri, CancellationToken, Task> openUrl)
    {
        this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
        this.openUrl = openUrl ?? throw new ArgumentNullException(nameof(openUrl));
    }

    /// <summary>The checkout page was handed to the opener; the activation wait begins.</summary>
    public event EventHandler? CheckoutOpened;

    /// <summary>How long the activation is waited for once the checkout is open.</summary>
    internal TimeSpan ActivationWait { get; init; } = TimeSpan.FromMinutes(2);

    public async Task<OfferPurchaseOutcome> RunAsync(ResolvedOfferCard card, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(card);
        string? url;
        try
        {
            url = await manager.OpenCheckoutAsync(new PaddlePlan { Plan = card.Product.StoreId }, ct).ConfigureAwait(false);
        }
        catch (LanvabexApiException e) when (e.StatusCode is 404 or 409 or 422)
        {
            return new OfferPurchaseOutcome.Failed(OfferPurchaseFailure.NotAvailable);
        }
        catch (Exception e) when (e is LanvabexApiException or InvalidOperationException)
        {
            return new OfferPurchaseOutcome.Failed(OfferPurchaseFailure.StoreError);
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var checkout))
            return new OfferPurchaseOutcome.Failed(OfferPurchaseFailure.NotAvailable);
        try
        {
            await openUrl(checkout, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new OfferPurchaseOutcome.Failed(OfferPurchaseFailure.StoreError);
        }
        CheckoutOpened?.Invoke(this, EventArgs.Empty);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(ActivationWait);
        return await manager.WaitForActivationAsync(manager.ProLookupKey, wait.Token).ConfigureAwait(false)
            ? new OfferPurchaseOutcome.Purchased()
            : new OfferPurchaseOutcome.Pending();
    }
}
