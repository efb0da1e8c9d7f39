using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Monitor.Service;

/// <summary>Applies Windows Service lifetime settings for the unified RCS host.</summary>
public static class WindowsServiceHosting
{
    /// <summary>
    /// The SCM uses this name, so it has to match the name the service is installed under.
    /// </summary>
    public const string ServiceName = "RCS.Monitor.Service";

    /// <summary>Registers Windows SCM lifecycle support.</summary>
    public static IServiceCollection AddRcsWindowsService(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // AddWindowsService only takes effect when the process is run by the SCM; in a console it
        // still runs as a normal host.
        return services.AddWindowsService(Configure);
    }

    /// <summary>Configures the RCS Windows Service name used by SCM.</summary>
    public static void Configure(WindowsServiceLifetimeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.ServiceName = ServiceName;
    }
}
