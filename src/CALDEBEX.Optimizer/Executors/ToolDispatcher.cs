/*
 * Keeps a registry of named tools whose handlers call into the cleaning, system, file and security
 * executors, and runs a requested tool through a fixed sequence. That sequence is lookup, then
 * policy validation, then optional user confirmation with an optional restore point, then the
 * handler, then audit logging. The constructor fills the registry once. DispatchAsync reads from
 * it, and GetToolDescriptors exposes each entry's name, description and JSON parameter schema.
 * After the policy check returns, the denied, cancelled and executed paths each end with a
 * LogActionAsync call carrying the outcome, and handler failures come back as an unsuccessful
 * CommandResult instead of an exception.
 */
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Optimizer.Executors;

/// <summary>
/// Exceptions raised by the policy engine, the confirmation service or the logging call are not
/// caught here and reach the caller of DispatchAsync.
/// </summary>
public sealed class ToolDispatcher : IToolDispatcher
{
    /// <summary>
    /// Each entry pairs the descriptor shown to callers with the delegate that runs the tool. The
    /// delegate receives the raw parameter dictionary, which may be null, so each handler parses
    /// its own arguments.
    /// </summary>
    private readonly Dictionary<string, (ToolDescriptor Desc, Func<IReadOnlyDictionary<string, object?>?, CancellationToken, Task<CommandResult>> Handler)> _tools;
    private readonly IToolsPolicyEngine _policy;
    /// <summary>
    /// When null, the confirmation step is skipped, so a tool the policy marks as needing
    /// confirmation runs straight away.
    /// </summary>
    private readonly IOperationConfirmationService? _confirmation;
    /// <summary>
    /// Only used after an approved confirmation; when null, a request for a restore point is
    /// silently ignored.
    /// </summary>
    private readonly IRestorePointService? _restorePoint;

