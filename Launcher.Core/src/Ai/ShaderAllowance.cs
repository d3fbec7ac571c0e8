namespace Launcher.Core.Ai;

/// <summary>
/// What level of shaders the launcher / client is permitted to run on this device.
/// </summary>
public enum ShaderAllowance
{
    /// <summary>
    /// Values rise with permission, so comparisons by number order levels; zero is the default when
    /// unset.
    /// </summary>
    None = 0,
    Light = 1,
    Full = 2,
}
