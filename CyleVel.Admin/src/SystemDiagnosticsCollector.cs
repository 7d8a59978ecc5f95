/*
 * Runs a fixed list of health checks on the installation and formats the results as a text report.
 * Run passes each check through RunCheck, which turns any exception escaping a check into an Error
 * result, so one failing check cannot stop the rest. Results keep the order of the list. Each
 * check builds one SystemDiagnosticResult through the Success, Warning, Error or Information
 * helpers, which pair a DiagnosticLevel with a Spanish status label. BuildReport turns any result
 * list into a timestamped plain-text block. The data paths are static fields, derived once from
 * the machine-wide application data folder.
 */
using CyleVel.Licensing;
using Microsoft.Data.Sqlite;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace CyleVel.Admin;

internal static class SystemDiagnosticsCollector
{
    /// <summary>
    /// This is the Windows service name queried by CheckService. The same name is also written out
    /// in that method's error text, so a rename must change both.
    /// </summary>
    private const string ServiceName = "GPLPrintSpoolerManagement";
    /// <summary>
    /// This is the Task Scheduler folder, rooted with a backslash, in which both scheduled tasks
    /// are looked up.
    /// </summary>
    private const string TaskFolder = "\\GPL";
    /// <summary>
    /// The order of this list is the order of the report. The label given to RunCheck is only used
    /// when the check throws, so it should match the label that the check itself reports.
    /// </summary>
    public static IReadOnlyList<SystemDiagnosticResult> Run()
    {
        return
        [
            RunCheck("Equipo", CheckEnvironment),
            RunCheck("Servicio de impresión", CheckService),
            RunCheck("Tarea Print Session Agent", () => CheckScheduledTask("Print Session Agent")),
            RunCheck("Tarea Service Guardian", () => CheckScheduledTask("Service Guardian")),
            RunCheck("Licencia", CheckLicense),
            RunCheck("Carpeta de datos", CheckDataDirectory),
            RunCheck("Perfiles de usuario", CheckProfiles),
            RunCheck("Historial de impresiones", CheckHistory),
            RunCheck("Archivos de aplicación", CheckApplicationFiles)
        ];
    }

    /// <summary>
    /// Some checks have no try block of their own, such as CheckLicense and CheckDataDirectory.
    /// Their exceptions end up here as an Error with the exception message appended.
    /// </summary>
    private static SystemDiagnosticResult RunCheck(string component, Func<SystemDiagnosticResult> check)
    {
        try
        {
            return check();
        }
        catch (Exception exception)
        {
            return Error(component, "La comprobación no pudo completarse. " + exception.Message);
        }
    }

