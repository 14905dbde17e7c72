/*
 * Defines records for a snapshot of running studio processes and their endpoints, with a factory
 * for an incomplete, empty snapshot carrying a reason code.
 */
using System;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace WelbeTec.Service.Studio;
internal sealed record WindowsStudioEndpoint(string Host,int Port);
internal sealed record WindowsStudioProcess(int Pid,string CreationId,int SessionId,string Version,WindowsStudioEndpoint[] Endpoints);
internal sealed record WindowsStudioSnapshot(string Status,bool Complete,long CheckedAtMs,string? ReasonCode,WindowsStudioProcess[] Processes){
 /// <summary>
 /// Stamps the current UTC time in Unix milliseconds and reports no processes.
 /// </summary>
 internal static WindowsStudioSnapshot Unknown(string reason)=>new("unknown",false,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),reason,Array.Empty<WindowsStudioProcess>());
}
