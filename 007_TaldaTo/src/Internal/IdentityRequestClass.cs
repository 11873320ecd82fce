using System.Net.Http.Headers;
using System.Text.Json;

namespace TaldaTo.Internal;

/// <summary>
/// Values come from declaration order starting at 0, so inserting or reordering members shifts
/// every later number.
/// </summary>
internal enum IdentityRequestClass : int
{
    Steady,        // one POST + response-read
    Confirmation,  // one sign-in context per consent window (reserved; behavior-neutral)
    ActivationPoll,// one POST per poll
    AuthRecovery,  // one POST per consent window
    Telemetry,     // one POST / response-read
}
