using System.Collections.Generic;

namespace CALDEBEX.Core.Models;

/// <summary>
/// Telemetry is on by default, while the AI chat is off unless set.
/// </summary>
public class AppConfig
{
    public bool DarkMode { get; set; } = false;
    public string? Language { get; set; }
    public List<string> ExcludedProcesses { get; set; } = new();
    public bool AiChatEnabled { get; set; }
    public bool TelemetryEnabled { get; set; } = true;
}
