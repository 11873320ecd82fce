namespace NorlaTo.Models;

/// <summary>The file format a screenshot is saved in, as the save prompt offers it.</summary>
public enum ImageFormat { Png, Jpeg }
