using Diskaroo.Models;

namespace Diskaroo.Services;

/// <summary>
/// Which files a duplicate scan looks at: only these categories (null = all), and whether files
/// of the System category and files under system folders are left out.
/// </summary>
public sealed record DuplicateFilter(IReadOnlySet<FileCategory>? Categories, bool ExcludeSystemFiles);
