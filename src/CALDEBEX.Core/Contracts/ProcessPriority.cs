namespace CALDEBEX.Core.Contracts;

/// <summary>Scheduling priority a process can be switched to, ascending.</summary>
public enum ProcessPriority
{
    /// <summary>
    /// Declared from lowest to highest, so comparisons on the underlying value follow that order.
    /// </summary>
    Idle,
    BelowNormal,
    Normal,
    AboveNormal,
    High,
    Realtime,
}
