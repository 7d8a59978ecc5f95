/*
 * Enforces per-user page quotas by polling every installed printer's queue, pausing each newly
 * seen job and then deleting or resuming it. RunAsync loops every 250 ms, keeps a set of
 * printer|jobId keys, and hands each new job to a fire-and-forget task. That task checks the
 * licence, reads the user's profile from LimiterStorage, waits for a stable page count and then
 * decides. Final decisions take _decisionLock and then the storage lock, so competing jobs read
 * and write quota one at a time. Outcomes are written to HistoryRepository, and some blocks also
 * leave a notice file for the user.
 */
using System.Diagnostics;
using CyleVel.Licensing;

namespace CyleVel.Service;

public class PrintLimiterEngine
{
    /// <summary>
    /// Delay between full queue scans in RunAsync. A new job is noticed roughly this long after it
    /// appears, plus the time one scan takes.
    /// </summary>
    private const int PrinterPollingIntervalMs = 250;

    /// <summary>
    /// Delay between page-count samples in WaitForStablePageCountAsync. Together with
    /// RequiredStableChecks it sets the shortest time a job stays paused before its count is
    /// accepted.
    /// </summary>
    private const int PageCountCheckIntervalMs = 250;

    /// <summary>
    /// Raising this makes counts for slowly spooling jobs more reliable, but every paused job then
    /// waits one more sampling interval for each extra check.
    /// </summary>
    private const int RequiredStableChecks = 3;

    /// <summary>
    /// Upper bound on how long a job stays paused waiting for its count. After it passes, the
    /// caller gets whatever positive count was last seen, and in the enabled path a result of 0
    /// goes to HandleUnknownPageCount.
    /// </summary>
    private const int PageCountTimeoutSeconds = 15;

    /// <summary>
    /// Cap passed to PrinterInterop.ReadJobData when DetectCopies reads spool data looking for an
    /// XPS PrintTicket: 50 × 1024 × 1024 = 52,428,800 bytes.
    /// </summary>
    private const int MaxJobDataBytes = 50 * 1024 * 1024;

    /// <summary>
    /// RunAsync compares against this only once per loop, so the real spacing between reset checks
    /// is this value plus up to one polling delay and one scan.
    /// </summary>
    private static readonly TimeSpan AutomaticResetCheckInterval =
        TimeSpan.FromSeconds(30);

    private readonly ILogger<PrintLimiterEngine> _logger;

    /// <summary>
    /// Holds each user's limiter config and usage. Callers here take its exclusive lock and then
    /// use the WithoutLock load and save methods, so a load, change and save happen as one unit.
    /// </summary>
    private readonly LimiterStorage _storage;

    /// <summary>
    /// Used for listing printers and jobs and for pausing, resuming and deleting jobs. Callers
    /// treat a false result from pause, resume or delete as a failure and record it as an Error in
    /// history.
    /// </summary>
    private readonly PrinterManager _printerManager;

    /// <summary>
    /// Receives one HistoryRecord per decided job through TrySaveHistory. A failed write is only
    /// logged and does not change a decision already carried out.
    /// </summary>
    private readonly HistoryRepository _historyRepository;

    /// <summary>
    /// Serialises the final decision for every job across all users. Two jobs from the same user
    /// that finish counting together can then never both see the same remaining quota and both be
    /// allowed.
    /// </summary>
    private readonly SemaphoreSlim _decisionLock = new(1, 1);

    /// <summary>
    /// Only stores the collaborators. Polling starts when RunAsync is called.
    /// </summary>
    public PrintLimiterEngine(
        ILogger<PrintLimiterEngine> logger,
        LimiterStorage storage,
        PrinterManager printerManager,
        HistoryRepository historyRepository)
    {
        _logger = logger;
        _storage = storage;
        _printerManager = printerManager;
        _historyRepository = historyRepository;
    }

    /// <summary>
    /// Runs until stoppingToken is cancelled. Each pass may apply due resets, lists the installed
    /// printers, fetches every queue, starts processing for keys not seen before and then prunes
    /// keys that no longer appear. Errors for one printer or for the whole scan are logged and the
    /// loop continues after the delay. Jobs already being processed share the same token and
    /// release their paused job through their own cancellation handlers.
    /// </summary>
    public async Task RunAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Motor de control de impresión iniciado.");

        // Read only for the startup log message.
        int profileCount = _storage.GetProfileCount();

        _logger.LogInformation(
            "Almacén de perfiles cargado. Perfiles configurados: {ProfileCount}.",
            profileCount);

        // Measures time since the last reset check. It is restarted after each check so that
        // checks are spaced by AutomaticResetCheckInterval.
        var automaticResetTimer = Stopwatch.StartNew();

        // Runs once at startup, before any job is seen, so a period that ended while the service
        // was stopped resets before the first decision.
        ApplyAutomaticResetsSafely();

        // Restarted after the startup check so the first periodic check waits the full interval.
        automaticResetTimer.Restart();