    /// <summary>
    /// Each result gives a bracketed status label, then its details, then a blank line, for example
    /// "[Atención] Perfiles de usuario". The timestamp uses local time.
    /// </summary>
    public static string BuildReport(IReadOnlyList<SystemDiagnosticResult> results)
    {
        var report = new StringBuilder();
        report.AppendLine("CyleVel - Diagnóstico del sistema");
        report.AppendLine($"Generado: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        report.AppendLine();
        foreach (var result in results)
        {
            report.AppendLine($"[{result.Status}] {result.Component}");
            report.AppendLine(result.Details);
            report.AppendLine();
        }

        // TrimEnd drops the blank line and line break left after the last result.
        return report.ToString().TrimEnd();
    }

    /// <summary>
    /// The machine ID and the Environment values share one try block. Any failure downgrades the
    /// result to a Warning instead of an Error, because this check only reports information.
    /// </summary>
    private static SystemDiagnosticResult CheckEnvironment()
    {
        try
        {
            var machineId = MachineIdProvider.GetMachineId();
            return Information(
                "Equipo",
                $"{Environment.MachineName} · {Environment.UserDomainName}\\{Environment.UserName} · {Environment.OSVersion.VersionString} · ID {machineId}");
        }
        catch (Exception exception)
        {
            return Warning("Equipo", "No se pudo obtener toda la información del equipo. " + exception.Message);
        }
    }

    private static SystemDiagnosticResult CheckService()
    {
        try
        {
            // Reading Status below is what queries the service. If the service is not installed,
            // that read throws and the catch reports an Error.
            using var service = new ServiceController(ServiceName);
            var status = service.Status;
            var startType = service.StartType;
            var details = $"Estado: {GetServiceStatusName(status)} · " +
                          $"Inicio: {GetServiceStartTypeName(startType)}.";

            // Running with an Automatic start gives Success. Running with any other start mode,
            // for example Manual, gives Warning. Every state other than Running, including
            // StartPending, gives Error.
            if (status == ServiceControllerStatus.Running && startType == ServiceStartMode.Automatic)
            {
                return Success("Servicio de impresión", details);
            }

            return status == ServiceControllerStatus.Running
                ? Warning("Servicio de impresión", details)
                : Error("Servicio de impresión", details);
        }
        catch (Exception exception)
        {
            return Error("Servicio de impresión",
                "No se pudo consultar el servicio GPLPrintSpoolerManagement. " + exception.Message);
        }
    }

    /// <summary>
    /// The Task Scheduler COM API is bound late through dynamic. The three references are declared
    /// outside the try so that the finally block can release whichever of them were created, even
    /// if a later call throws.
    /// </summary>
    private static SystemDiagnosticResult CheckScheduledTask(string taskName)
    {
        dynamic? scheduler = null;
        dynamic? folder = null;
        dynamic? task = null;
        try
        {
            // This returns null when the Schedule.Service ProgID is not registered, which is
            // reported as an Error instead of an exception.
            var schedulerType = Type.GetTypeFromProgID("Schedule.Service");
            if (schedulerType is null)
            {
                return Error("Tarea " + taskName, "El Programador de tareas de Windows no está disponible.");
            }

            scheduler = Activator.CreateInstance(schedulerType);
            if (scheduler is null)
            {
                return Error("Tarea " + taskName, "No se pudo iniciar la consulta del Programador de tareas.");
            }

            scheduler.Connect();
            folder = scheduler.GetFolder(TaskFolder);
            // A missing folder or task throws here, and the catch reports it as "not found or
            // could not be queried".
            task = folder.GetTask(taskName);

            bool enabled = task.Enabled;
            // The state numbers follow the Task Scheduler task state values: 1 is disabled, 2 is
            // queued, 3 is ready and 4 is running. Any other value is shown as unknown by
            // GetTaskStateName.
            int state = (int)task.State;
            DateTime lastRun = task.LastRunTime;
            int lastResult = task.LastTaskResult;
            DateTime nextRun = task.NextRunTime;
            // The X8 format prints the 32-bit pattern of the result code, so a negative value such
            // as -1 appears as 0xFFFFFFFF.
            var details = $"Estado: {GetTaskStateName(state)} · " +
                          $"Última ejecución: {FormatTaskDate(lastRun)} · " +
                          $"Resultado: 0x{lastResult:X8} · " +
                          $"Próxima ejecución: {FormatTaskDate(nextRun)}.";

            // The rules apply in order. A disabled task always gives Error. A running task, or a
            // zero last result, gives Success. Otherwise a placeholder last-run date adds a "no
            // runs yet" note to the Warning. Because the rules are ordered, a task that has never
            // run but reports result 0 still counts as Success.
            if (!enabled || state == 1)
            {
                return Error("Tarea " + taskName, details);
            }

            if (state == 4 || lastResult == 0)
            {
                return Success("Tarea " + taskName, details);
            }

            if (lastRun.Year <= 1900)
            {
                return Warning("Tarea " + taskName,
                    "La tarea existe y está habilitada, pero todavía no registra ejecuciones. " + details);
            }

            return Warning("Tarea " + taskName, details);
        }
        catch (Exception exception)
        {
            return Error("Tarea " + taskName, "No se encontró o no se pudo consultar la tarea. " + exception.Message);
        }
        finally
        {
            // Release runs in the reverse order of acquisition. ReleaseComObject ignores null
            // values, so references that were never assigned are harmless here.
            ReleaseComObject(task);
            ReleaseComObject(folder);
            ReleaseComObject(scheduler);
        }
    }

    private static SystemDiagnosticResult CheckLicense()
    {
        // There is no local try here, so an exception from Validate reaches RunCheck. A null
        // Payload is treated as invalid even when IsValid is true.
        var validation = AdminLicenseGuard.Validate();
        if (!validation.IsValid || validation.Payload is null)
        {
            return Error("Licencia", validation.Message);
        }

        var license = validation.Payload;
        // A null ExpiresUtc means no expiry. A set value is converted to local time for display.
        var expires = license.ExpiresUtc.HasValue
            ? "vence el " + license.ExpiresUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            : "sin vencimiento";
        return Success("Licencia", $"Válida · Licenciada a: {license.Customer} · {expires}.");
    }

    private static SystemDiagnosticResult CheckDataDirectory()
    {
        // A missing data folder gives Error without checking Notifications. A data folder without
        // Notifications only gives a Warning.
        if (!Directory.Exists(DataDirectory))
        {
            return Error("Carpeta de datos", "No existe " + DataDirectory + ".");
        }

        if (!Directory.Exists(NotificationsDirectory))
        {
            return Warning("Carpeta de datos", DataDirectory + " existe, pero falta la carpeta Notifications.");
        }

        return Success("Carpeta de datos", DataDirectory + " · Notifications disponible.");
    }

    private static SystemDiagnosticResult CheckProfiles()
    {
        try
        {
            // The file's existence is checked before GetProfiles is called, so a missing file is
            // reported with its path instead of whatever the storage call does.
            if (!File.Exists(ProfilesFilePath))
            {
                return Error("Perfiles de usuario", "No existe " + ProfilesFilePath + ".");
            }

            var profiles = UserProfileStorage.GetProfiles();
            var info = new FileInfo(ProfilesFilePath);
            var backupState = File.Exists(ProfilesBackupFilePath)
                ? "respaldo disponible"
                : "sin respaldo secundario";
            var details = $"{profiles.Count} perfil(es) legible(s) · {FormatFileSize(info.Length)} · {backupState}.";
            // Success needs both at least one readable profile and the backup file. For example, 3
            // profiles without a backup give a Warning, and so do 0 profiles with a backup.
            return profiles.Count > 0 && File.Exists(ProfilesBackupFilePath)
                ? Success("Perfiles de usuario", details)
                : Warning("Perfiles de usuario", details);
        }
        catch (Exception exception)
        {
            return Error("Perfiles de usuario", "No se pudieron leer los perfiles. " + exception.Message);
        }
    }

    private static SystemDiagnosticResult CheckHistory()
    {
        // A missing history database is only a Warning, not an Error.
        if (!File.Exists(HistoryFilePath))
        {
            return Warning("Historial de impresiones", "La base de historial todavía no existe.");
        }

        try
        {
            // ReadOnly mode means the check never creates or changes the database. DefaultTimeout
            // limits the wait on a locked file to 3 seconds.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = HistoryFilePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Shared,
                DefaultTimeout = 3
            };

            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            using var integrity = connection.CreateCommand();
            // quick_check(1) returns at most one row. That row is "ok" when no problem is found,
            // otherwise the first problem message. ExecuteScalar takes that first value.
            integrity.CommandText = "PRAGMA quick_check(1);";
            // A null scalar becomes an empty string. It then fails the "ok" comparison below and
            // yields an Error.
            var integrityResult = Convert.ToString(integrity.ExecuteScalar()) ?? string.Empty;

            using var countCommand = connection.CreateCommand();
            // This count runs even when the integrity result is bad, so the details show both. A
            // missing print_history table throws and is reported by the catch.
            countCommand.CommandText = "SELECT COUNT(*) FROM print_history;";
            var count = Convert.ToInt64(countCommand.ExecuteScalar());
            var fileInfo = new FileInfo(HistoryFilePath);
            var details = $"{count} registro(s) · {FormatFileSize(fileInfo.Length)} · " +
                          $"integridad: {integrityResult}.";
            return string.Equals(integrityResult, "ok", StringComparison.OrdinalIgnoreCase)
                ? Success("Historial de impresiones", details)
                : Error("Historial de impresiones", details);
        }
        catch (Exception exception)
        {
            return Error("Historial de impresiones", "No se pudo abrir la base en modo lectura. " + exception.Message);
        }
    }

