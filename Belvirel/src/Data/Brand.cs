namespace Belvirel.Data;

/// <summary>The product's name and version as the windows, the about box and backups show them.</summary>
public static class Brand
{
    /// <summary>The assembly's version as major.minor.build, e.g. 1.0.0.</summary>
    public static string Version { get; } = typeof(Brand).Assembly.GetName().Version!.ToString(3);

    /// <summary>The short product name, the caption of message boxes.</summary>
    public const string Name = "CyneDex";

    /// <summary>The main window's title.</summary>
    public const string FullTitle = "CyneDex Laboratory Management Software";
}
