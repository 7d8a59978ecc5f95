/*
 * Runs as a Windows service, registers the storage, printer, history and limiter types as shared
 * singletons, and runs Worker as the hosted background service.
 */
using CyleVel.Service;

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "GPLPrintSpoolerManagement";
});

builder.Services.AddSingleton<LimiterStorage>();
builder.Services.AddSingleton<PrinterManager>();
builder.Services.AddSingleton<HistoryRepository>();
builder.Services.AddSingleton<PrintLimiterEngine>();

builder.Services.AddHostedService<Worker>();

var host = builder.Build();

host.Run();
