namespace Launcher.Core.Platform;

/// <summary>Host operating system.</summary>
public enum HostOs
{
    Windows,
    Linux,
    MacOS,
}

/// <summary>Archive format a Java runtime ships in.</summary>
public enum JavaArchiveFormat
{
    /// <summary>
    /// Declaration order fixes the numeric values; reordering changes stored or compared values.
    /// </summary>
    Zip,
    TarGz,
}
