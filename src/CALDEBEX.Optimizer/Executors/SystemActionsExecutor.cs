using System.Text;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Optimizer.Executors;

/// <summary>
/// Ejecuta las herramientas de diagnóstico, procesos, autoarranque, servicios, mantenimiento y
/// energía sobre sus servicios reales.
/// </summary>
public sealed class SystemActionsExecutor
{
    /// <summary>
    /// Used in place of a null parameter map, so every lookup returns its default.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> NoParams = new Dictionary<string, object?>();

    // Processes Windows or the desktop need; they are never suggested for closing.
    private static readonly HashSet<string> EssentialProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "Memory Compression", "smss", "csrss", "wininit", "winlogon",
        "services", "lsass", "svchost", "fontdrvhost", "dwm", "explorer", "sihost", "ctfmon",
        "RuntimeBroker", "taskhostw", "spoolsv", "audiodg", "conhost", "dllhost", "MsMpEng",
        "SecurityHealthService", "SearchHost", "StartMenuExperienceHost", "ShellExperienceHost",
        "TextInputHost",
    };

    private readonly ISystemHealthService _health;
    private readonly IProcessMonitor _processes;
    private readonly IStartupItemsService _startup;
    private readonly IServicesManager _services;
    private readonly IRestorePointService _restorePoint;
    private readonly INetworkToolsService _networkTools;
    private readonly IGamerModeService _gamerMode;
    private readonly IPowerProfileService _powerProfile;

    public SystemActionsExecutor(
        ISystemHealthService health,
        IProcessMonitor processes,
        IStartupItemsService startup,
        IServicesManager services,
        IRestorePointService restorePoint,
        INetworkToolsService networkTools,
        IGamerModeService gamerMode,
        IPowerProfileService powerProfile)
    {
        _health = health;
        _processes = processes;
        _startup = startup;
        _services = services;
        _restorePoint = restorePoint;
        _networkTools = networkTools;
        _gamerMode = gamerMode;
        _powerProfile = powerProfile;
    }

    /// <summary>
    /// CPU, RAM, uptime, disks, temperatures and battery in one answer.
    /// </summary>
    public async Task<CommandResult> GetSystemHealthAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var snapshot = await _health.GetSnapshotAsync(ct);
        var disks = await _health.GetDiskSpaceAsync(ct);
        var temperatures = await _health.GetTemperaturesAsync(ct);
        var battery = await _health.GetBatteryAsync(ct);

        // Used RAM is total minus available. For example, 16 GiB total and 6 GiB available is
        // shown as 10 GiB used.
        var usedRam = snapshot.TotalMemoryBytes - snapshot.AvailableMemoryBytes;
        var sb = new StringBuilder($"Estado del equipo {snapshot.MachineName} ({snapshot.OsVersion}):\n");
        sb.AppendLine($"CPU: {snapshot.CpuUsagePercent:0.#}% ({snapshot.ProcessorCount} núcleos lógicos)");
        sb.AppendLine($"RAM: {FormatHelpers.FormatBytes(usedRam)} de {FormatHelpers.FormatBytes(snapshot.TotalMemoryBytes)} ({snapshot.MemoryUsagePercent:0.#}%)");
        sb.AppendLine($"Encendido desde hace: {FormatUptime(snapshot.Uptime)}");
        foreach (var d in disks)
        {
            sb.AppendLine(DiskLine(d));
        }
        // An empty sensor list is still reported as a line, so the summary always has a
        // temperature entry.
        sb.AppendLine(temperatures.Count == 0
            ? "Temperatura: el sistema no expone sensores."
            : "Temperatura: " + string.Join(", ", temperatures.Select(t => $"{t.Source} {t.Celsius:0.#} °C")));
        sb.AppendLine(BatteryLine(battery));
        return new CommandResult(true, sb.ToString().TrimEnd(),
            Data: new { Snapshot = snapshot, Disks = disks, Temperatures = temperatures, Battery = battery });
    }

    public async Task<CommandResult> GetTopCpuProcessesAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // Defaults to 10. The value goes to the service unchanged, and the header uses the count
        // actually returned.
        var top = FormatHelpers.GetInt(p ?? NoParams, "top", 10);
        var list = await _health.GetTopCpuProcessesAsync(top, ct);
        return new CommandResult(true, UsageList($"Top {list.Count} procesos por CPU:", list), Data: list);
    }

    public async Task<CommandResult> GetTopRamProcessesAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var top = FormatHelpers.GetInt(p ?? NoParams, "top", 10);
        var list = await _health.GetTopRamProcessesAsync(top, ct);
        return new CommandResult(true, UsageList($"Top {list.Count} procesos por RAM:", list), Data: list);
    }

    public async Task<CommandResult> GetDiskSpaceAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var disks = await _health.GetDiskSpaceAsync(ct);
        var sb = new StringBuilder($"Unidades ({disks.Count}):\n");
        foreach (var d in disks)
        {
            sb.AppendLine(DiskLine(d));
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: disks);
    }

    public async Task<CommandResult> GetDiskSmartAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var disks = await _health.GetDiskHealthAsync(ct);
        if (disks.Count == 0)
        {
            // Being unable to read SMART is reported as a successful answer, not an error.
            return new CommandResult(true, "No se pudo leer el estado SMART de ningún disco.");
        }
        var sb = new StringBuilder($"Estado de {disks.Count} disco(s) físico(s):\n");
        foreach (var d in disks)
        {
            // Only PredictFailure decides the verdict. Status and Reason are shown as given.
            var verdict = d.PredictFailure ? "RIESGO DE FALLO" : "sin fallo previsto";
            sb.AppendLine($"- {d.Model ?? "Disco"}: {d.Status ?? "estado desconocido"}, {verdict}{(d.Reason is null ? "" : $" ({d.Reason})")}");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: disks);
    }

    public async Task<CommandResult> GetTemperatureAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var temperatures = await _health.GetTemperaturesAsync(ct);
        // Most consumer hardware exposes no sensor; that is an answer, not an error.
        if (temperatures.Count == 0)
        {
            return new CommandResult(true, "El sistema no expone sensores de temperatura por WMI.");
        }
        var sb = new StringBuilder("Temperaturas:\n");
        foreach (var t in temperatures)
        {
            sb.AppendLine($"- {t.Source ?? "Sensor"}: {t.Celsius:0.#} °C");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: temperatures);
    }

    public async Task<CommandResult> GetUptimeAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var snapshot = await _health.GetSnapshotAsync(ct);
        // Data carries the raw TimeSpan rather than the formatted text.
        return new CommandResult(true, $"El equipo lleva encendido {FormatUptime(snapshot.Uptime)}.", Data: snapshot.Uptime);
    }

    public async Task<CommandResult> GetBatteryReportAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var path = await _health.GenerateBatteryReportAsync(ct);
        return new CommandResult(true, $"Informe de batería generado en '{path}'.", Data: path);
    }

    /// <summary>
    /// Running processes by memory, 20 by default.
    /// </summary>
    public async Task<CommandResult> ListProcessesAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // Defaults to 20.
        var top = FormatHelpers.GetInt(p ?? NoParams, "top", 20);
        var all = await _processes.GetRunningProcessesAsync(ct);
        // Sorted by memory, largest first. A top of zero or less gives an empty list, because Take
        // yields nothing for such counts.
        var list = all.OrderByDescending(x => x.MemoryBytes).Take(top).ToList();
        var sb = new StringBuilder($"Top {list.Count} de {all.Count} procesos por memoria:\n");
        foreach (var x in list)
        {
            sb.AppendLine($"- {x.Name} (PID {x.Id}): {FormatHelpers.FormatBytes(x.MemoryBytes)}");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: list);
    }

    /// <summary>
    /// Kills a process by PID. When a name is given, the PID must still belong to a process of
    /// that name, so a stale PID never kills another program.
    /// </summary>
    public async Task<CommandResult> KillProcessAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // The -1 default makes a missing pid fail the check below. Zero is rejected too.
        var pid = FormatHelpers.GetInt(p ?? NoParams, "pid", -1);
        var name = FormatHelpers.GetString(p ?? NoParams, "name");
        if (pid <= 0)
        {
            return new CommandResult(false, "Parámetro 'pid' requerido.");
        }
        // The name check runs only when a name is given. Without one, the PID alone decides which
        // process is killed.
        if (name is not null)
        {
            // This is a snapshot. The process can still exit and its PID be reused between this
            // check and the kill.
            var process = (await _processes.GetRunningProcessesAsync(ct)).FirstOrDefault(x => x.Id == pid);
            if (process is null)
            {
                return new CommandResult(false, $"No hay ningún proceso con PID {pid}.");
            }
            // A trailing ".exe" is stripped before the case-insensitive comparison. For example,
            // "Notepad.EXE" becomes "Notepad" and matches "notepad".
            var wanted = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
            if (!string.Equals(process.Name, wanted, StringComparison.OrdinalIgnoreCase))
            {
                return new CommandResult(false, $"El PID {pid} corresponde a '{process.Name}', no a '{name}'. No se finalizó.");
            }
        }

        var ok = await _processes.KillProcessAsync(pid, ct);
        return new CommandResult(ok, ok
            ? $"Proceso {pid} finalizado."
            : $"No se pudo finalizar el proceso {pid}.");
    }

    public async Task<CommandResult> SetProcessPriorityAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var pid = FormatHelpers.GetInt(p ?? NoParams, "pid", -1);
        var priorityText = FormatHelpers.GetString(p ?? NoParams, "priority");
        if (pid <= 0)
        {
            return new CommandResult(false, "Parámetro 'pid' requerido.");
        }
        // Enum.TryParse also accepts numbers, so only the names themselves pass.
        if (priorityText is null || !Enum.TryParse<ProcessPriority>(priorityText, true, out var priority)
            || !priority.ToString().Equals(priorityText, StringComparison.OrdinalIgnoreCase))
        {
            return new CommandResult(false, $"Prioridad '{priorityText}' no válida (Idle, BelowNormal, Normal, AboveNormal, High, Realtime).");
        }

        // Only an exact enum name reaches this call, so a numeric string can never select a
        // priority.
        var ok = await _processes.SetProcessPriorityAsync(pid, priority, ct);
        return new CommandResult(ok, ok
            ? $"Prioridad del proceso {pid} cambiada a {priority}."
            : $"No se pudo cambiar la prioridad del proceso {pid}.");
    }

    /// <summary>
    /// Suggests the ten non-essential processes using the most memory; it closes nothing.
    /// </summary>
    public async Task<CommandResult> SuggestProcessesToKillAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // Excludes this application's own process and the essential names (matched
        // case-insensitively), then keeps the ten largest by memory.
        var list = (await _processes.GetRunningProcessesAsync(ct))
            .Where(x => x.Id != Environment.ProcessId && !EssentialProcesses.Contains(x.Name))
            .OrderByDescending(x => x.MemoryBytes)
            .Take(10)
            .ToList();
        if (list.Count == 0)
        {
            return new CommandResult(true, "No hay procesos no esenciales que sugerir.");
        }
        var sb = new StringBuilder("Procesos no esenciales que más memoria usan (cerrar solo si no se están usando):\n");
        foreach (var x in list)
        {
            sb.AppendLine($"- {x.Name} (PID {x.Id}): {FormatHelpers.FormatBytes(x.MemoryBytes)}");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: list);
    }

    public async Task<CommandResult> ListStartupItemsAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var items = await _startup.ListAsync(ct);
        var sb = new StringBuilder($"Elementos de autoarranque ({items.Count}):\n");
        foreach (var i in items)
        {
            sb.AppendLine($"- [{i.Location}] {i.Name}: {i.Command}{(i.Enabled ? "" : " (desactivado)")}");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: items);
    }

    /// <summary>
    /// Removes a Run/RunOnce registry value; the location defaults to HkcuRun.
    /// </summary>
    public async Task<CommandResult> DisableStartupItemAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var name = FormatHelpers.GetString(p ?? NoParams, "name");
        // A missing location means HkcuRun. The default goes through the same name check as a
        // supplied value.
        var locationText = FormatHelpers.GetString(p ?? NoParams, "location") ?? nameof(StartupItemLocation.HkcuRun);
        if (string.IsNullOrEmpty(name))
        {
            return new CommandResult(false, "Parámetro 'name' requerido.");
        }
        // Only the four registry keys by name pass: Startup-folder shortcuts cannot be disabled in
        // place, and Enum.TryParse would also accept numbers.
        if (!Enum.TryParse<StartupItemLocation>(locationText, true, out var location)
            || location == StartupItemLocation.StartupFolder
            || !location.ToString().Equals(locationText, StringComparison.OrdinalIgnoreCase))
        {
            return new CommandResult(false, $"Ubicación '{locationText}' no válida (HkcuRun, HkcuRunOnce, HklmRun, HklmRunOnce).");
        }

        // The name is passed as given. Whether the value exists is left to the service, whose
        // false becomes the failure message.
        var ok = await _startup.DisableRegistryItemAsync(location, name, ct);
        return new CommandResult(ok, ok
            ? $"'{name}' eliminado del autoarranque ({location})."
            : $"No se pudo desactivar '{name}' en {location}.");
    }

    /// <summary>
    /// Windows services; only the running ones unless only_running is false.
    /// </summary>
    public async Task<CommandResult> ListServicesAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // Defaults to true, so only running services are listed unless the caller passes false.
        var onlyRunning = FormatHelpers.GetBool(p ?? NoParams, "only_running", true);
        var services = await _services.ListAsync(onlyRunning, ct);
        var sb = new StringBuilder(onlyRunning
            ? $"Servicios en ejecución ({services.Count}):\n"
            : $"Servicios ({services.Count}):\n");
        foreach (var s in services)
        {
            sb.AppendLine($"- {s.Name} ({s.DisplayName}): {s.Status}, inicio {s.StartMode}");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: services);
    }

    public async Task<CommandResult> StopServiceAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var name = FormatHelpers.GetString(p ?? NoParams, "name");
        if (string.IsNullOrEmpty(name))
        {
            return new CommandResult(false, "Parámetro 'name' requerido.");
        }
        var ok = await _services.StopAsync(name, ct);
        return new CommandResult(ok, ok
            ? $"Servicio '{name}' detenido."
            : $"No se pudo detener el servicio '{name}' (protegido, inexistente o sin permisos).");
    }

    public async Task<CommandResult> StartServiceAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var name = FormatHelpers.GetString(p ?? NoParams, "name");
        if (string.IsNullOrEmpty(name))
        {
            return new CommandResult(false, "Parámetro 'name' requerido.");
        }
        var ok = await _services.StartAsync(name, ct);
        return new CommandResult(ok, ok
            ? $"Servicio '{name}' iniciado."
            : $"No se pudo iniciar el servicio '{name}' (inexistente, deshabilitado o sin permisos).");
    }

    public async Task<CommandResult> ListScheduledTasksAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var tasks = await _startup.ListScheduledTasksAsync(ct);
        var sb = new StringBuilder($"Tareas programadas ({tasks.Count}):\n");
        // Only the first 50 are listed; Data carries them all.
        foreach (var t in tasks.Take(50))
        {
            sb.AppendLine($"- {t.Path}{t.Name}: {t.State}{(t.NextRunTime is null ? "" : $", próxima {t.NextRunTime}")}");
        }
        // For example, 73 tasks list the first 50 followed by "... y 23 más".
        if (tasks.Count > 50)
        {
            sb.AppendLine($"... y {tasks.Count - 50} más");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: tasks);
    }

    public async Task<CommandResult> CreateRestorePointAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // Used when no description is supplied.
        var description = FormatHelpers.GetString(p ?? NoParams, "description") ?? "CALDEBEX: punto de restauración manual";
        var result = await _restorePoint.CreateAsync(description, ct);
        return new CommandResult(result.Success, result.Message, Data: result);
    }

    public async Task<CommandResult> CheckWindowsUpdatesAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var report = await _networkTools.CheckWindowsUpdatesAsync(ct);
        return new CommandResult(report.Checked, report.Checked
            ? $"Actualizaciones pendientes: {report.PendingCount}. {report.Summary}"
            : $"No se pudo consultar Windows Update: {report.Summary}", Data: report);
    }

    public async Task<CommandResult> CleanEventLogsAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var cleared = await _networkTools.ClearEventLogsAsync(ct);
        // Success means at least one log was cleared. The count goes in Data either way.
        return new CommandResult(cleared > 0, cleared > 0
            ? $"Se limpiaron {cleared} registro(s) de eventos."
            : "No se pudo limpiar ningún registro de eventos (requiere permisos de administrador).", Data: cleared);
    }

    public async Task<CommandResult> EnableGamerModeAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // Reports success whenever ActivateAsync returns. Any failure surfaces only as an
        // exception.
        await _gamerMode.ActivateAsync(ct);
        return new CommandResult(true, "Modo gaming activado: plan de energía de alto rendimiento.");
    }

    public async Task<CommandResult> DisableGamerModeAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        await _gamerMode.DeactivateAsync(ct);
        return new CommandResult(true, "Modo gaming desactivado: plan de energía anterior restaurado.");
    }

    /// <summary>
    /// 'high' switches to high performance; 'restore' goes back to the plan recorded before.
    /// </summary>
    public async Task<CommandResult> SetPowerPlanAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // Matching is case-insensitive. A missing plan is null and falls to the default branch.
        var plan = FormatHelpers.GetString(p ?? NoParams, "plan")?.ToLowerInvariant();
        switch (plan)
        {
            case "high":
                await _powerProfile.SetHighPerformanceAsync(ct);
                return new CommandResult(true, "Plan de energía cambiado a alto rendimiento.");
            case "restore":
                // Which plan is restored is up to the power-profile service. This method only
                // reports success after the call returns.
                await _powerProfile.RestorePreviousAsync(ct);
                return new CommandResult(true, "Plan de energía anterior restaurado.");
            default:
                return new CommandResult(false, "Parámetro 'plan' requerido: 'high' o 'restore'.");
        }
    }

    private static string UsageList(string header, IReadOnlyList<ProcessUsageInfo> list)
    {
        var sb = new StringBuilder(header + "\n");
        // Numbering starts at 1, in the order the service returned the list.
        var i = 1;
        foreach (var x in list)
        {
            sb.AppendLine($"{i++}. {x.Name ?? "?"} (PID {x.Id}): CPU {x.CpuUsagePercent:0.#}%, RAM {FormatHelpers.FormatBytes(x.MemoryBytes)}");
        }
        return sb.ToString().TrimEnd();
    }

    private static string DiskLine(DiskSpaceInfo d) =>
        $"- {d.Drive} {d.VolumeLabel}: {FormatHelpers.FormatBytes(d.FreeBytes)} libres de {FormatHelpers.FormatBytes(d.TotalBytes)} ({d.UsagePercent:0.#}% usado)";

    private static string BatteryLine(BatteryInfo b)
    {
        // A machine without battery comes back as 0% not charging, with the reason in HealthSummary.
        if (b.ChargePercent <= 0 && !b.IsCharging)
        {
            // With no battery, only HealthSummary is shown, or "no disponible" when that is null.
            return $"Batería: {b.HealthSummary ?? "no disponible"}.";
        }
        var line = $"Batería: {b.ChargePercent:0.#}%{(b.IsCharging ? " (cargando)" : "")}";
        // The remaining-time estimate is appended only when the service supplies one.
        if (b.EstimatedRemaining is { } left)
        {
            line += $", quedan {FormatUptime(left)}";
        }
        return b.HealthSummary is null ? line : $"{line}. {b.HealthSummary}";
    }

    /// <summary>
    /// Whole days come from TotalDays, and seconds are dropped. For example, 1 day 3 h 5 min 40 s
    /// reads "1 d 3 h 5 min". This also formats battery time remaining.
    /// </summary>
    private static string FormatUptime(TimeSpan t) => $"{(int)t.TotalDays} d {t.Hours} h {t.Minutes} min";
}
