using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CALDEBEX.Core.Models;

/// <summary>
/// Times are kept in UTC and only turned into local time for display, so stored entries read the
/// same in any time zone.
/// </summary>
public sealed class AIUsageLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAtUtc { get; set; }
    public string Model { get; set; } = string.Empty;
    public string UserPrompt { get; set; } = string.Empty;
    public string AssistantResponse { get; set; } = string.Empty;
    /// <summary>
    /// The default status means the request is in progress; the color switch knows only the final
    /// states and falls back to blue for this or any other value.
    /// </summary>
    public string Status { get; set; } = "En curso";
    public string? ErrorMessage { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public int TotalTokens { get; set; }
    public double DurationMs { get; set; }
    public List<AIUsageActionEntry> ExecutedActions { get; set; } = new();

    [JsonIgnore]
    public string RequestedAtLocalDisplay => RequestedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");

    [JsonIgnore]
    public string DurationDisplay => DurationMs > 0 ? $"{DurationMs / 1000.0:F1}s" : "-";

    [JsonIgnore]
    public string StatusColorHex => Status switch
    {
        "Completada" => "#48BB78",
        "Cancelada" => "#ECC94B",
        "Error" => "#F56565",
        _ => "#4A90D9"
    };

    /// <summary>
    /// A blank response falls back to the error message, then to a fixed text when both are
    /// missing.
    /// </summary>
    [JsonIgnore]
    public string ResponseOrErrorDisplay => string.IsNullOrWhiteSpace(AssistantResponse)
        ? ErrorMessage ?? "Sin respuesta registrada."
        : AssistantResponse;

    [JsonIgnore]
    public string ExecutionSummary => ExecutedActions.Count == 0
        ? "Sin acciones ejecutadas."
        : $"{ExecutedActions.Count} accion(es) ejecutadas por la IA.";
}

public sealed class AIUsageActionEntry
{
    public DateTime ExecutedAtUtc { get; set; } = DateTime.UtcNow;
    public string Operation { get; set; } = string.Empty;
    public string ParametersJson { get; set; } = string.Empty;
    public string ResultMessage { get; set; } = string.Empty;
    public bool Success { get; set; }

    [JsonIgnore]
    public string ExecutedAtLocalDisplay => ExecutedAtUtc.ToLocalTime().ToString("HH:mm:ss");

    [JsonIgnore]
    public string StatusLabel => Success ? "OK" : "ERROR";

    [JsonIgnore]
    public string StatusColorHex => Success ? "#48BB78" : "#F56565";

    [JsonIgnore]
    public string ParametersSummary => string.IsNullOrWhiteSpace(ParametersJson) || ParametersJson == "{}"
        ? "Sin parametros."
        : ParametersJson;
}

public sealed class AIUsageLogDocument
{
    public List<AIUsageLogEntry> Entries { get; set; } = new();
}