    private static SystemDiagnosticResult CheckApplicationFiles()
    {
        // All three executables are expected in the folder of the running program.
        var baseDirectory = AppContext.BaseDirectory;
        string[] files = ["GPLAdmin.exe", "GPLService.exe", "GPLLauncher.exe"];
        var missing = new List<string>();
        var versions = new List<string>();
        var hasMetadataLimitations = false;

        // The loop records both missing files and versions. A missing file later takes precedence
        // over any metadata mismatch.
        foreach (var file in files)
        {
            var path = Path.Combine(baseDirectory, file);
            if (!File.Exists(path))
            {
                missing.Add(file);
                continue;
            }

            var info = FileVersionInfo.GetVersionInfo(path);
            // A null ProductVersion leaves only "name: " in the list.
            versions.Add(file + ": " + info.ProductVersion?.Trim());
            // GPLService.exe is expected to carry an empty company name plus fixed product and
            // description strings, while the other two executables must name the company and
            // product CyleVel; any mismatch only downgrades the result to Warning.
            var expectedPublisherMatches = string.Equals(file, "GPLService.exe", StringComparison.OrdinalIgnoreCase)
                ? string.IsNullOrWhiteSpace(info.CompanyName) &&
                  string.Equals(info.ProductName?.Trim(), "GPL Print Spooler Management", StringComparison.Ordinal) &&
                  string.Equals(info.FileDescription?.Trim(), "Servicio de administración de cola de impresión", StringComparison.Ordinal)
                : string.Equals(info.CompanyName?.Trim(), "Northwind Systems", StringComparison.Ordinal) &&
                  string.Equals(info.ProductName?.Trim(), "CyleVel", StringComparison.Ordinal);
            if (!expectedPublisherMatches)
            {
                hasMetadataLimitations = true;
            }
        }

        // Every missing file is listed, for example "Faltan: GPLService.exe, GPLLauncher.exe.
        // Carpeta: ...".
        if (missing.Count > 0)
        {
            return Error("Archivos de aplicación",
                "Faltan: " + string.Join(", ", missing) + ". Carpeta: " + baseDirectory);
        }

        var details = string.Join(" · ", versions) + ". Carpeta: " + baseDirectory;
        return hasMetadataLimitations
            ? Warning("Archivos de aplicación", "Los archivos existen, pero algunos metadatos no coinciden. " + details)
            : Success("Archivos de aplicación", details);
    }

