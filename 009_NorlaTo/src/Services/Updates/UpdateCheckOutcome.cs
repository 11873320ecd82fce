/*
 * Four results of an update check, with UpToDate as zero.
 */
namespace NorlaTo.Services.Updates;

enum UpdateCheckOutcome
{
    UpToDate = 0,
    FeedUpdate = 1,
    DownloadedUpdate = 2,
    Unknown = 3,
}
