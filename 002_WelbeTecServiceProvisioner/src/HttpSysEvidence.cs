/*
 * Declares the fixed vocabularies for evidence about HTTP.sys registrations on port 80: who owns
 * an active prefix, its scheme, form, host, address and path classes, how request-queue
 * attribution ended and why, and the shapes of rejected URL prefixes. Members take implicit values
 * in declaration order, so the first member of each enum is its default.
 */
namespace WelbeTec.Service.Provisioner;

// The names of these values are parsed from and rendered into diagnostic evidence text, so they
// must stay exactly as they are.

internal enum HttpSysActivePort80OwnerClass { ServiceExclusive, ServiceShared, Foreign, Unattached }

internal enum HttpSysActivePort80Scheme { Http, Https }

internal enum HttpSysActivePort80Form { Standard, Extended }

internal enum HttpSysActivePort80PrimaryHostClass
{
    LoopbackIpv4, LoopbackIpv6, UnspecifiedIpv4, UnspecifiedIpv6, ConcreteNonLoopbackIpv4, ConcreteNonLoopbackIpv6,
    PlusWildcard, StarWildcard, HostnameOrOther
}

/// <summary>
/// Unlike the primary host class, the address class begins with None, so a default value means no
/// address class at all.
/// </summary>
internal enum HttpSysActivePort80AddressClass
{
    None, LoopbackIpv4, LoopbackIpv6, UnspecifiedIpv4, UnspecifiedIpv6, ConcreteNonLoopbackIpv4, ConcreteNonLoopbackIpv6, Other
}

internal enum HttpSysActivePort80PathClass { Root, NonRootNormalized }

/// <summary>
/// A default-initialized status reads as NotAttempted, and a default detail reads as None.
/// </summary>
internal enum HttpSysRequestQueueAttributionStatus
{
    NotAttempted, Attributed, ReservationOnlyProtected, NotVisible, DeadlineExceeded, CommandTimedOut, CommandFailed,
    CaptureOverflow, MalformedInventory, ForeignPort80Prefix, ProcessMismatch, ServiceProcessMissing
}

internal enum HttpSysRequestQueueAttributionDetail
{
    None, ActiveLoopbackInventoryInvalid, DocumentHeaderInvalid, DocumentUrlSchemeTokenMismatch, LineLimitExceeded,
    NullCharacter, Port80InventoryCountMismatch, Port80StateUnknown, ProcessInventoryInvalid, QueueHeaderLimitExceeded,
    RegisteredUrlCountMismatch, RequestQueueLimitExceeded, UrlGroupDeclaredCountInvalid, UrlGroupHeaderIndentInvalid,
    UrlGroupInventoryInvalid, UrlGroupLabelShapeInvalid, UrlGroupLimitExceeded, UrlGroupRegisteredCountMismatch,
    UrlGroupRegisteredHeaderInvalid, UrlGroupSchemeTokenMismatch, UrlPrefixLimitExceeded
}

/// <summary>
/// Because Accepted comes first, a default-initialized shape reads as Accepted rather than as any
/// rejection.
/// </summary>
internal enum HttpSysRejectedUrlPrefixShape
{
    Accepted, Other, Whitespace, MissingPathSeparator, ExtendedEmptyPrimaryHost, ExtendedScopedIpv6Numeric,
    ExtendedScopedIpv6NumericDigitsStarting25, ExtendedUnbracketedIpv6Binding, StandardIpv4EmbeddedIpv6,
    StandardScopedIpv6Numeric, StandardScopedIpv6NumericDigitsStarting25
}

internal enum HttpSysIpv6ScopeSyntax { None, NumericUnambiguous, NumericAmbiguous, NumericDigitsStarting25 }
