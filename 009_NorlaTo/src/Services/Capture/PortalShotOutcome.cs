/*
 * Five results of a portal screenshot request, with Ok as zero.
 */
namespace NorlaTo.Services.Capture;

enum PortalShotOutcome
{
    Ok = 0,
    NotOffered = 1,
    Cancelled = 2,
    Refused = 3,
    Failed = 4,
}
