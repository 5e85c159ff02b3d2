// Stand-in for the Topshelf package, which NuGet does not serve here. It does not install or run a
// Windows service: HostFactory.Run runs the configured service as a console program until Ctrl+C or
// SIGTERM. Only the members that the service calls are here.
using Topshelf.HostConfigurators;

namespace Topshelf;

public static class HostFactory
{
    public static void Run(Action<HostConfigurator> configure)
    {
        var host = new HostConfigurator();
        configure(host);
        host.Run();
    }
}

public class ServiceConfigurator<T>
{
    internal Func<Runtime.HostSettings, T>? Factory;
    internal Action<T>? Started;
    internal Action<T>? Stopped;

    public void ConstructUsing(Func<Runtime.HostSettings, T> factory) => Factory = factory;

    public void WhenStarted(Action<T> started) => Started = started;

    public void WhenStopped(Action<T> stopped) => Stopped = stopped;
}
