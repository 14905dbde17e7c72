/*
 * Declares the readiness check and the launch step for Studio; implementers need only supply the
 * two abstract methods, since the other members have default bodies.
 */
using System;

namespace WelbeTec.Service.Studio;

internal interface IStudioTaskScheduler
{
    bool IsReady(StudioLaunchPreference preference);

    StudioLaunchTaskStatus DispatchStatus(StudioLaunchPreference preference)
    {
        if (!IsReady(preference))
        {
            return StudioLaunchTaskStatus.Unavailable;
        }

        return StudioLaunchTaskStatus.Ready;
    }

    /// <summary>
    /// The default ignores verifyAsUser and falls back to the plain readiness check; the Launch
    /// overload below does the same.
    /// </summary>
    bool IsReady(StudioLaunchPreference preference, Action<Action> verifyAsUser)
    {
        return IsReady(preference);
    }

    bool Launch(StudioLaunchPreference preference, int sessionId);

    bool Launch(StudioLaunchPreference preference, int sessionId, Action<Action> verifyAsUser)
    {
        return Launch(preference, sessionId);
    }
}
