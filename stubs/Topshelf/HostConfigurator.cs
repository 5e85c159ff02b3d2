// Stand-in for Topshelf's host configurator (see HostFactory.cs): keeps the service's name and
// runs it in the console.
using System.Runtime.InteropServices;

namespace Topshelf.HostConfigurators;

public class HostConfigurator
{
    private Action? _run;
    private string? _serviceName;

    public void Service<T>(Action<ServiceConfigurator<T>> configure)
    {
        var service = new ServiceConfigurator<T>();
        configure(service);
        _run = () =>
        {
            T instance = service.Factory!(new Runtime.HostSettings());
            using var stop = new ManualResetEventSlim();
            Action<PosixSignalContext> onSignal = context => { context.Cancel = true; stop.Set(); };
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);
            service.Started?.Invoke(instance);
            Console.WriteLine($"{_serviceName} is running; press Ctrl+C to stop.");
            stop.Wait();
            service.Stopped?.Invoke(instance);
        };
    }

    /// <summary>
    /// Topshelf applies the account, display name and description when installing a Windows
    /// service; this stub installs nothing and ignores all three.
    /// </summary>
    public void RunAsLocalSystem() { }

    public void SetServiceName(string name) => _serviceName = name;

    public void SetDisplayName(string name) { }

    public void SetDescription(string description) { }

    internal void Run() => _run?.Invoke();
}
