using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Core.Storage;

namespace CALDEBEX.Tools.Windows;

/// <summary>
/// The whitelist every AI tool call passes: one policy per tool the dispatcher registers, the
/// parameter checks of each, and an append-only audit log whose records are chained by SHA-256.
/// </summary>
public sealed class ToolsPolicyEngine : IToolsPolicyEngine
{
    /// <summary>
    /// The prevHash of a log's first record. It is also used when the last record can't be read, so
    /// a damaged tail starts a new chain at that point.
    /// </summary>
    private const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>
    /// Names match case-insensitively. A name listed twice makes ToDictionary throw during type
    /// initialization, and every later use of this class then fails.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ToolPolicy> Catalog = new[]
    {
        // Cleaning
        Policy("clean_temp_files", ToolRiskLevel.Medium),
        Policy("clean_cache", ToolRiskLevel.Medium),
        Policy("clean_ai_cache", ToolRiskLevel.Medium),
        Policy("full_optimize", ToolRiskLevel.Medium),
        Policy("scan_threats", ToolRiskLevel.Low),
        Policy("empty_recycle_bin", ToolRiskLevel.Destructive),

        // System diagnostics
        Policy("get_system_health", ToolRiskLevel.Info),
        Policy("get_top_cpu_processes", ToolRiskLevel.Info, validator: ValidateTop),
        Policy("get_top_ram_processes", ToolRiskLevel.Info, validator: ValidateTop),
        Policy("get_disk_space", ToolRiskLevel.Info),
        Policy("get_disk_smart", ToolRiskLevel.Info),
        Policy("get_temperature", ToolRiskLevel.Info),
        Policy("get_uptime", ToolRiskLevel.Info),
        Policy("get_battery_report", ToolRiskLevel.Low),

        // Processes
        Policy("list_processes", ToolRiskLevel.Info, validator: ValidateTop),
        Policy("kill_process", ToolRiskLevel.High, validator: ValidatePid),
        Policy("set_process_priority", ToolRiskLevel.Medium, validator: ValidatePriority),
        Policy("suggest_processes_to_kill", ToolRiskLevel.Low),

        // Network, firewall and Defender
        Policy("list_open_ports", ToolRiskLevel.Info, validator: ValidateProtocol),
        Policy("list_active_connections", ToolRiskLevel.Info),
        Policy("get_firewall_status", ToolRiskLevel.Info),
        Policy("enable_firewall", ToolRiskLevel.Medium, admin: true),
        Policy("flush_dns", ToolRiskLevel.Medium),
        Policy("reset_network", ToolRiskLevel.High, admin: true),
        Policy("check_hosts_file", ToolRiskLevel.Low),
        Policy("run_defender_quick_scan", ToolRiskLevel.Low),
        Policy("run_defender_full_scan", ToolRiskLevel.Low),
        Policy("update_defender_signatures", ToolRiskLevel.Medium, admin: true),
        Policy("get_defender_status", ToolRiskLevel.Info),
        Policy("quarantine_file", ToolRiskLevel.High, validator: ValidateSafePath),
        Policy("scan_path_threats", ToolRiskLevel.Low, validator: ValidateOptionalPath),

        // Files
        Policy("list_largest_files", ToolRiskLevel.Low, validator: ValidatePathAndTop),
        Policy("find_duplicate_files", ToolRiskLevel.Low, validator: ValidateRequiredPath),
        Policy("organize_folder_by_extension", ToolRiskLevel.Medium, validator: ValidateOrganize),
        Policy("analyze_folder_size", ToolRiskLevel.Low, validator: ValidateRequiredPath),
        Policy("safe_delete_file", ToolRiskLevel.Medium, validator: ValidateSafePath),
        Policy("hash_file", ToolRiskLevel.Low, validator: ValidateRequiredPath),

        // Startup items, services, tasks, restore point, updates, event logs
        Policy("list_startup_items", ToolRiskLevel.Info),
        // HKLM locations need admin.
        Policy("disable_startup_item", ToolRiskLevel.High, admin: true, validator: ValidateStartupItem),
        Policy("list_services", ToolRiskLevel.Info, validator: ValidateOnlyRunning),
        Policy("stop_service", ToolRiskLevel.High, admin: true, validator: ValidateStopService),
        Policy("start_service", ToolRiskLevel.Medium, admin: true, validator: ValidateServiceName),
        Policy("list_scheduled_tasks", ToolRiskLevel.Info),
        Policy("create_restore_point", ToolRiskLevel.Medium, admin: true),
        Policy("check_windows_updates", ToolRiskLevel.Info),
        Policy("clean_event_logs", ToolRiskLevel.Destructive, admin: true),

        // Gaming mode and power plan
        Policy("enable_gamer_mode", ToolRiskLevel.Medium),
        Policy("disable_gamer_mode", ToolRiskLevel.Medium),
        Policy("set_power_plan", ToolRiskLevel.Medium, validator: ValidatePowerPlan),
    }.ToDictionary(p => p.Operation, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// OneOf matches these ignoring case and lists them as written in its refusal message.
    /// </summary>
    private static readonly string[] Protocols = ["TCP", "UDP"];
    private static readonly string[] StartupLocations = ["HkcuRun", "HkcuRunOnce", "HklmRun", "HklmRunOnce"];
    private static readonly string[] PowerPlans = ["high", "restore"];

    private readonly string _auditLogPath;
    private readonly SemaphoreSlim _logLock = new(1, 1);
    /// <summary>
    /// Null until the first write, which reads the file's last hash. After that, each record chains
    /// from this field alone. It is only touched while _logLock is held.
    /// </summary>
    private string? _lastHash;

    public ToolsPolicyEngine(string? auditLogPath = null)
    {
        _auditLogPath = auditLogPath ?? CALDEBEXStoragePaths.ToolAuditLogPath;
    }

    public IReadOnlyDictionary<string, ToolPolicy> GetCatalog() => Catalog;

    public Task<PolicyResult> ValidateAsync(
        string operation,
        IReadOnlyDictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        if (!Catalog.TryGetValue(operation, out var policy))
        {
            return Task.FromResult(new PolicyResult(false, $"Operación '{operation}' no permitida: no está en el catálogo de herramientas."));
        }

        // A null dictionary is read as empty, so validators refuse with a missing-parameter
        // message instead of throwing.
        parameters ??= new Dictionary<string, object>();
        // A validator returns null to accept or the first reason it finds. An operation with no
        // validator accepts any parameters.
        var reason = policy.ParamValidator?.Invoke(parameters);
        if (reason is not null)
        {
            return Task.FromResult(new PolicyResult(false, reason, Risk: policy.Risk));
        }

        // No user slider exists, so every catalogued risk is within the ceiling. Realtime priority
        // can starve the whole system, so that one call counts as High.
        var risk = policy.Risk;
        // policy.Operation is the catalog's spelling, so this matches however the caller cased the
        // tool name.
        if (policy.Operation == "set_process_priority"
            && string.Equals(Text(parameters, "priority"), nameof(ProcessPriority.Realtime), StringComparison.OrdinalIgnoreCase))
        {
            risk = ToolRiskLevel.High;
        }

        // Example: set_process_priority is Medium, but with priority "realtime" the result is risk
        // High and needs confirmation.
        return Task.FromResult(new PolicyResult(true, null, policy.RequiresConfirmation || risk >= ToolRiskLevel.High, risk));
    }

    public async Task LogActionAsync(
        string operation,
        IReadOnlyDictionary<string, object> parameters,
        bool success,
        CancellationToken cancellationToken = default)
    {
        // The time is taken before waiting on the lock, so records from concurrent calls may not
        // appear in time order.
        var entry = JsonSerializer.Serialize(new
        {
            time = DateTime.UtcNow.ToString("O"),
            operation,
            parameters = parameters ?? new Dictionary<string, object>(),
            success,
        });

        // The token is not passed on: the record is written whatever it says, since the tool may
        // already have run.
        await _logLock.WaitAsync();
        try
        {
            _lastHash ??= ReadLastHash();
            // Each record's hash covers the previous record's hash and its own entry text, so
            // editing any line breaks every hash after it.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_lastHash + entry)));
            // The entry text goes into the line unchanged, so the exact hashed text can be
            // recovered. A checker must hash prevHash plus that text, not a re-serialized copy.
            // Hashes are uppercase hex.
            var line = $"{{\"entry\":{entry},\"prevHash\":\"{_lastHash}\",\"hash\":\"{hash}\"}}\n";

            var folder = Path.GetDirectoryName(_auditLogPath);
            // A bare file name has no folder part and is written relative to the current
            // directory.
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // If the append throws, _lastHash is not advanced, so the next record still chains
            // from the last one written.
            await File.AppendAllTextAsync(_auditLogPath, line);
            _lastHash = hash;
        }
        finally
        {
            // Released in finally so that a failed write does not block every later log call.
            _logLock.Release();
        }
    }

    /// <summary>The hash of the log's last record, or the genesis hash for a new or unreadable log.</summary>
    private string ReadLastHash()
    {
        if (!File.Exists(_auditLogPath))
        {
            return GenesisHash;
        }

        // Reads the whole file. The blank line after the final newline is skipped.
        var last = File.ReadLines(_auditLogPath).LastOrDefault(l => !string.IsNullOrWhiteSpace(l));
        if (last is null)
        {
            return GenesisHash;
        }

        try
        {
            using var doc = JsonDocument.Parse(last);
            // A last line that is not an object, lacks "hash", or has a non-string hash throws one
            // of the caught exceptions and restarts the chain. A null hash also gives genesis.
            return doc.RootElement.GetProperty("hash").GetString() ?? GenesisHash;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return GenesisHash;
        }
    }

    /// <summary>
    /// Confirmation follows risk: every policy at High or above asks.
    /// </summary>
    private static ToolPolicy Policy(
        string operation,
        ToolRiskLevel risk,
        bool admin = false,
        Func<IReadOnlyDictionary<string, object>, string?>? validator = null) =>
        new(operation, risk, risk >= ToolRiskLevel.High, admin, validator);

    private static string? ValidateTop(IReadOnlyDictionary<string, object> p) => OptionalPositiveInteger(p, "top");

    private static string? ValidatePid(IReadOnlyDictionary<string, object> p)
    {
        if (!Has(p, "pid"))
        {
            return "Parámetro 'pid' requerido.";
        }

        // Examples: 1234, 1234.0 and "1234" are read as 1234. 12.5 or "abc" give null and are
        // refused.
        var pid = Integer(p, "pid");
        if (pid is null or <= 0)
        {
            return "El parámetro 'pid' debe ser un entero positivo.";
        }

        // 0 is the System Idle Process and 4 the System process.
        return pid == 4 ? $"El PID {pid} pertenece a un proceso del sistema y no se puede modificar." : null;
    }

    /// <summary>
    /// The pid is checked first, so only its reason is shown when both parameters are wrong.
    /// </summary>
    private static string? ValidatePriority(IReadOnlyDictionary<string, object> p) =>
        ValidatePid(p) ?? OneOf(p, "priority", Enum.GetNames<ProcessPriority>(), required: true);

    private static string? ValidateProtocol(IReadOnlyDictionary<string, object> p) => OneOf(p, "protocol", Protocols, required: false);

    /// <summary>Read-only tools need only a path.</summary>
    private static string? ValidateRequiredPath(IReadOnlyDictionary<string, object> p) => RequiredText(p, "path");

    /// <summary>Tools that change or move files also refuse protected system locations.</summary>
    private static string? ValidateSafePath(IReadOnlyDictionary<string, object> p)
    {
        var path = Text(p, "path");
        // ?? stops at a missing path, so IsProtected only sees a non-blank one.
        return ValidateRequiredPath(p)
            ?? (PathSafetyGuard.IsProtected(path) ? $"La ruta '{path}' está en una ubicación protegida del sistema." : null);
    }

    /// <summary>
    /// A null value counts as absent, but a present blank path is refused.
    /// </summary>
    private static string? ValidateOptionalPath(IReadOnlyDictionary<string, object> p) => Has(p, "path") ? ValidateRequiredPath(p) : null;

    private static string? ValidatePathAndTop(IReadOnlyDictionary<string, object> p) => ValidateRequiredPath(p) ?? ValidateTop(p);

    private static string? ValidateOrganize(IReadOnlyDictionary<string, object> p) => ValidateSafePath(p) ?? OptionalBoolean(p, "dry_run");

    private static string? ValidateStartupItem(IReadOnlyDictionary<string, object> p) =>
        RequiredText(p, "name") ?? OneOf(p, "location", StartupLocations, required: false);

    private static string? ValidateOnlyRunning(IReadOnlyDictionary<string, object> p) => OptionalBoolean(p, "only_running");

    private static string? ValidateServiceName(IReadOnlyDictionary<string, object> p) => RequiredText(p, "name");

    private static string? ValidateStopService(IReadOnlyDictionary<string, object> p)
    {
        var name = Text(p, "name");
        // ?? stops at a missing name, so CanStop only sees a non-blank one.
        return RequiredText(p, "name")
            ?? (ServiceSafety.CanStop(name) ? null : $"El servicio '{name}' es esencial para Windows y no se puede detener.");
    }

    private static string? ValidatePowerPlan(IReadOnlyDictionary<string, object> p) => OneOf(p, "plan", PowerPlans, required: true);

    /// <summary>
    /// A key whose value is null counts as absent in every optional check.
    /// </summary>
    private static bool Has(IReadOnlyDictionary<string, object> p, string key) => p.TryGetValue(key, out var v) && v is not null;

    /// <summary>
    /// Non-string values are read through ToString, so the number 5 becomes the text "5".
    /// </summary>
    private static string? Text(IReadOnlyDictionary<string, object> p, string key) =>
        p.TryGetValue(key, out var v) ? v?.ToString() : null;

    /// <summary>Reads a long, int, whole double or numeric string as an integer; null for anything else.</summary>
    private static long? Integer(IReadOnlyDictionary<string, object> p, string key) =>
        p.TryGetValue(key, out var v)
            ? v switch
            {
                long l => l,
                int i => i,
                double d when d == Math.Floor(d) && Math.Abs(d) < long.MaxValue => (long)d,
                string s when long.TryParse(s, out var n) => n,
                _ => null,
            }
            : null;

    /// <summary>
    /// Text that is only whitespace counts as missing.
    /// </summary>
    private static string? RequiredText(IReadOnlyDictionary<string, object> p, string key) =>
        string.IsNullOrWhiteSpace(Text(p, key)) ? $"Parámetro '{key}' requerido." : null;

    /// <summary>
    /// Integer gives null for non-integers, and null &gt; 0 is false. So an absent key passes,
    /// while 0, -3 and "abc" are refused.
    /// </summary>
    private static string? OptionalPositiveInteger(IReadOnlyDictionary<string, object> p, string key) =>
        !Has(p, key) || Integer(p, key) > 0 ? null : $"El parámetro '{key}' debe ser un entero positivo.";

    /// <summary>
    /// Has has already ruled out null, so ToString is safe here. bool.TryParse ignores case, so
    /// "True" passes but "1" does not.
    /// </summary>
    private static string? OptionalBoolean(IReadOnlyDictionary<string, object> p, string key) =>
        !Has(p, key) || p[key] is bool || bool.TryParse(p[key].ToString(), out _) ? null : $"El parámetro '{key}' debe ser true o false.";

    private static string? OneOf(IReadOnlyDictionary<string, object> p, string key, string[] allowed, bool required)
    {
        if (!Has(p, key))
        {
            return required ? $"Parámetro '{key}' requerido." : null;
        }

        var value = Text(p, key);
        return allowed.Contains(value, StringComparer.OrdinalIgnoreCase)
            ? null
            : $"Valor no válido para '{key}': '{value}'. Valores admitidos: {string.Join(", ", allowed)}.";
    }
}
