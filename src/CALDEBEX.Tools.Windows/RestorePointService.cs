using System.Management;
using System.Runtime.Versioning;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Tools.Windows;

/// <summary>
/// Creates a System Restore point with WMI's SystemRestore.CreateRestorePoint (root\default).
/// It needs admin rights and System Restore turned on for the system drive.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RestorePointService : IRestorePointService
{
    private const uint ModifySettings = 12;          // RestorePointType: MODIFY_SETTINGS
    private const uint BeginSystemChange = 100;      // EventType: BEGIN_SYSTEM_CHANGE
    private const uint ServiceDisabled = 1058;       // ERROR_SERVICE_DISABLED
    private const uint ServiceDisabledHResult = 0x80070422;

    public Task<RestorePointResult> CreateAsync(string description, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            try
            {
                using var systemRestore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
                using var input = systemRestore.GetMethodParameters("CreateRestorePoint");
                input["Description"] = description;
                input["RestorePointType"] = ModifySettings;
                input["EventType"] = BeginSystemChange;

                using var output = systemRestore.InvokeMethod("CreateRestorePoint", input, null);
                var code = Convert.ToUInt32(output["ReturnValue"]);
                return code switch
                {
                    0 => new RestorePointResult(true, $"Punto de restauración creado: {description}"),
                    ServiceDisabled or ServiceDisabledHResult => new RestorePointResult(false, "Restaurar sistema está desactivado en este equipo."),
                    _ => new RestorePointResult(false, $"No se pudo crear el punto de restauración (código {code})."),
                };
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is ManagementException { ErrorCode: ManagementStatus.AccessDenied })
            {
                return new RestorePointResult(false, "No se pudo crear el punto de restauración: se necesitan permisos de administrador.");
            }
            catch (ManagementException ex)
            {
                return new RestorePointResult(false, $"No se pudo crear el punto de restauración: {ex.Message}");
            }
        }, cancellationToken);
    }
}
