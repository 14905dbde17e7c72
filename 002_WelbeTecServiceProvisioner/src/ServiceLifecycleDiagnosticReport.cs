/*
 * Immutable records make up a lifecycle diagnostic report: an action holds phase, name, attempt
 * and millisecond time, a failure pairs an action with a code and detail, and a report keeps the
 * current action, first failure and latest recovery failure.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelbeTec.Service.Provisioner;

internal sealed record ServiceLifecycleDiagnosticAction(string Phase, string Action, int Attempt, long AtMs);

internal sealed record ServiceLifecycleDiagnosticFailure(ServiceLifecycleDiagnosticAction Action, string Code, ServiceLifecycleFailureDetail Detail);

internal sealed record ServiceLifecycleDiagnosticReport(
    int SchemaVersion,
    Guid OperationId,
    string Operation,
    bool HistoricalFirstFailureUnavailable,
    ServiceLifecycleDiagnosticAction CurrentAction,
    ServiceLifecycleDiagnosticFailure FirstFailure,
    ServiceLifecycleDiagnosticFailure LatestRecoveryFailure);
