/*
 * Builds and configures a generic host, then passes it to ConfigureService.Configure.
 * Configuration comes from appsettings.json beside the executable. The registered services are the
 * HTTP client factory and the face-recognition helper, processor, handler and service. Logging
 * goes only to Serilog, which splits events between a general file and an error file. Any startup
 * exception is logged and rethrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using JalbeRel.DAL;
using JalbeRel.DAL.Interfaces;
using JalbeRel.Helpers;
using JalbeRel.Service;
using Serilog;
using System;
using System.IO;

namespace JalbeRel
{
    public class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                // Using the application's base directory rather than the working directory lets
                // the settings file and the logs folder be found however the process is launched.
                string basePath = AppContext.BaseDirectory;
                ConfigureService.Configure(Host.CreateDefaultBuilder()
                    .ConfigureAppConfiguration((context, config) =>
                    {
                        config.SetBasePath(basePath);
                        // optional: false makes Build throw if the file is absent.
                        config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
                    })
                    .ConfigureServices((context, services) =>
                    {
                        services.AddHttpClient();
                        services.AddSingleton<FaceRecognitionHelper>();
                        services.AddScoped<IFaceDetectionProcessor, FaceDetectionProcessor>();
                        services.AddScoped<IFaceDetectionHandler, FaceDetectionHandler>();
                        services.AddSingleton<IFaceDetectionService, FaceDetectionService>();
                    })
                    .ConfigureLogging(logging =>
                    {
                        // Removing the default providers leaves Serilog as the only log output.
                        logging.ClearProviders();

                        // The static Log.Logger is assigned inside this callback, which runs
                        // during Build. A failure before that point reaches the catch below while
                        // Log.Logger is still Serilog's default silent logger, so it writes
                        // nothing.
                        Log.Logger = new LoggerConfiguration()
                        .WriteTo.Logger(logger => logger
                            .Filter.ByExcluding(logEvent => logEvent.Level == Serilog.Events.LogEventLevel.Error || logEvent.Level == Serilog.Events.LogEventLevel.Fatal)
                            .WriteTo.File(formatter: new Serilog.Templates.ExpressionTemplate(
                                    "{ {Timestamp: @t, Level: @l, TracebackId: @tr, RequestMethod, RequestPath, StatusCode, SourceContext, " +
                                    "Data:{EventId: @i, RequestId}, Message: @m, Exception: @x} }\n\n"),
                                path: Path.Combine(basePath, "logs", "log-.ndjson"),
                                rollingInterval: RollingInterval.Day,
                                retainedFileCountLimit: 31,
                                fileSizeLimitBytes: 1024 * 1024 * 1024,
                                rollOnFileSizeLimit: true,
                                shared: false))
                        .WriteTo.Logger(logger => logger
                            .Filter.ByIncludingOnly(logEvent => logEvent.Level == Serilog.Events.LogEventLevel.Error || logEvent.Level == Serilog.Events.LogEventLevel.Fatal)
                            .WriteTo.File(formatter: new Serilog.Templates.ExpressionTemplate(
                                    "{ {Timestamp: @t, Level: @l, TracebackId: @tr, RequestMethod, RequestPath, StatusCode, SourceContext, " +
                                    "Data:{EventId: @i, RequestId}, Message: @m, Exception: @x} }\n\n"),
                                path: Path.Combine(basePath, "logs", "error-log-.ndjson"),
                                rollingInterval: RollingInterval.Day,
                                retainedFileCountLimit: 31,
                                fileSizeLimitBytes: 1024 * 1024 * 1024,
                                rollOnFileSizeLimit: true,
                                shared: false))
                        .CreateLogger();

                        // AddSerilog with no logger argument uses the static Log.Logger, so the
                        // assignment above must come first.
                        logging.AddSerilog();
                    })
                    .Build()
                );
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while starting the service.");
                // Rethrowing after logging lets the process end with the original exception.
                throw;
            }
        }
    }

}
