namespace NorlaTo.Onboarding;

/// <summary>
/// Whether the expiry chooser's own controls should be disabled. This is NorlaTo's
/// moneySurfaceBusy decision made testable.
///
/// <para>The viewmodel's busy flag and the chooser's own extend are NOT the same state: while an
/// extend is in flight the viewmodel may already report not busy, and flattening that to false
/// would re-enable the controls before the extend has answered. So while the extend is in flight
/// nothing is derived here at all.</para>
/// </summary>
internal static class MoneySurfaceBusy
{
    /// <summary>Null when the chooser's own extend is in flight — lift nothing; otherwise the
    /// viewmodel's busy state.</summary>
    public static bool? ForExpiryChooser(bool viewModelBusy, bool extendInFlight)
        => extendInFlight ? (bool?)null : viewModelBusy;
}
