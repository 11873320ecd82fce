/*
 * Three share stages, numbered 0 to 2: saving, uploading, making a link.
 */
namespace NorlaTo.Services;

public enum EditorShareStage
{
    Saving = 0,
    Uploading = 1,
    MakingLink = 2,
}
