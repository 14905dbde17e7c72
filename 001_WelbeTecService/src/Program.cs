/*
 * Boots the Windows service process. It rejects non-Windows hosts, diverts the fixed activation
 * invocation, and refuses other studio-prefixed arguments. It then builds a generic host with a
 * bounded file logger and singleton components and runs it until shutdown. The returned integer
 * becomes the process exit code: 2 for refusals, 0 after the host stops, or whatever the
 * activation path returns.
 */
using WelbeTec.Service;
using WelbeTec.Service.Control;
using WelbeTec.Service.Proxy;
using WelbeTec.Service.Runtime;
using WelbeTec.Service.Studio;

// Program entry point. Delegates all lifetime management to the generic host.
static async Task<int> RunServiceAsync(string[] args)
{
    // Every module is Windows-only. Refuse to boot elsewhere.
    if (!OperatingSystem.IsWindows())
    {
        Console.Error.WriteLine("WelbeTec.Service is supported only on Windows.");
        return 2;
    }

    // Fixed-args activation entry point. This must be classified before ordinary
    // option validation.
    if (StudioStoreActivation.IsFixedInvocation(args))
    {
        // The activation path returns its own exit code, and the host is never built.
        return StudioStoreActivation.Run();
    }

    // Any remaining --studio- argument exits with 2 and no message. Because this check runs after
    // the fixed-invocation check, only invocations that check did not accept are refused.
    if (args.Any(argument => argument.StartsWith("--studio-", StringComparison.Ordinal)))
    {
        return 2;
    }

    HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
    builder.Services.AddWindowsService(options =>
    {
        options.ServiceName = "WelbeTecService";
    });
    // Removing the default providers leaves the bounded file logger in the log directory as the
    // only log sink.
    builder.Logging.ClearProviders();
    builder.Logging.AddProvider(new BoundedFileLoggerProvider(ServicePaths.LogDirectory));

    builder.Services.AddSingleton(TimeProvider.System);
    builder.Services.AddSingleton<IServiceControlStateStore, FileServiceControlStateStore>();
    builder.Services.AddSingleton<ServiceRouteRegistry>();
    builder.Services.AddSingleton<ServiceHealthState>();
    builder.Services.AddSingleton(ServiceListenerConfiguration.Production);
    builder.Services.AddSingleton<ServiceHttpProxy>();
    builder.Services.AddSingleton<ICredentialStore, CredentialStore>();
    builder.Services.AddSingleton<NonceRegistry>();
    builder.Services.AddSingleton<IServiceSignerAnchor, ServiceSignerAnchor>();
    builder.Services.AddSingleton<IWindowsPeerInspector, WindowsPeerInspector>();
    builder.Services.AddSingleton<ControlProtocolHandler>();
    builder.Services.AddSingleton<StudioLaunchStateStore>();
    builder.Services.AddSingleton<IInteractiveSessionDiscovery, WindowsInteractiveSessions>();
    builder.Services.AddSingleton<IStudioDiscovery, WindowsStudioDiscovery>();
    builder.Services.AddSingleton<IStudioServiceContextInspector, WindowsStudioServiceContextInspector>();
    builder.Services.AddSingleton<IStudioServiceSnapshotDiagnostic, StudioServiceSnapshotDiagnostic>();
    builder.Services.AddSingleton<IStudioTaskScheduler, WindowsStudioTaskScheduler>();

    // Presence supervision: one instance serves as auto-launch, hosted service and overlay demand.
    builder.Services.AddSingleton<StudioPresenceService>();
    // These forwarding factories make the auto-launch, hosted-service and overlay-demand
    // registrations resolve to one singleton. AddHostedService<StudioPresenceService>() would
    // construct a second instance.
    builder.Services.AddSingleton<IStudioAutoLaunch>(provider => provider.GetRequiredService<StudioPresenceService>());
    builder.Services.AddHostedService(provider => provider.GetRequiredService<StudioPresenceService>());
    builder.Services.AddSingleton<IStudioOverlayDemand>(provider => provider.GetRequiredService<StudioPresenceService>());

    builder.Services.AddHostedService<ServiceHttpService>();
    builder.Services.AddHostedService<ServiceControlPipeService>();

    await builder.Build().RunAsync();
    return 0;
}

// Blocking on the task lets the top-level statement return its integer as the exit code.
return RunServiceAsync(args).GetAwaiter().GetResult();
