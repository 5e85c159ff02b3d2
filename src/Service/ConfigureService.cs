/*
 * Runs the process as a Windows service through Topshelf, on top of a dependency-injection host
 * that is already built. Configure reads the service name, display name and description from the
 * ServiceConfig section. HostFactory.Run then resolves IFaceDetectionService from the host and
 * maps Topshelf's start and stop to its Start and Stop. HostFactory.Run blocks the calling thread
 * until the service host ends.
 */
using Topshelf.HostConfigurators;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Topshelf.Runtime;
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using Topshelf;
using JalbeRel.Service;

namespace JalbeRel.Service;

public class ConfigureService
{
    public static void Configure(IHost host)
    {
        Log.Information("### Starting TELMEVO Face Detector Service ###");

        var configuration = host.Services.GetRequiredService<IConfiguration>();

        // Retrieve service configuration details
        string serviceName = configuration["ServiceConfig:ServiceName"];
        string displayName = configuration["ServiceConfig:DisplayName"];
        string description = configuration["ServiceConfig:Description"];

        HostFactory.Run(configure =>
        {
            configure.Service<IFaceDetectionService>(service =>
            {
                // The instance comes from the container, so its constructor dependencies, such as
                // the processor and configuration, are injected there.
                service.ConstructUsing(s => host.Services.GetRequiredService<IFaceDetectionService>());
                service.WhenStarted(s => s.Start());
                service.WhenStopped(s => s.Stop());
            });

            configure.RunAsLocalSystem();
            configure.SetServiceName(serviceName);
            configure.SetDisplayName(displayName);
            configure.SetDescription(description);
        });
    }
}
