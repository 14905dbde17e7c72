/*
 * Declares three immutable positional records that hold flags and result codes.
 * StudioOwnerEvidence nests one StudioOwnerMethodEvidence, while StudioScopeEvidence stands alone.
 * Apart from record value equality, none of them carries behaviour.
 */
namespace WelbeTec.Service.Provisioner
{
    internal sealed record StudioScopeEvidence(
        long CheckedAtMs,
        bool AppMedium,
        bool HelperMedium,
        bool PrimaryContexts,
        bool ParentBirthMatched,
        bool SameUserSessionLogon,
        bool NoLocalImpersonation);

    /// <summary>
    /// Every field is nullable, so each value can be left unset instead of reading as false or
    /// zero.
    /// </summary>
    internal sealed record StudioOwnerMethodEvidence(
        long? ObservedAtMs,
        bool? ServicesBefore,
        bool? ResultBefore,
        bool? ServicesAfter,
        bool? ResultAfter,
        int? WaitHResult,
        int? OperationStatus,
        int? ResultHResult,
        int? ReturnHResult,
        int? ReturnType,
        uint? MethodReturnValue,
        int? SidHResult,
        int? SidType);

    /// <summary>
    /// Equality also compares the nested Method record by value, because records compare each
    /// member with that member's own equality.
    /// </summary>
    internal sealed record StudioOwnerEvidence(
        uint Pid,
        string CreationId,
        int SessionId,
        string Source,
        string ProofId,
        long? QualifiedAtMs,
        long CheckedAtMs,
        int? AccessError,
        bool? SidMatchesScope,
        bool? HeldIdentityVerified,
        StudioOwnerMethodEvidence Method);
}