    /// <summary>
    /// Known states get Spanish labels. Any other value falls back to the enum name.
    /// </summary>
    private static string GetServiceStatusName(ServiceControllerStatus status)
    {
        return status switch
        {
            ServiceControllerStatus.Running => "En ejecución",
            ServiceControllerStatus.Stopped => "Detenido",
            ServiceControllerStatus.StartPending => "Iniciando",
            ServiceControllerStatus.StopPending => "Deteniendo",
            ServiceControllerStatus.Paused => "Pausado",
            ServiceControllerStatus.ContinuePending => "Reanudando",
            ServiceControllerStatus.PausePending => "Pausando",
            _ => status.ToString()
        };
    }

    private static string GetServiceStartTypeName(ServiceStartMode startType)
    {
        return startType switch
        {
            ServiceStartMode.Automatic => "Automático",
            ServiceStartMode.Manual => "Manual",
            ServiceStartMode.Disabled => "Deshabilitado",
            ServiceStartMode.Boot => "Arranque",
            ServiceStartMode.System => "Sistema",
            _ => startType.ToString()
        };
    }

    /// <summary>
    /// Any value outside 1 to 4, including 0, is shown as "Desconocido".
    /// </summary>
    private static string GetTaskStateName(int state)
    {
        return state switch
        {
            1 => "Deshabilitada",
            2 => "En cola",
            3 => "Preparada",
            4 => "En ejecución",
            _ => "Desconocido"
        };
    }

    private static string FormatTaskDate(DateTime value)
    {
        // This uses the same threshold of year 1900 or earlier as CheckScheduledTask uses to
        // detect a task that has never run.
        return value.Year <= 1900 ? "sin registro" : value.ToString("dd/MM/yyyy HH:mm:ss");
    }

    /// <summary>
    /// Sizes use binary units with one decimal place in the current culture. For example, 500 gives
    /// "500 B", 1536 gives "1.5 KB" and 5242880 gives "5.0 MB". There is no unit above MB.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024d:0.0} KB";
        }

        return $"{bytes / 1024d / 1024d:0.0} MB";
    }

    /// <summary>
    /// Null and non-COM values are skipped. FinalReleaseComObject drops every runtime reference to
    /// the COM object. Its exceptions are swallowed so that the finally block in CheckScheduledTask
    /// cannot replace the result being returned.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is null || !Marshal.IsComObject(value))
        {
            return;
        }

        try
        {
            Marshal.FinalReleaseComObject(value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The third argument is the label that BuildReport prints in brackets.
    /// </summary>
    private static SystemDiagnosticResult Success(string component, string details)
    {
        return new SystemDiagnosticResult(component, DiagnosticLevel.Success, "Correcto", details);
    }

    private static SystemDiagnosticResult Warning(string component, string details)
    {
        return new SystemDiagnosticResult(component, DiagnosticLevel.Warning, "Atención", details);
    }

    private static SystemDiagnosticResult Error(string component, string details)
    {
        return new SystemDiagnosticResult(component, DiagnosticLevel.Error, "Error", details);
    }

    private static SystemDiagnosticResult Information(string component, string details)
    {
        return new SystemDiagnosticResult(component, DiagnosticLevel.Information, "Información", details);
    }

    /// <summary>
    /// Static initializers run in textual order. DataDirectory must stay above the paths built from
    /// it, otherwise they would call Path.Combine with a null first argument, which throws.
    /// </summary>
    private static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GPL", "Data");
    private static readonly string ProfilesFilePath = Path.Combine(DataDirectory, "profiles.dat");
    private static readonly string ProfilesBackupFilePath = Path.Combine(DataDirectory, "profiles.backup.dat");
    private static readonly string HistoryFilePath = Path.Combine(DataDirectory, "history.db");
    private static readonly string NotificationsDirectory = Path.Combine(DataDirectory, "Notifications");
}
