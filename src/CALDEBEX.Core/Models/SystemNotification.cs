using System.Text.Json.Serialization;

namespace CALDEBEX.Core.Models;

public sealed class SystemNotification
{
    public string Type { get; set; } = "notification";
    public string Id { get; set; } = string.Empty;
    public string Timestamp { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Img { get; set; } = string.Empty;
    public string Priority { get; set; } = "normal";

    /// <summary>
    /// Read state is not serialized with the notification; read ids are stored apart in
    /// NotificationReadState.
    /// </summary>
    [JsonIgnore]
    public bool IsUnread { get; set; }

    /// <summary>
    /// A timestamp that fails to parse becomes MinValue, which the display text then treats as
    /// missing.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset TimestampUtc =>
        DateTimeOffset.TryParse(Timestamp, out var dto) ? dto : DateTimeOffset.MinValue;

    [JsonIgnore]
    public string DisplayTimestamp =>
        TimestampUtc == DateTimeOffset.MinValue
            ? "Fecha no disponible"
            : TimestampUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Priority is trimmed and lowercased before matching, so " HIGH " is treated as "high"; blank
    /// means normal.
    /// </summary>
    [JsonIgnore]
    public string PriorityNormalized =>
        string.IsNullOrWhiteSpace(Priority) ? "normal" : Priority.Trim().ToLowerInvariant();

    /// <summary>
    /// Both "down" and "low" count as low, and any unknown value falls to the general label.
    /// </summary>
    [JsonIgnore]
    public string PriorityLabel =>
        PriorityNormalized switch
        {
            "high" => "Prioritaria",
            "down" or "low" => "Baja",
            _ => "General"
        };

    [JsonIgnore]
    public bool HasUrl => !string.IsNullOrWhiteSpace(Url);

    [JsonIgnore]
    public bool HasImage => !string.IsNullOrWhiteSpace(Img);

    [JsonIgnore]
    public bool HasNoImage => !HasImage;

    [JsonIgnore]
    public string ActionLabel => !HasUrl ? "Sin enlace" : "Abrir enlace";
}

public sealed class NotificationReadState
{
    public List<string> ReadIds { get; set; } = new();
}