    public ToolDispatcher(
        IToolsPolicyEngine policy,
        ICleaningCommandExecutor clean,
        SystemActionsExecutor system,
        FileActionsExecutor files,
        SecurityActionsExecutor security,
        IOperationConfirmationService? confirmation = null,
        IRestorePointService? restorePoint = null)
    {
        _policy = policy;
        _confirmation = confirmation;
        _restorePoint = restorePoint;
        // The case-insensitive comparer makes "Flush_DNS" resolve to the same entry as
        // "flush_dns". Two registrations differing only in case would share one slot.
        _tools = new(StringComparer.OrdinalIgnoreCase);

        // The cleaning tools get a null schema and a lambda that discards the parameters. Their
        // descriptors therefore advertise no arguments, and anything sent is ignored.
        Register("clean_temp_files", "Limpia archivos temporales del sistema.", null, (_, ct) => clean.CleanTempFilesAsync(ct));
        Register("clean_cache", "Limpia cachés del navegador y del sistema.", null, (_, ct) => clean.CleanCacheAsync(ct));
        Register("clean_ai_cache", "Limpia cachés de modelos de IA locales (Stable Diffusion, HuggingFace, pip, torch).", null, (_, ct) => clean.CleanAiCacheAsync(ct));
        Register("full_optimize", "Ejecuta optimización completa del sistema.", null, (_, ct) => clean.FullOptimizeAsync(ct));
        Register("scan_threats", "Escanea el perfil del usuario en busca de amenazas heurísticas.", null, (_, ct) => clean.ScanThreatsAsync(ct));
        Register("empty_recycle_bin", "Vacía la papelera de reciclaje.", null, (_, ct) => clean.EmptyRecycleBinAsync(ct));

        // Method groups are passed directly, so each executor method must match the handler
        // delegate signature. The schema string is only descriptive, because DispatchAsync never
        // validates the parameters against it.
        Register("get_system_health", "Devuelve un snapshot general del equipo (CPU, RAM, discos, temperatura, batería).",
            "{\"type\":\"object\",\"properties\":{}}", system.GetSystemHealthAsync);
        Register("get_top_cpu_processes", "Lista los N procesos que más CPU consumen.",
            "{\"type\":\"object\",\"properties\":{\"top\":{\"type\":\"integer\",\"default\":10}}}", system.GetTopCpuProcessesAsync);
        Register("get_top_ram_processes", "Lista los N procesos que más RAM consumen.",
            "{\"type\":\"object\",\"properties\":{\"top\":{\"type\":\"integer\",\"default\":10}}}", system.GetTopRamProcessesAsync);
        Register("get_disk_space", "Devuelve espacio libre/ocupado de cada unidad.", "{\"type\":\"object\",\"properties\":{}}", system.GetDiskSpaceAsync);
        Register("get_disk_smart", "Consulta estado SMART de los discos físicos.", "{\"type\":\"object\",\"properties\":{}}", system.GetDiskSmartAsync);
        Register("get_temperature", "Lee sensores de temperatura disponibles vía WMI.", "{\"type\":\"object\",\"properties\":{}}", system.GetTemperatureAsync);
        Register("get_uptime", "Tiempo desde el último arranque.", "{\"type\":\"object\",\"properties\":{}}", system.GetUptimeAsync);
        Register("get_battery_report", "Genera el informe HTML de batería con powercfg y devuelve la ruta.", "{\"type\":\"object\",\"properties\":{}}", system.GetBatteryReportAsync);

        Register("list_processes", "Lista los procesos en ejecución ordenados por memoria.",
            "{\"type\":\"object\",\"properties\":{\"top\":{\"type\":\"integer\",\"default\":20}}}", system.ListProcessesAsync);
        // The schema marks only pid as required, so a call may arrive with pid and no name.
        // Whether name is used is up to KillProcessAsync.
        Register("kill_process", "Finaliza un proceso por PID.",
            "{\"type\":\"object\",\"properties\":{\"pid\":{\"type\":\"integer\"},\"name\":{\"type\":\"string\"}},\"required\":[\"pid\"]}",
            system.KillProcessAsync);
        Register("set_process_priority", "Cambia la prioridad de un proceso por PID (Idle, BelowNormal, Normal, AboveNormal, High, Realtime).",
            "{\"type\":\"object\",\"properties\":{\"pid\":{\"type\":\"integer\"},\"priority\":{\"type\":\"string\",\"enum\":[\"Idle\",\"BelowNormal\",\"Normal\",\"AboveNormal\",\"High\",\"Realtime\"]}},\"required\":[\"pid\",\"priority\"]}",
            system.SetProcessPriorityAsync);
        Register("suggest_processes_to_kill", "Sugiere procesos no esenciales para liberar recursos.",
            "{\"type\":\"object\",\"properties\":{}}", system.SuggestProcessesToKillAsync);

        // The "default" values in these schemas are never applied by the dispatcher, which
        // forwards the parameters unchanged. For example, a call without protocol reaches
        // ListOpenPortsAsync with no protocol key at all.
        Register("list_open_ports", "Lista puertos TCP o UDP en escucha con proceso asociado.",
            "{\"type\":\"object\",\"properties\":{\"protocol\":{\"type\":\"string\",\"enum\":[\"TCP\",\"UDP\"],\"default\":\"TCP\"}}}", security.ListOpenPortsAsync);
        Register("list_active_connections", "Lista conexiones TCP establecidas hacia el exterior.",
            "{\"type\":\"object\",\"properties\":{}}", security.ListActiveConnectionsAsync);
        Register("get_firewall_status", "Estado del firewall en los tres perfiles.", "{\"type\":\"object\",\"properties\":{}}", security.GetFirewallStatusAsync);
        Register("enable_firewall", "Activa el firewall en los tres perfiles (requiere admin).", "{\"type\":\"object\",\"properties\":{}}", security.EnableFirewallAsync);
        Register("flush_dns", "Vacía la caché DNS.", "{\"type\":\"object\",\"properties\":{}}", security.FlushDnsAsync);
        Register("reset_network", "Resetea Winsock (requiere reinicio posterior).", "{\"type\":\"object\",\"properties\":{}}", security.ResetNetworkAsync);
        Register("check_hosts_file", "Inspecciona el archivo hosts y marca entradas potencialmente sospechosas.", "{\"type\":\"object\",\"properties\":{}}", security.CheckHostsFileAsync);
        Register("run_defender_quick_scan", "Lanza un escaneo rápido de Windows Defender.", "{\"type\":\"object\",\"properties\":{}}", security.RunDefenderQuickScanAsync);
        Register("run_defender_full_scan", "Lanza un escaneo completo de Windows Defender.", "{\"type\":\"object\",\"properties\":{}}", security.RunDefenderFullScanAsync);
        Register("update_defender_signatures", "Actualiza las firmas de Windows Defender.", "{\"type\":\"object\",\"properties\":{}}", security.UpdateDefenderSignaturesAsync);
        Register("get_defender_status", "Estado completo de Windows Defender.", "{\"type\":\"object\",\"properties\":{}}", security.GetDefenderStatusAsync);
        Register("quarantine_file", "Mueve un archivo sospechoso a cuarentena cifrada.",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"}},\"required\":[\"path\"]}", security.QuarantineFileAsync);
        Register("scan_path_threats", "Escanea una ruta concreta en busca de amenazas y calcula hashes.",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"}}}", security.ScanPathForThreatsAsync);

        Register("list_largest_files", "Lista los N archivos más grandes bajo una carpeta.",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"},\"top\":{\"type\":\"integer\",\"default\":20}},\"required\":[\"path\"]}", files.ListLargestFilesAsync);
        Register("find_duplicate_files", "Detecta archivos duplicados en una carpeta (mismo tamaño + hash rápido).",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"}},\"required\":[\"path\"]}", files.FindDuplicatesAsync);
        // dry_run defaults to true only in the schema. If the caller omits it, the missing key is
        // passed through, and the handler decides what an absent value means.
        Register("organize_folder_by_extension", "Organiza los archivos de una carpeta en subcarpetas por tipo (imágenes, documentos...).",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"},\"dry_run\":{\"type\":\"boolean\",\"default\":true}},\"required\":[\"path\"]}", files.OrganizeFolderAsync);
        Register("analyze_folder_size", "Analiza el tamaño de las subcarpetas bajo una ruta.",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"}},\"required\":[\"path\"]}", files.AnalyzeFolderSizeAsync);
        Register("safe_delete_file", "Envía un archivo a la papelera de reciclaje.",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"}},\"required\":[\"path\"]}", files.SafeDeleteAsync);
        Register("hash_file", "Calcula el SHA-256 de un archivo.",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"}},\"required\":[\"path\"]}", files.HashFileAsync);

        Register("list_startup_items", "Lista elementos de autoarranque (registros Run y carpeta de inicio).",
            "{\"type\":\"object\",\"properties\":{}}", system.ListStartupItemsAsync);
        Register("disable_startup_item", "Desactiva un elemento del autoarranque del Registro.",
            "{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"},\"location\":{\"type\":\"string\",\"enum\":[\"HkcuRun\",\"HkcuRunOnce\",\"HklmRun\",\"HklmRunOnce\"]}},\"required\":[\"name\"]}", system.DisableStartupItemAsync);
        Register("list_services", "Lista servicios Windows (por defecto, solo los en ejecución).",
            "{\"type\":\"object\",\"properties\":{\"only_running\":{\"type\":\"boolean\",\"default\":true}}}", system.ListServicesAsync);
        Register("stop_service", "Detiene un servicio Windows por nombre.",
            "{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"}},\"required\":[\"name\"]}", system.StopServiceAsync);
        Register("start_service", "Arranca un servicio Windows por nombre.",
            "{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"}},\"required\":[\"name\"]}", system.StartServiceAsync);
        Register("list_scheduled_tasks", "Lista tareas programadas del equipo.", "{\"type\":\"object\",\"properties\":{}}", system.ListScheduledTasksAsync);
        // This tool is a normal handler on the system executor. It is separate from the
        // _restorePoint service that DispatchAsync may call before another tool runs.
        Register("create_restore_point", "Crea un punto de restauración del sistema (requiere admin y System Restore ON).",
            "{\"type\":\"object\",\"properties\":{\"description\":{\"type\":\"string\"}}}", system.CreateRestorePointAsync);
        Register("check_windows_updates", "Consulta si hay actualizaciones de Windows pendientes.", "{\"type\":\"object\",\"properties\":{}}", system.CheckWindowsUpdatesAsync);
        Register("clean_event_logs", "Limpia los registros de eventos de Windows (Application, System).", "{\"type\":\"object\",\"properties\":{}}", system.CleanEventLogsAsync);
        Register("enable_gamer_mode", "Activa el modo gaming (plan alto rendimiento + suspende procesos no esenciales).",
            "{\"type\":\"object\",\"properties\":{}}", system.EnableGamerModeAsync);
        Register("disable_gamer_mode", "Desactiva el modo gaming y restaura configuración previa.", "{\"type\":\"object\",\"properties\":{}}", system.DisableGamerModeAsync);
        Register("set_power_plan", "Cambia el plan de energía. 'high' = alto rendimiento, 'restore' = restaurar previo.",
            "{\"type\":\"object\",\"properties\":{\"plan\":{\"type\":\"string\",\"enum\":[\"high\",\"restore\"]}},\"required\":[\"plan\"]}", system.SetPowerPlanAsync);
    }

    /// <summary>
    /// The parameters are passed unchanged to the policy engine, the confirmation service, the
    /// handler and the logger, so all of them see the same dictionary.
    /// </summary>
    public async Task<CommandResult> DispatchAsync(
        string toolName,
        IReadOnlyDictionary<string, object?>? parameters,
        CancellationToken cancellationToken = default)
    {
        // An unknown name is rejected before the policy engine is consulted, so it produces no log
        // entry.
        if (!_tools.TryGetValue(toolName, out var entry))
            return new CommandResult(false, $"Tool desconocida: {toolName}");

        // Validation comes before confirmation, so the user is never asked about a call the policy
        // would block. A denial is logged as unsuccessful, and the policy's reason is returned, or
        // a generic message when the reason is null.
        var policyResult = await _policy.ValidateAsync(toolName, parameters, cancellationToken);
        if (!policyResult.Allowed)
        {
            await _policy.LogActionAsync(toolName, parameters, false, cancellationToken);
            return new CommandResult(false, policyResult.Reason ?? "Operación bloqueada por política.");
        }

        // The catalog entry is used only to tell the confirmation prompt whether admin rights are
        // needed. A tool missing from the catalog yields null here.
        var policy = _policy.GetCatalog().TryGetValue(toolName, out var p) ? p : null;

        // Confirmación del usuario para operaciones sensibles (criterio: opt-in claro)
        if (policyResult.RequiresConfirmation && _confirmation is not null)
        {
            // A null catalog entry, or one that does not require admin, is shown to the user as
            // not needing admin.
            var requiresAdmin = policy?.RequiresAdmin ?? false;

            var confirmation = await _confirmation.RequestConfirmationAsync(
                toolName, policyResult.Risk, requiresAdmin, parameters, cancellationToken);

            // A declined confirmation is logged as unsuccessful, and the handler never runs.
            if (!confirmation.Approved)
            {
                await _policy.LogActionAsync(toolName, parameters, false, cancellationToken);
                return new CommandResult(false, "Operación cancelada por el usuario.");
            }

            // Punto de restauración ANTES de ejecutar si el usuario lo marcó
            if (confirmation.CreateRestorePoint && _restorePoint is not null)
            {
                // The restore point is created before the handler runs, with a description built
                // from the tool name, for example "CALDEBEX: antes de stop_service". The catch-all
                // also swallows an OperationCanceledException, so a cancellation raised here still
                // lets execution continue to the handler with the same token.
                try
                {
                    await _restorePoint.CreateAsync($"CALDEBEX: antes de {toolName}", cancellationToken);
                }
                catch
                {
                    // El punto de restauración es best-effort: si falla (p.ej. no admin) no bloquea la operación.
                }
            }
        }

        CommandResult result;
        try
        {
            // Any exception from the handler, cancellation included, becomes a failed result. For
            // example, an IOException with message "Access denied" from hash_file yields "Error
            // ejecutando hash_file: Access denied".
            result = await entry.Handler(parameters, cancellationToken);
        }
        catch (Exception ex)
        {
            result = new CommandResult(false, $"Error ejecutando {toolName}: {ex.Message}");
        }

        // The log records the handler's own Success flag, so a handler that returns a failure
        // without throwing is logged the same way as one that threw.
        await _policy.LogActionAsync(toolName, parameters, result.Success, cancellationToken);
        return result;
    }

    /// <summary>
    /// Builds a fresh list on each call. Its order follows the dictionary's enumeration and is not
    /// sorted by name.
    /// </summary>
    public IReadOnlyList<ToolDescriptor> GetToolDescriptors()
        => _tools.Values.Select(v => v.Desc).ToList();

    private void Register(string name, string description, string? parametersSchema,
        Func<IReadOnlyDictionary<string, object?>?, CancellationToken, Task<CommandResult>> handler)
    {
        // Indexer assignment, unlike Add, makes a duplicate name replace the earlier descriptor
        // and handler instead of throwing during construction.
        _tools[name] = (new ToolDescriptor(name, description, parametersSchema), handler);
    }
}