        // Keys are "printer|jobId", so the same numeric id on two printers counts as two jobs. A
        // key stays known only while the job is still listed, which stops a job from being
        // processed twice across polls.
        var knownJobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Each iteration is one full scan of every printer, followed by a fixed delay.
        while (!stoppingToken.IsCancellationRequested)
        {
            if (automaticResetTimer.Elapsed >= AutomaticResetCheckInterval)
            {
                ApplyAutomaticResetsSafely();

                automaticResetTimer.Restart();
            }

            // Collects every key seen in this scan. At the end it is the set of keys that stay
            // known.
            var currentJobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // If this throws, the whole scan is skipped, including pruning, so knownJobs stays
                // as it was and no job is treated as new.
                string[] printerNames =
                    _printerManager.GetInstalledPrinters();

                foreach (string printerName in printerNames)
                {
                    try
                    {
                        IReadOnlyList<PrintJobInfo> jobs =
                            _printerManager.GetJobs(printerName);

                        foreach (PrintJobInfo job in jobs)
                        {
                            // Example: job 12 on a printer named Office gives the key Office|12.
                            string jobKey = $"{printerName}|{job.JobId}";

                            currentJobs.Add(jobKey);

                            // HashSet.Add returns true only the first time a key is added, so a
                            // job still listed on later polls is not dispatched again.
                            bool isNewJob = knownJobs.Add(jobKey);

                            if (isNewJob)
                            {
                                _logger.LogInformation(
                                    "Nuevo trabajo detectado. Impresora: {PrinterName}, JobId: {JobId}, Documento: {DocumentName}",
                                    job.PrinterName,
                                    job.JobId,
                                    job.DocumentName);

                                // Processing is fire-and-forget, so the polling loop keeps running
                                // while one job waits for its page count. The wrapper catches
                                // every exception, so none goes unobserved.
                                _ = ProcessNewJobSafelyAsync(
                                    job,
                                    stoppingToken);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged as a warning because only this printer is skipped. The other
                        // printers are still scanned in the same pass.
                        _logger.LogWarning(
                            ex,
                        "Error al consultar los trabajos de la impresora {PrinterName}.",
                            printerName);

                        // The printer's known jobs stay known, so a failed query does not make
                        // them new again on the next poll.
                        currentJobs.UnionWith(
                            knownJobs.Where(
                                jobKey => jobKey.StartsWith(printerName + "|", StringComparison.OrdinalIgnoreCase)));
                    }
                }

                // Keys for jobs no longer in any queue are dropped, so the set does not grow
                // without bound. A printer whose query threw keeps its jobs, added above.
                knownJobs.RemoveWhere(
                    jobKey => !currentJobs.Contains(jobKey)
                );
            }
            catch (Exception ex)
            {
                // Reached when listing printers or pruning throws. The scan is abandoned and
                // retried after the delay.
                _logger.LogError(
                    ex,
                    "Error general al consultar las impresoras instaladas."
                
            );
            }

            // The token ends the delay early on shutdown, and the resulting
            // OperationCanceledException leaves RunAsync.
            await Task.Delay(
                PrinterPollingIntervalMs,
                stoppingToken);
        }
    }

    /// <summary>
    /// Asks storage to reset every profile whose period has ended, measured against the local
    /// clock. Any exception is logged and swallowed, so a failed reset check does not stop polling;
    /// the next attempt comes from the timer in RunAsync.
    /// </summary>
    private void ApplyAutomaticResetsSafely()
    {
        try
        {
            int automaticResets =
                _storage.ApplyAutomaticResets(
                    DateTimeOffset.Now);

            // The return value is the number of profiles reset. Zero is the common case and is not
            // logged.
            if (automaticResets > 0)
            {
                _logger.LogInformation(
                    "Se aplicó el reseteo automático a {ResetCount} perfil(es).",
                    automaticResets);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "No se pudo completar la comprobación periódica de reseteos. Se volverá a intentar dentro de 30 segundos.");
        }
    }

