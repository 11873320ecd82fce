namespace Diskaroo.ViewModels;

/// <summary>Which view the scan page shows.</summary>
public enum ViewMode
{
    Treemap,
    Sunburst,
    List,
    Duplicates,
}
