/*
 * Five results of binding through the portal, including bound with no keys.
 */
namespace NorlaTo.Services.Shortcuts;

enum PortalBindOutcome
{
    Bound = 0,
    BoundWithoutKeys = 1,
    NotOffered = 2,
    Declined = 3,
    Failed = 4,
}