    /// <summary>
    /// Top of each fire-and-forget task. A cancellation caused by shutdown ends quietly. An
    /// OperationCanceledException from any other token, and any other exception, is logged with the
    /// job id and printer, so one failing job does not reach the polling loop or other jobs.
    /// </summary>
    private async Task ProcessNewJobSafelyAsync(
        PrintJobInfo job,
        CancellationToken stoppingToken)
    {
        try
        {
            await ProcessNewJobAsync(
                job,
                stoppingToken);
        }
        catch (OperationCanceledException)
            when (stoppingToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error inesperado al procesar el trabajo {JobId} de la impresora {PrinterName}.",
                job.JobId,
                job.PrinterName);
        }
    }

    /// <summary>
    /// Decides one job in this order: resolve the user, pause, check the licence, read the profile
    /// for the fast paths, wait for a stable page count, then decide under _decisionLock and the
    /// storage lock. Paths that allow a counted job add its pages to UsedPages. Paths that block
    /// leave usage unchanged.
    /// </summary>
    private async Task ProcessNewJobAsync(
        PrintJobInfo job,
        CancellationToken stoppingToken)
    {
        // Resolved once from the spooler's user name. The UserKey selects the stored profile and
        // the folder for the licence notification.
        PrintUserIdentity userIdentity =
            UserIdentityResolver.Resolve(job.UserName);

        // The job is paused before the licence check and before the page wait. It cannot print
        // while the decision is pending. Every path below must resume or delete it, or it stays
        // held.
        bool paused = _printerManager.PauseJob(
            job.PrinterName,
            job.JobId);

        // Continuing without a pause would let the job print while the decision is made, so the
        // job is left alone and only recorded.
        if (!paused)
        {
            _logger.LogWarning(
                "No se pudo pausar el trabajo {JobId} de la impresora {PrinterName}.",
                job.JobId,
                job.PrinterName);

            // Pausing failed, so the job may already be printing. It is recorded as an error
            // without charging the quota.
            TrySaveHistoryWithCurrentState(
                job,
                job.TotalPages > 0
                    ? job.TotalPages
                    : null,
                "Error",
                "No se pudo pausar el trabajo para aplicar la política de impresión.",
                "La orden de pausa devolvió false. El trabajo pudo continuar sin ser controlado.");

            return;
        }

        _logger.LogInformation(
            "Trabajo {JobId} pausado. Esperando cantidad de páginas...",
            job.JobId);

        // Validated for each job after the pause and before any profile is read. An invalid
        // licence therefore blocks jobs even for users whose limiter is disabled.
        LicenseValidationResult licenseResult =
            ServiceLicenseGuard.Validate();

        if (!licenseResult.IsValid)
        {
            // An invalid licence fails closed. The job is deleted whatever the user's profile
            // says, and no quota is read or charged.
            bool licenseDeleted =
                _printerManager.DeleteJob(
                    job.PrinterName,
                    job.JobId);

            if (licenseDeleted)
            {
                _logger.LogWarning(
                    "IMPRESIÓN BLOQUEADA. Licencia inválida o no activada. Trabajo {JobId}. Motivo: {LicenseMessage}",
                    job.JobId,
                    licenseResult.Message);
            }
            else
            {
                _logger.LogError(
                    "El trabajo {JobId} debía bloquearse por licencia inválida o no activada, pero no pudo eliminarse de la cola. Motivo: {LicenseMessage}",
                    job.JobId,
                    licenseResult.Message);
            }

            // The user is notified in both outcomes, even when deletion failed and the job stays
            // paused.
            LicenseNotificationWriter.NotifyInvalidLicense(
                userIdentity.UserKey);

            // Pages is null because no page count has been taken at this point.
            TrySaveHistoryWithCurrentState(
                job,
                pages: null,
                result: licenseDeleted
                    ? "Bloqueada"
                    : "Error",
                reason: licenseDeleted
                    ? "Licencia inválida o no activada."
                    : "No se pudo eliminar un trabajo con licencia inválida o no activada.",
                technicalDetails: licenseResult.Message);

            return;
        }

        // The null-conditional logs an empty customer instead of throwing when Payload is null.
        _logger.LogInformation(
            "Licencia válida para {Customer}. Trabajo {JobId}. Esperando cantidad de páginas...",
            licenseResult.Payload?.Customer,
            job.JobId);

        // Everything from here runs inside a try. Its handlers resume the job on shutdown and
        // delete it on any other failure.
        try
        {
            UserLimiterProfile priorProfile;

            // This first read only picks the disabled or zero-limit fast paths. The profile is
            // loaded again under both locks after the page wait, because settings or usage may
            // change during that wait of up to 15 seconds.
            using (_storage.AcquireExclusiveLock(stoppingToken))
            {
                priorProfile =
                    _storage.LoadUserProfileWithoutLock(userIdentity);
            }

            // A disabled limiter skips the zero-limit check and the quota decision. The job is
            // still counted for history by HandleDisabledLimiterAsync.
            if (!priorProfile.Config.IsEnabled)
            {
                await HandleDisabledLimiterAsync(
                    job,
                    userIdentity,
                    stoppingToken);

                return;
            }

            // A zero limit blocks at once without waiting for a page count, because no positive
            // count could fit.
            if (priorProfile.Config.MaxPages == 0)
            {
                HandleZeroLimit(
                    job,
                    priorProfile.Config,
                    priorProfile.State);

                return;
            }

            // The job stays paused for this wait, up to 15 seconds. No lock is held, so other jobs
            // can be decided meanwhile.
            uint pages =
                await WaitForStablePageCountAsync(
                    job.PrinterName,
                    job.JobId,
                    stoppingToken);

            // Taken before the storage lock, as in HandleDisabledLimiterAsync. Keeping this order
            // in any new path stops two tasks from each holding one lock while waiting for the
            // other.
            await _decisionLock.WaitAsync(stoppingToken);

            try
            {
                using IDisposable storageLock =
                    _storage.AcquireExclusiveLock(stoppingToken);

                // This reload is the profile the decision rests on. The earlier priorProfile is no
                // longer used.
                UserLimiterProfile profile =
                    _storage.LoadUserProfileWithoutLock(
                        userIdentity);

                LimiterConfig config =
                    profile.Config;

                LimiterState state =
                    profile.State;

                // Rechecked after the wait. If the limiter was disabled meanwhile, the job is let
                // through and charged like any other disabled-limiter job.
                if (!config.IsEnabled)
                {
                    // Uses the count just measured, or job.TotalPages when that count is 0, as the
                    // usage to add.
                    HandleDisabledLimiter(
                        job,
                        profile,
                        GetHistoryPageCount(job, pages));

                    return;
                }

                // A due reset is applied here too, not only by the 30-second timer. A job that
                // arrives just after the period ends is then measured against a fresh counter.
                // When no reset applies, nothing is saved.
                bool automaticResetApplied =
                    AutomaticResetPolicy.ApplyIfNeeded(
                        config,
                        state,
                        DateTimeOffset.Now);

                // Saved at once, so the reset persists even when a later step returns without
                // saving, as the zero-limit and unknown-count paths do.
                if (automaticResetApplied)
                {
                    _storage.SaveUserProfileWithoutLock(
                        profile);

                    _logger.LogInformation(
                        "Se aplicó automáticamente el reinicio del contador. Utilizadas: 0."
                    
                    );
                }

                // Checked again because the limit may have been set to 0 during the page wait.
                if (config.MaxPages == 0)
                {
                    HandleZeroLimit(
                        job,
                        config,
                        state);

                    return;
                }

                // A count of 0 means no positive count was seen before the timeout, or the job
                // left the queue before any count. The profile's BlockWhenPageCountUnknown setting
                // decides what happens.
                if (pages == 0)
                {
                    HandleUnknownPageCount(
                        job,
                        config,
                        state);

                    return;
                }

                // Copies come from the job's PrintTicket or DEVMODE and are at least 1.
                int copies = DetectCopies(job);
                long copiesRequiredPages;

                try
                {
                    checked
                    {
                        // Multiplying as long with checked guards the product. For example, 10
                        // pages × 3 copies = 30 required pages. An overflow deletes the job
                        // instead of charging a wrapped value.
                        copiesRequiredPages = (long)pages * copies;
                    }
                }
                catch (OverflowException)
                {
                    _logger.LogError(
                        "La cantidad total de páginas del trabajo {JobId} excede el valor admitido. Se bloqueará por seguridad.",
                        job.JobId);

                    bool notRepresentableDeleted =
                        _printerManager.DeleteJob(
                            job.PrinterName,
                            job.JobId);

                    TrySaveHistory(
                        new HistoryRecord
                        {
                            JobId = job.JobId,
                            UserName = GetHistoryUserName(job),
                            PrinterName = job.PrinterName,
                            DocumentName = string.IsNullOrWhiteSpace(job.DocumentName) ? "(sin nombre)" : job.DocumentName,
                            Pages = null,
                            Result = notRepresentableDeleted ? "Bloqueada" : "Error",
                            Reason = "La cantidad total de páginas excede el valor admitido.",
                            UsedPagesBefore = state.UsedPages,
                            UsedPagesAfter = state.UsedPages,
                            MaxPages = config.MaxPages,
                            ResetPeriod = config.ResetPeriod.ToString(),
                            TechnicalDetails = notRepresentableDeleted ? null : "No se pudo eliminar el trabajo después del desbordamiento."
                        });

                    return;
                }

                // Clamped at 0 so a profile whose usage already exceeds MaxPages, for example
                // after the limit was lowered, shows 0 remaining instead of a negative number.
                long remainingPages = Math.Max(
                    0,
                    config.MaxPages - state.UsedPages);

                _logger.LogInformation(
                    "Trabajo {JobId}: {PagesPerCopy} página(s) × {Copies} copia(s) = {RequiredPages} página(s). Disponibles: {RemainingPages}.",
                    job.JobId,
                    pages,
                    copies,
                    copiesRequiredPages,
                    remainingPages);

                // A job that exactly uses up the remainder is allowed. With MaxPages 100 and
                // UsedPages 90, a job of 10 pages passes and one of 11 is blocked.
                if (copiesRequiredPages > remainingPages)
                {
                    // Deleting the job is the block. Usage is untouched in both outcomes because
                    // nothing has been reserved yet.
                    bool deleted = _printerManager.DeleteJob(
                        job.PrinterName,
                        job.JobId);

                    if (deleted)
                    {
                        // Written only after a successful delete, so no notice is produced for a
                        // job that is still sitting paused.
                        WritePrintLimitNotification(
                            job,
                            copiesRequiredPages,
                            remainingPages,
                            config.MaxPages,
                            state.UsedPages);

                        _logger.LogWarning(
                            "IMPRESIÓN BLOQUEADA. Trabajo {JobId}: requiere {RequiredPages} página(s) y quedan {RemainingPages}.",
                            job.JobId,
                            copiesRequiredPages,
                            remainingPages);

                        TrySaveHistory(new HistoryRecord
                        {
                            JobId = job.JobId,
                            UserName = GetHistoryUserName(job),
                            PrinterName = job.PrinterName,
                            DocumentName = string.IsNullOrWhiteSpace(job.DocumentName) ? "(sin nombre)" : job.DocumentName,
                            Pages = copiesRequiredPages,
                            Result = "Bloqueada",
                            Reason = $"Excede el límite: requiere {copiesRequiredPages} página(s) y quedan {remainingPages}.",
                            UsedPagesBefore = state.UsedPages,
                            UsedPagesAfter = state.UsedPages,
                            MaxPages = config.MaxPages,
                            ResetPeriod = config.ResetPeriod.ToString()
                        });
                    }
                    else
                    {
                        // A job that could not be deleted was never resumed, so it stays paused.
                        // It is recorded as Error rather than Bloqueada.
                        _logger.LogError(
                            "El trabajo {JobId} debía bloquearse, pero no pudo eliminarse de la cola.",
                            job.JobId);

                        TrySaveHistory(new HistoryRecord
                        {
                            JobId = job.JobId,
                            UserName = GetHistoryUserName(job),
                            PrinterName = job.PrinterName,
                            DocumentName = string.IsNullOrWhiteSpace(job.DocumentName) ? "(sin nombre)" : job.DocumentName,
                            Pages = copiesRequiredPages,
                            Result = "Error",
                            Reason = "No se pudo eliminar de la cola un trabajo que excedía el límite.",
                            UsedPagesBefore = state.UsedPages,
                            UsedPagesAfter = state.UsedPages,
                            MaxPages = config.MaxPages,
                            ResetPeriod = config.ResetPeriod.ToString(),
                            TechnicalDetails = "La orden de eliminación devolvió false. El trabajo quedó pausado por seguridad."
                        });
                    }

                    return;
                }

                // Kept for the history record and for the rollback if resuming fails. Example:
                // UsedPages 90 and a 10-page job give usedPagesBefore 90 and UsedPages 100.
                long usedPagesBefore = state.UsedPages;
                // The quota is reserved before the job is resumed. If resuming fails, the charge
                // is rolled back under the same lock, so a job that never prints is never counted.
                state.UsedPages += copiesRequiredPages;

                // Guardar inmediatamente para evitar que otro trabajo
                // use información de cupo antigua.
                _storage.SaveUserProfileWithoutLock(
                    profile);

                _logger.LogInformation(
                        "Contador actualizado. Trabajo {JobId}: +{RequiredPages}. Total utilizadas: {UsedPages} de {MaxPages}.",
                    job.JobId,
                    copiesRequiredPages,
                    state.UsedPages,
                    config.MaxPages);

                // Resumed while both locks are still held, so no other decision reads the reserved
                // count until this job's outcome is settled.
                bool resumed = _printerManager.ResumeJob(
                    job.PrinterName,
                    job.JobId);

                if (resumed)
                {
                    _logger.LogInformation(
                        "IMPRESIÓN PERMITIDA. Trabajo {JobId} reanudado.",
                        job.JobId);

                    // UsedPagesBefore and UsedPagesAfter differ here by exactly
                    // copiesRequiredPages.
                    TrySaveHistory(new HistoryRecord
                    {
                        JobId = job.JobId,
                        UserName = GetHistoryUserName(job),
                        PrinterName = job.PrinterName,
                        DocumentName = string.IsNullOrWhiteSpace(job.DocumentName) ? "(sin nombre)" : job.DocumentName,
                        Pages = copiesRequiredPages,
                        Result = "Permitida",
                        Reason = "Dentro del límite configurado.",
                        UsedPagesBefore = usedPagesBefore,
                        UsedPagesAfter = state.UsedPages,
                        MaxPages = config.MaxPages,
                        ResetPeriod = config.ResetPeriod.ToString()
                    });
                }
                else
                {
                    // Rolls back the reservation made above and saves it again while the storage
                    // lock is still held. No other decision can have read the higher value in
                    // between.
                    state.UsedPages = usedPagesBefore;
                    _storage.SaveUserProfileWithoutLock(
                        profile);

                    // The job could not be resumed, so it is deleted instead of being left held.
                    // If deletion also fails it stays paused, and the history text says which case
                    // happened.
                    bool deletedAfterResumeFailure =
                        _printerManager.DeleteJob(
                            job.PrinterName,
                            job.JobId);

                    _logger.LogError(
                        "No se pudo reanudar el trabajo {JobId}. Se revirtió el contador y se intentó eliminar el trabajo.",
                        job.JobId);

                    TrySaveHistory(new HistoryRecord
                    {
                        JobId = job.JobId,
                        UserName = GetHistoryUserName(job),
                        PrinterName = job.PrinterName,
                        DocumentName = string.IsNullOrWhiteSpace(job.DocumentName) ? "(sin nombre)" : job.DocumentName,
                        Pages = copiesRequiredPages,
                        Result = "Error",
                        Reason = "No se pudo reanudar el trabajo después de reservar el cupo.",
                        UsedPagesBefore = usedPagesBefore,
                        UsedPagesAfter = state.UsedPages,
                        MaxPages = config.MaxPages,
                        ResetPeriod = config.ResetPeriod.ToString(),
                        TechnicalDetails = deletedAfterResumeFailure
                            ? "El contador fue revertido y el trabajo fue eliminado."
                            : "El contador fue revertido, pero el trabajo permaneció pausado porque no pudo eliminarse."
                    });
                }

            }
            finally
            {
                // Released in finally, so any exception from storage or the printer calls does not
                // leave later decisions waiting on the lock.
                _decisionLock.Release();
            }
        }
        catch (OperationCanceledException)
            when (stoppingToken.IsCancellationRequested)
        {
            // On shutdown the paused job is released rather than left stuck in the queue. It is
            // resumed without being charged, and then the cancellation is rethrown to end
            // processing.
            _printerManager.ResumeJob(
                job.PrinterName,
                job.JobId);

            // Rethrown so ProcessNewJobSafelyAsync sees a shutdown cancellation and exits without
            // logging an error.
            throw;
        }
        catch (Exception ex)
        {
            // Any unexpected failure after the pause fails closed. The job is deleted rather than
            // resumed.
            _logger.LogError(
                ex,
                "Se produjo un error al decidir sobre el trabajo {JobId}. Por seguridad, se intentará bloquear.",
                job.JobId);

            // The result of the delete chooses between Bloqueada and Error for the record.
            bool deletedAfterError =
                _printerManager.DeleteJob(
                    job.PrinterName,
                    job.JobId);

            // A fresh snapshot is read because the decision's profile is out of scope here. Pages
            // is null because the failure may have come before any count.
            TrySaveHistoryWithCurrentState(
                job,
                pages: null,
                result: deletedAfterError
                    ? "Bloqueada"
                    : "Error",
                reason: deletedAfterError
                    ? "El trabajo fue bloqueado por un error interno al aplicar la política."
                    : "No se pudo bloquear el trabajo después de un error interno.",
                technicalDetails: ex.Message);
        }
    }

    /// <summary>
    /// Handles a job whose limiter was disabled at the first read. It still waits for a page count,
    /// but a counting failure other than shutdown only logs a warning, because the job is allowed
    /// either way. The final update runs under both locks, in the same order as the enabled path,
    /// so the usage increment does not race other decisions.
    /// </summary>
    private async Task HandleDisabledLimiterAsync(
        PrintJobInfo job,
        PrintUserIdentity userIdentity,
        CancellationToken stoppingToken)
    {
        // If counting fails, this stays 0 and GetHistoryPageCount falls back to job.TotalPages
        // from the first poll.
        uint pagesPerCopy = 0;

        try
        {
            pagesPerCopy = await WaitForStablePageCountAsync(
                job.PrinterName,
                job.JobId,
                stoppingToken);
        }
        catch (OperationCanceledException)
            when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown during the wait resumes the job uncharged before rethrowing, as the enabled
            // path does.
            _printerManager.ResumeJob(
                job.PrinterName,
                job.JobId);

            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "No se pudo determinar la cantidad de páginas del trabajo {JobId} con la limitación desactivada. La impresión se permitirá igualmente.",
                job.JobId);
        }

        // Example: a stable count of 4 with 2 copies gives 8. A count of 0 from the wait and a
        // TotalPages of 0 from the first poll give null.
        long? pages = GetHistoryPageCount(
            job,
            pagesPerCopy);

        // Usage is loaded and saved only after these locks are held, so the pages are added to the
        // latest stored value.
        await _decisionLock.WaitAsync(stoppingToken);

        try
        {
            using IDisposable storageLock =
                _storage.AcquireExclusiveLock(stoppingToken);

            UserLimiterProfile profile =
                _storage.LoadUserProfileWithoutLock(
                    userIdentity);

            HandleDisabledLimiter(
                job,
                profile,
                pages);
        }
        finally
        {
            _decisionLock.Release();
        }
    }

    /// <summary>
    /// Returns the total pages to record for a job, which is pages per copy times detected copies,
    /// or null when unknown. DetectCopies reads the job's spool data, so any call with a positive
    /// count also performs that read.
    /// </summary>
    private long? GetHistoryPageCount(
        PrintJobInfo job,
        uint pagesPerCopy)
    {
        // A stable count is preferred. Otherwise the spooler's initial TotalPages is used, and if
        // both are 0 the result is null, meaning unknown.
        uint pages = pagesPerCopy > 0
            ? pagesPerCopy
            : job.TotalPages;

        if (pages == 0)
        {
            return null;
        }

        try
        {
            checked
            {
                return (long)pages * DetectCopies(job);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "No se pudo determinar la cantidad de copias del trabajo {JobId}. Se registrarán al menos {Pages} página(s).",
                job.JobId,
                pages);

            // If copy detection throws, at least one copy is recorded. The checked multiply itself
            // cannot overflow here, since a uint times an int always fits in a long.
            return pages;
        }
    }

    /// <summary>
    /// Resumes the job and, if that succeeded and the page count is known, adds the pages to
    /// UsedPages and saves. It then writes a history record. The caller must hold the storage lock
    /// because the save uses SaveUserProfileWithoutLock. A job that could not be resumed is not
    /// charged and stays paused.
    /// </summary>
    private void HandleDisabledLimiter(
        PrintJobInfo job,
        UserLimiterProfile profile,
        long? pages)
    {
        LimiterConfig config = profile.Config;
        LimiterState state = profile.State;

        // Captured before any change, so the history record and the rollback use the value read
        // under the lock.
        long usedPagesBefore = state.UsedPages;

        bool resumed = _printerManager.ResumeJob(
            job.PrinterName,
            job.JobId);

        string? technicalDetails = null;

        // With the limiter disabled, usage is still counted so the history stays complete. If that
        // update fails, the job has still been allowed and only the counter is rolled back.
        if (resumed && pages.HasValue && pages.Value > 0)
        {
            try
            {
                checked
                {
                    // checked turns an overflow of the long counter into an exception, which the
                    // catch below turns into a rollback.
                    state.UsedPages += pages.Value;
                }

                _storage.SaveUserProfileWithoutLock(profile);
            }
            catch (Exception ex)
            {
                // Restores the in-memory value, so the history record does not show an increment
                // that may not have been saved.
                state.UsedPages = usedPagesBefore;

                technicalDetails =
                    "La impresión fue permitida, pero no se pudo actualizar el contador: " +
                    ex.Message;

                _logger.LogWarning(
                    ex,
                    "No se pudo actualizar el contador sin límite para el trabajo {JobId}.",
                    job.JobId);
            }
        }
        else if (!resumed)
        {
            technicalDetails =
                "La orden de reanudación devolvió false. El trabajo permaneció pausado.";
        }

        // Written for every outcome. Result is Permitida only when the resume succeeded.
        TrySaveHistory(new HistoryRecord
        {
            JobId = job.JobId,
            UserName = GetHistoryUserName(job),
            PrinterName = job.PrinterName,
            DocumentName = string.IsNullOrWhiteSpace(job.DocumentName)
                ? "(sin nombre)"
                : job.DocumentName,
            Pages = pages,
            Result = resumed ? "Permitida" : "Error",
            Reason = resumed
                ? "Limitación desactivada para el usuario."
                : "No se pudo reanudar un trabajo con la limitación desactivada.",
            UsedPagesBefore = usedPagesBefore,
            UsedPagesAfter = state.UsedPages,
            MaxPages = config.MaxPages,
            ResetPeriod = config.ResetPeriod.ToString(),
            TechnicalDetails = technicalDetails
        });

        if (resumed)
        {
            _logger.LogInformation(
                "IMPRESIÓN PERMITIDA. La limitación está desactivada para el usuario {UserName}. Trabajo {JobId}.",
                job.UserName,
                job.JobId);

            return;
        }

        _logger.LogError(
            "No se pudo reanudar el trabajo {JobId} con la limitación desactivada.",
            job.JobId);
    }

    /// <summary>
    /// Deletes a job for a user whose MaxPages is 0 and records it. It is called from the fast path
    /// before counting and again after the page wait, and it never changes usage. Pages comes from
    /// the first poll's TotalPages because no measured count is passed in.
    /// </summary>
    private void HandleZeroLimit(
        PrintJobInfo job,
        LimiterConfig config,
        LimiterState state)
    {
        bool deleted = _printerManager.DeleteJob(
            job.PrinterName,
            job.JobId);

        if (deleted)
        {
            WritePrintLimitNotification(
                job,
                requiredPages: 0,
                remainingPages: 0,
                maxPages: 0,
                usedPages: state.UsedPages);
        }

        TrySaveHistory(new HistoryRecord
        {
            JobId = job.JobId,
            UserName = GetHistoryUserName(job),
            PrinterName = job.PrinterName,
            DocumentName = string.IsNullOrWhiteSpace(job.DocumentName) ? "(sin nombre)" : job.DocumentName,
            Pages = job.TotalPages > 0 ? job.TotalPages : null,
            Result = deleted ? "Bloqueada" : "Error",
            Reason = deleted ? "El límite del usuario está configurado en 0 páginas." : "No se pudo eliminar un trabajo de un usuario con límite 0.",
            UsedPagesBefore = state.UsedPages,
            UsedPagesAfter = state.UsedPages,
            MaxPages = config.MaxPages,
            ResetPeriod = config.ResetPeriod.ToString(),
            TechnicalDetails = deleted ? null : "La orden de eliminación devolvió false. El trabajo quedó pausado por seguridad."
        });

        if (deleted)
        {
            _logger.LogWarning(
                "IMPRESIÓN BLOQUEADA. El usuario {UserName} tiene un límite de 0 páginas. Trabajo {JobId}.",
                job.UserName,
                job.JobId);
        }
        else
        {
            _logger.LogError(
                "No se pudo eliminar el trabajo {JobId} de un usuario con límite 0.",
                job.JobId);
        }
    }

    /// <summary>
    /// Leaves a key=value text file describing the block, in a per-user folder under the common
    /// application data folder, keyed by UserKey. Any failure is logged as a warning only, so a
    /// missing notice does not reverse a block that has already happened.
    /// </summary>
    private void WritePrintLimitNotification(
        PrintJobInfo job,
        long requiredPages,
        long remainingPages,
        long maxPages,
        long usedPages)
    {
        try
        {
            PrintUserIdentity identity =
                UserIdentityResolver.Resolve(job.UserName);

            string notificationDirectory = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData),
                "GPL",
                "Data",
                "Notifications",
                identity.UserKey);

            // CreateDirectory succeeds when the folder already exists, so it can run on every
            // call.
            Directory.CreateDirectory(notificationDirectory);

            string noticePath = Path.Combine(
                notificationDirectory,
                "print-limit-reached.notice");

            // Written to a .tmp file and then moved over the notice, so a reader never sees a
            // half-written file. A newer block overwrites any earlier notice for the same user.
            string temporaryPath = noticePath + ".tmp";

            // One key=value pair per line. The timestamp uses the round-trip O format.
            string content =
                $"Utc={DateTimeOffset.UtcNow:O}" + Environment.NewLine +
                $"JobId={job.JobId}" + Environment.NewLine +
                $"Printer={job.PrinterName}" + Environment.NewLine +
                $"Document={job.DocumentName}" + Environment.NewLine +
                $"RequiredPages={requiredPages}" + Environment.NewLine +
                $"RemainingPages={remainingPages}" + Environment.NewLine +
                $"UsedPages={usedPages}" + Environment.NewLine +
                $"MaxPages={maxPages}" + Environment.NewLine;

            File.WriteAllText(
                temporaryPath,
                content);

            // overwrite: true lets the move replace an older notice. Without it, a second block
            // for the same user would throw and be logged as a failed notification.
            File.Move(
                temporaryPath,
                noticePath,
                overwrite: true);

            _logger.LogInformation(
                "Notificación de límite alcanzado generada para el trabajo {JobId}.",
                job.JobId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "La impresión fue bloqueada, pero no se pudo generar la notificación visual para el trabajo {JobId}.",
                job.JobId);
        }
    }

    /// <summary>
    /// Resolves the user name stored in history, so these records use the same name form as
    /// TrySaveHistoryWithCurrentState.
    /// </summary>
    private static string GetHistoryUserName(PrintJobInfo job)
    {
        return UserIdentityResolver.Resolve(job.UserName)
            .UserName;
    }

    /// <summary>
    /// Adds a record and swallows any failure. History is a side record, and a decision already
    /// carried out on the spooler is not undone when this fails.
    /// </summary>
    private void TrySaveHistory(HistoryRecord record)
    {
        try
        {
            _historyRepository.Add(record);

            _logger.LogInformation(
                "Evento guardado en el historial. Trabajo {JobId}, resultado: {Result}.",
                record.JobId,
                record.Result);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "No se pudo guardar el evento del trabajo {JobId} en el historial.",
                record.JobId);
        }
    }

    /// <summary>
    /// Builds a history record when the caller has no profile in hand, reading a snapshot of the
    /// user's config and usage. UsedPagesBefore and UsedPagesAfter are the same because these paths
    /// charge nothing.
    /// </summary>
    private void TrySaveHistoryWithCurrentState(
        PrintJobInfo job,
        long? pages,
        string result,
        string reason,
        string? technicalDetails)
    {
        try
        {
            PrintUserIdentity identity =
                UserIdentityResolver.Resolve(job.UserName);

            UserLimiterProfile profile =
                _storage.LoadSnapshotForUser(identity);

            TrySaveHistory(new HistoryRecord
            {
                JobId = job.JobId,
                UserName = identity.UserName,
                PrinterName = job.PrinterName,
                DocumentName = string.IsNullOrWhiteSpace(job.DocumentName)
                    ? "(sin nombre)"
                    : job.DocumentName,
                Pages = pages,
                Result = result,
                Reason = reason,
                UsedPagesBefore = profile.State.UsedPages,
                UsedPagesAfter = profile.State.UsedPages,
                MaxPages = profile.Config.MaxPages,
                ResetPeriod = profile.Config.ResetPeriod.ToString(),
                TechnicalDetails = technicalDetails
            });
        }
        catch (Exception ex)
        {
            // If the snapshot cannot be read, no history record is written for this job. Only this
            // error log remains.
            _logger.LogError(
                ex,
                "No se pudo obtener el estado para guardar el evento del trabajo {JobId} en el historial.",
                job.JobId);
        }
    }

    /// <summary>
    /// Returns the number of copies for a job, at least 1. It queries the DEVMODE copies first,
    /// then reads up to MaxJobDataBytes of spool data, which XpsPrintTicketReader searches for a
    /// copy count.
    /// </summary>
    private int DetectCopies(PrintJobInfo job)
    {
        int devModeCopies = PrinterInterop.GetJobCopies(
            job.PrinterName,
            job.JobId);

        // A copy count of 0 or a negative value is treated as 1, so a job is never charged as zero
        // pages.
        devModeCopies = Math.Max(1, devModeCopies);

        // Read on every call, even when DEVMODE already gave a value, because a ticket value wins
        // whenever it is found.
        byte[] jobData = PrinterInterop.ReadJobData(
            job.PrinterName,
            job.JobId,
            MaxJobDataBytes);

        // Copies from the XPS PrintTicket take priority over the DEVMODE value. DEVMODE is used
        // only when the ticket cannot be read. Up to MaxJobDataBytes of spool data is read for
        // this.
        if (XpsPrintTicketReader.TryGetJobCopies(
            jobData,
            out int ticketCopies,
            out string sourceEntry))
        {
            // Example: a ticket value of 0 becomes 1, the same floor applied to DEVMODE.
            ticketCopies = Math.Max(1, ticketCopies);

            _logger.LogInformation(
                "Trabajo {JobId}: copias detectadas desde PrintTicket XPS = {Copies}.",
                job.JobId,
                ticketCopies);

            return ticketCopies;
        }

        _logger.LogInformation(
            "Trabajo {JobId}: copias detectadas desde DEVMODE = {Copies}.",
            job.JobId,
            devModeCopies);

        return devModeCopies;
    }

    /// <summary>
    /// Applies the profile's BlockWhenPageCountUnknown setting to a job whose count is 0. Blocking
    /// deletes the job, and allowing resumes it without touching UsedPages. If the delete or resume
    /// fails, the job stays paused and is recorded as Error.
    /// </summary>
    private void HandleUnknownPageCount(
        PrintJobInfo job,
        LimiterConfig config,
        LimiterState state)
    {
        if (config.BlockWhenPageCountUnknown)
        {
            // Runs while the caller still holds both locks.
            bool deleted = _printerManager.DeleteJob(
                job.PrinterName,
                job.JobId);

            if (deleted)
            {
                _logger.LogWarning(
                    "IMPRESIÓN BLOQUEADA. No se pudo determinar la cantidad de páginas del trabajo {JobId}.",
                    job.JobId);

                TrySaveHistory(new HistoryRecord
                {
                    JobId = job.JobId,
                    UserName = GetHistoryUserName(job),
                    PrinterName = job.PrinterName,
                    DocumentName = string.IsNullOrWhiteSpace(job.DocumentName) ? "(sin nombre)" : job.DocumentName,
                    Pages = null,
                    Result = "Bloqueada",
                    Reason = "Cantidad de páginas desconocida. La configuración indica bloquear.",
                    UsedPagesBefore = state.UsedPages,
                    UsedPagesAfter = state.UsedPages,
                    MaxPages = config.MaxPages,
                    ResetPeriod = config.ResetPeriod.ToString()
                });
            }
            else
            {
                _logger.LogError(
                    "El trabajo {JobId} debía bloquearse por cantidad de páginas desconocida, pero no pudo eliminarse.",
                    job.JobId);

                TrySaveHistory(new HistoryRecord
                {
                    JobId = job.JobId,
                    UserName = GetHistoryUserName(job),
                    PrinterName = job.PrinterName,
                    DocumentName = string.IsNullOrWhiteSpace(job.DocumentName) ? "(sin nombre)" : job.DocumentName,
                    Pages = null,
                    Result = "Error",
                    Reason = "No se pudo eliminar un trabajo con cantidad de páginas desconocida.",
                    UsedPagesBefore = state.UsedPages,
                    UsedPagesAfter = state.UsedPages,
                    MaxPages = config.MaxPages,
                    ResetPeriod = config.ResetPeriod.ToString(),
                    TechnicalDetails = "La orden de eliminación devolvió false. El trabajo quedó pausado por seguridad."
                });
            }
        }
        else
        {
            // Resumed without charging, so this job's pages are never added to the user's usage
            // for the period.
            bool resumed = _printerManager.ResumeJob(
                job.PrinterName,
                job.JobId);

            if (resumed)
            {
                _logger.LogWarning(
                    "IMPRESIÓN PERMITIDA SIN CONTABILIZAR. No se pudo determinar la cantidad de páginas del trabajo {JobId}.",
                    job.JobId);

                TrySaveHistory(new HistoryRecord
                {
                    JobId = job.JobId,
                    UserName = GetHistoryUserName(job),
                    PrinterName = job.PrinterName,
                    DocumentName = string.IsNullOrWhiteSpace(job.DocumentName) ? "(sin nombre)" : job.DocumentName,
                    Pages = null,
                    Result = "Permitida",
                    Reason = "Cantidad de páginas desconocida. Se permitió sin contabilizar.",
                    UsedPagesBefore = state.UsedPages,
                    UsedPagesAfter = state.UsedPages,
                    MaxPages = config.MaxPages,
                    ResetPeriod = config.ResetPeriod.ToString()
                });
            }
            else
            {
                _logger.LogError(
                    "No se pudo reanudar el trabajo {JobId} cuya cantidad de páginas era desconocida.",
                    job.JobId);

                TrySaveHistory(new HistoryRecord
                {
                    JobId = job.JobId,
                    UserName = GetHistoryUserName(job),
                    PrinterName = job.PrinterName,
                    DocumentName = string.IsNullOrWhiteSpace(job.DocumentName) ? "(sin nombre)" : job.DocumentName,
                    Pages = null,
                    Result = "Error",
                    Reason = "No se pudo reanudar un trabajo con cantidad de páginas desconocida.",
                    UsedPagesBefore = state.UsedPages,
                    UsedPagesAfter = state.UsedPages,
                    MaxPages = config.MaxPages,
                    ResetPeriod = config.ResetPeriod.ToString(),
                    TechnicalDetails = "La orden de reanudación devolvió false. El trabajo permaneció pausado."
                });
            }
        }
    }

    /// <summary>
    /// Samples the job's TotalPages from the queue until a positive value repeats
    /// RequiredStableChecks times, the job disappears, the deadline passes or shutdown is
    /// requested. Trace: samples 0, 3, 5, 5, 5 give run lengths 0, 1, 1, 2, 3, and the method
    /// returns 5 on the fifth sample.
    /// </summary>
    private async Task<uint> WaitForStablePageCountAsync(
        string printerName,
        uint jobId,
        CancellationToken stoppingToken)
    {
        // Only positive counts take part. A count must repeat on 3 consecutive 250 ms polls, so
        // the earliest possible return is after about 500 ms. A change restarts the run at 1, and
        // a zero resets it.
        uint lastPositivePageCount = 0;
        int stableChecks = 0;

        DateTimeOffset deadline =
            DateTimeOffset.UtcNow.AddSeconds(
                PageCountTimeoutSeconds);

        // If shutdown is seen at this check rather than in Task.Delay, the loop ends normally and
        // the last positive count is returned.
        while (
            DateTimeOffset.UtcNow < deadline &&
            !stoppingToken.IsCancellationRequested)
        {
            // Re-reads the whole printer queue on every sample. A throw here reaches the caller:
            // the enabled path then deletes the job and the disabled path allows it.
            PrintJobInfo? currentJob =
                _printerManager.GetJobs(printerName)
                    .FirstOrDefault(
                        current => current.JobId == jobId);

            if (currentJob is null)
            {
                _logger.LogWarning(
                    "El trabajo {JobId} desapareció de la cola mientras se esperaba su cantidad de páginas.",
                    jobId);

                // A job that vanishes returns the last positive count seen, even if it was not yet
                // stable, or 0 if none was seen.
                return lastPositivePageCount;
            }

            uint currentPageCount = currentJob.TotalPages;

            if (currentPageCount > 0)
            {
                if (currentPageCount == lastPositivePageCount)
                {
                    stableChecks++;
                }
                else
                {
                    lastPositivePageCount = currentPageCount;
                    stableChecks = 1;
                }

                if (stableChecks >= RequiredStableChecks)
                {
                    _logger.LogInformation(
                        "Trabajo {JobId}: cantidad de páginas estabilizada en {TotalPages}.",
                        jobId,
                        currentPageCount);

                    return currentPageCount;
                }
            }
            else
            {
                // lastPositivePageCount is kept, so the same value after a zero counts from 1
                // again and needs the full number of checks.
                stableChecks = 0;
            }

            // Passing the token makes shutdown interrupt the wait with OperationCanceledException.
            // The callers catch it, resume the job and rethrow.
            await Task.Delay(
                PageCountCheckIntervalMs,
                stoppingToken);
        }

        // On timeout after 15 s, the last positive count is returned even if it never stabilised.
        // A job whose count was still growing can therefore be charged less than its final size.
        return lastPositivePageCount;
    }
}
