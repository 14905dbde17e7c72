namespace WelbeTec.Service.Provisioner;

internal static class ProvisioningCommands
{
    internal const string Install = "install";
    internal const string Update = "update";
    internal const string Remove = "remove";
    internal const string Recover = "recover";
}

internal static class ProvisioningErrorCodes
{
    internal const string UacCancelled = "uac_cancelled";
    internal const string ApprovalRequired = "approval_required";
}

internal static class ServiceLifecyclePhases
{
    internal const string Committed = "committed";
}

/// <summary>
/// The action of a repair progress report when no mutation is under way.
/// </summary>
internal static class ServiceMutationState
{
    internal const string None = "none";
}
