using System.Security.Cryptography;
using WelbeTec.Service.Control;

namespace WelbeTec.Service.Studio;

/// <summary>
/// Studio presence supervision. One instance keeps the users' auto-launch preferences
/// (studio_preferences), takes overlay demand from the waiting page, and, while demand is live,
/// launches an enabled user's studio through its scheduled task in that user's interactive
/// session, once per demand.
/// </summary>
internal sealed class StudioPresenceService(
    StudioLaunchStateStore store,
    IStudioTaskScheduler scheduler,
    IInteractiveSessionDiscovery sessions,
    IStudioDiscovery discovery,
    TimeProvider clock,
    ILogger<StudioPresenceService> logger) : BackgroundService, IStudioAutoLaunch, IStudioOverlayDemand
{
    // A waiting page keeps its demand alive by polling; a token not refreshed within this window
    // is dropped, matching the launch state's 30-second demand window.
    internal const long DemandWindowMs = 30_000;
    private const int MaximumDemandTokens = 64;
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    private readonly object _gate = new();
    private readonly Dictionary<string, long> _demand = new(StringComparer.Ordinal);

    /// <summary>
    /// Stores the caller's preference, bound to its verified image, and, when enabled, admits it
    /// once its launch task is ready after verifying the target as the user.
    /// </summary>
    public WindowsStudioAutoLaunchStatus Configure(ServiceCaller caller, ServicePeerEvidence peer, string credentialId, bool enabled, Action<Action>? verifyAsUser)
    {
        StudioLaunchPreference stored = store.Put(new StudioLaunchPreference(
            credentialId,
            caller.InstallationId,
            caller.Channel,
            caller.UserSid,
            peer.ExecutablePath ?? string.Empty,
            caller.ExecutableSha256,
            caller.SignerThumbprint,
            peer.SignerPublisher,
            enabled,
            null,
            null,
            false,
            null));
        if (!enabled)
        {
            return new WindowsStudioAutoLaunchStatus(false, false, false, "disabled");
        }
        bool ready = verifyAsUser is null ? scheduler.IsReady(stored) : scheduler.IsReady(stored, verifyAsUser);
        if (!ready || !store.Admit(stored))
        {
            return new WindowsStudioAutoLaunchStatus(true, false, false, "task_unavailable");
        }
        StudioLaunchTaskStatus status = scheduler.DispatchStatus(stored with { AdmittedBinding = StudioLaunchStateStore.Binding(stored) });
        return status switch
        {
            StudioLaunchTaskStatus.Running => new WindowsStudioAutoLaunchStatus(true, true, true, "running"),
            StudioLaunchTaskStatus.Ready => new WindowsStudioAutoLaunchStatus(true, true, false, "ready"),
            _ => new WindowsStudioAutoLaunchStatus(true, false, false, "task_unavailable"),
        };
    }

    /// <summary>
    /// Opens a demand for an overlay document and returns its 64-hex token, or null when too many
    /// demands are open.
    /// </summary>
    public string? OpenDocument()
    {
        long now = clock.GetUtcNow().ToUnixTimeMilliseconds();
        lock (_gate)
        {
            Expire(now);
            if (_demand.Count >= MaximumDemandTokens) return null;
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            _demand[token] = now;
            return token;
        }
    }

    /// <summary>
    /// Keeps a known demand alive; false asks the page to renew it.
    /// </summary>
    public bool Refresh(string token)
    {
        long now = clock.GetUtcNow().ToUnixTimeMilliseconds();
        lock (_gate)
        {
            Expire(now);
            if (!_demand.ContainsKey(token)) return false;
            _demand[token] = now;
            return true;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                Supervise();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                logger.LogWarning("Studio presence supervision failed ({FailureType}).", exception.GetType().Name);
            }
            await Task.Delay(Interval, clock, stoppingToken);
        }
    }

    /// <summary>
    /// One supervision pass: disabled preferences are pruned; while demand is live, each enabled
    /// preference whose user has an active session records the studio it observes and, when the
    /// studio is not running and the demand is not yet consumed, launches it once.
    /// </summary>
    internal void Supervise()
    {
        store.Prune(preference => preference.Enabled);
        long now = clock.GetUtcNow().ToUnixTimeMilliseconds();
        lock (_gate)
        {
            Expire(now);
            if (_demand.Count == 0) return;
        }
        foreach (StudioLaunchPreference preference in store.Snapshot())
        {
            if (!preference.Enabled || sessions.FindActiveSession(preference.UserSid) is not int sessionId) continue;
            WindowsStudioSnapshot studio = discovery.Snapshot(preference.UserSid);
            WindowsStudioProcess? running = studio.Processes.FirstOrDefault(process => process.SessionId == sessionId);
            if (running is not null)
            {
                store.TryObserve(preference, new StudioWindowIdentity(running.Pid, running.CreationId, running.SessionId).Generation);
            }
            // An incomplete discovery cannot tell that the studio is absent, so it never launches.
            bool appRunning = running is not null || !studio.Complete;
            if (store.TouchDemand(preference, now, appRunning, consume: true) is { } fired &&
                store.TryDispatch(fired, () => scheduler.Launch(fired, sessionId)))
            {
                logger.LogInformation("Studio launch dispatched for overlay demand in session {SessionId}.", sessionId);
            }
        }
    }

    private void Expire(long now)
    {
        foreach (string token in _demand.Where(entry => now - entry.Value > DemandWindowMs || entry.Value > now).Select(entry => entry.Key).ToArray())
        {
            _demand.Remove(token);
        }
    }
}
