/*
 * Hosted background service that prepares the history store and then hands control to the print
 * limiter engine until the host stops it.
 */
namespace CyleVel.Service;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;

    private readonly PrintLimiterEngine _printLimiterEngine;

    private readonly HistoryRepository _historyRepository;

    public Worker(
        ILogger<Worker> logger,
        PrintLimiterEngine printLimiterEngine,
        HistoryRepository historyRepository)
    {
        _logger = logger;
        _printLimiterEngine = printLimiterEngine;
        _historyRepository = historyRepository;
    }

    protected override async Task ExecuteAsync(
        CancellationToken stoppingToken)
    {
        try
        {
            // A failure here is logged but not rethrown, so the limiter still runs without
            // history.
            _historyRepository.Initialize();
            _logger.LogInformation("Base de historial inicializada en {DatabasePath}.", _historyRepository.DatabasePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "No se pudo inicializar el historial en {DatabasePath}. El control de impresiones continuará funcionando.", _historyRepository.DatabasePath);
        }

        _logger.LogInformation("Servicio de administración de cola iniciado.");

        // Awaits the engine's loop; the stop message is logged only once that returns, and not if
        // it throws.
        await _printLimiterEngine.RunAsync(stoppingToken);

        _logger.LogInformation("Servicio de administración de cola detenido.");
    }
}
