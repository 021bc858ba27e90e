namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Which Windows startup mechanism an item comes from. The four registry-based locations
/// (<see cref="HkcuRun"/> etc.) are disableable in place; shortcuts in the Startup folder are
/// only readable (removal means deleting the .LNK file itself, which is reversible via recycle).
/// </summary>
public enum StartupItemLocation
{
    /// <summary>
    /// The HKLM locations below affect every user and need admin rights to change.
    /// </summary>
    HkcuRun,
    HkcuRunOnce,
    HklmRun,
    HklmRunOnce,
    /// <summary>
    /// Read-only in place; DisableRegistryItemAsync does not cover it.
    /// </summary>
    StartupFolder,
}
