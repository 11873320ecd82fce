using TaldaTo;

namespace Diskaroo.Services;

/// <summary>
/// Listed in rising severity.
/// </summary>
public enum LanvabexLogLevel { Debug, Info, Warn, Error }
