/*
 * Turns a raw control request from a local process into a UTF-8 JSON response: the payload is
 * parsed, the caller is authorized, and the named operation runs against the route registry,
 * health state, studio hooks or host lifetime. Authorize loads the caller's credential through
 * CredentialStore, which checks the credential file's exact JSON shape and its ACL, then ties the
 * request's claims to the credential and to the observed peer process before the nonce is offered
 * to NonceRegistry. A ServiceProtocolException turns into an error envelope carrying its code and
 * safe message. Any other exception except OutOfMemoryException is recorded in the health state
 * and reported as internal_error.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelbeTec.Service.Runtime;
using WelbeTec.Service.Proxy;
using WelbeTec.Service.Studio;

namespace WelbeTec.Service.Control;
internal sealed class ControlProtocolHandler
{
 /// <summary>
 /// Web defaults give camelCase names on output, so anonymous-type members such as completedAtMs
 /// are written unchanged.
 /// </summary>
 private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web);
 private readonly TimeProvider _timeProvider;private readonly ICredentialStore _credentials;private readonly NonceRegistry _nonces;private readonly ServiceRouteRegistry _routes;private readonly ServiceHealthState _health;
 private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime _applicationLifetime;private readonly IServiceSignerAnchor _signerAnchor;private readonly Microsoft.Extensions.Logging.ILogger<ControlProtocolHandler> _logger;
 /// <summary>
 /// When absent, studio_preferences answers with a fixed "service_unsupported" status instead of
 /// configuring anything.
 /// </summary>
 private readonly IStudioAutoLaunch? _studioAutoLaunch;
 public ControlProtocolHandler(TimeProvider timeProvider,ICredentialStore credentials,NonceRegistry nonces,ServiceRouteRegistry routes,ServiceHealthState health,Microsoft.Extensions.Hosting.IHostApplicationLifetime applicationLifetime,IServiceSignerAnchor signerAnchor,Microsoft.Extensions.Logging.ILogger<ControlProtocolHandler> logger,IStudioAutoLaunch? studioAutoLaunch=null)
 {_timeProvider=timeProvider;_credentials=credentials;_nonces=nonces;_routes=routes;_health=health;_applicationLifetime=applicationLifetime;_signerAnchor=signerAnchor;_logger=logger;_studioAutoLaunch=studioAutoLaunch;}
 /// <summary>
 /// request stays null if parsing throws, so Failure falls back to a placeholder requestId and the
 /// "negotiate" operation in the envelope.
 /// </summary>
 internal byte[] Handle(ReadOnlySpan<byte> payload,ServicePeerEvidence peer)
 {ServiceRequest? request=null;try{request=ServiceRequestParser.Parse(payload);return Handle(request,peer);}catch(ServiceProtocolException ex){LogAuthenticationFailure(ex);return Failure(request,ex.Code,ex.SafeMessage);}catch(Exception ex) when(ex is not OutOfMemoryException){_health.RecordFailure("internal_error");return Failure(request,"internal_error","The service could not complete the request.");}}
 /// <summary>
 /// Without studio callbacks, studio_snapshot reports an unknown "discovery_unavailable" snapshot
 /// and studio_service_snapshot is denied with diagnostic_unavailable.
 /// </summary>
 internal byte[] Handle(ServiceRequest request,ServicePeerEvidence peer) => Handle(request, peer, null, null, null);
 /// <summary>
 /// Authorize must finish without throwing before any operation runs, so a rejected caller never
 /// reaches the route registry or lifetime.
 /// </summary>
 internal byte[] Handle(ServiceRequest request,ServicePeerEvidence peer,Func<WindowsStudioSnapshot>? studioSnapshot,Func<StudioServiceSnapshot>? serviceSnapshot=null,Action<Action>? verifyAsUser=null)
 {try{Authorize(request,peer);return Success(request,peer,studioSnapshot,serviceSnapshot,verifyAsUser);}catch(ServiceProtocolException ex){LogAuthenticationFailure(ex);return Failure(request,ex.Code,ex.SafeMessage);}catch(Exception ex) when(ex is not OutOfMemoryException){_health.RecordFailure("internal_error");return Failure(request,"internal_error","The service could not complete the request.");}}
 /// <summary>
 /// The timestamp window is symmetric: with now=100000 and SentAtMs=60000 the difference of 40000
 /// exceeds 30000 and the request fails as clock_skew.
 /// </summary>
 private void Authorize(ServiceRequest request,ServicePeerEvidence peer)
 {var now=_timeProvider.GetUtcNow().ToUnixTimeMilliseconds();if(request.ProtocolVersion!=1)throw Deny("unsupported_protocol");if(Math.Abs(now-request.SentAtMs)>30000L)throw Deny("clock_skew");
   // negotiate, health and diagnostics are open to both roles, lease and studio operations only to
   // "app", and shutdown and studio_service_snapshot only to "provisioner".
   // studio_service_snapshot also needs the peer's executable file name to match, ignoring case.
   var isApplicationOperation=request.Operation is "negotiate" or "register" or "renew" or "release" or "health" or "diagnostics" or "studio_snapshot" or "studio_preferences";var isProvisioningOperation=request.Operation is "negotiate" or "health" or "diagnostics" or "shutdown" or "studio_service_snapshot";if(request.Caller.Role=="app"&&!isApplicationOperation||request.Caller.Role=="provisioner"&&!isProvisioningOperation)throw Deny("authorization_failed");if(request.Operation=="studio_service_snapshot"&&!string.Equals(Path.GetFileName(peer.ExecutablePath),"WelbeTec.Service.Provisioner.exe",StringComparison.OrdinalIgnoreCase))throw Deny("authorization_failed");
   // All three checks run inside the try, so the credential secret is zeroed in the finally block
   // whether they pass or throw. callerBound ties request claims to the stored credential, and
   // peerBound ties those same claims to the OS-observed peer.
   var credential=_credentials.Load(request.Authentication.CredentialId);bool callerBound,peerBound,valid;try{callerBound=FixedEquals(credential.CredentialId,request.Authentication.CredentialId)&&credential.KeyVersion==request.Authentication.KeyVersion&&FixedEquals(credential.InstallationId,request.Caller.InstallationId)&&FixedEquals(credential.Channel,request.Caller.Channel)&&FixedEquals(credential.UserSid,request.Caller.UserSid)&&credential.Roles.Contains(request.Caller.Role)&&CallerSignatureTrusted(credential,request,peer);peerBound=peer.ProcessId==request.Caller.ProcessId&&peer.SessionId==request.Caller.SessionId&&FixedEquals(peer.UserSid,request.Caller.UserSid)&&FixedEquals(peer.ExecutableSha256,request.Caller.ExecutableSha256)&&FixedEquals(peer.SignerThumbprint,request.Caller.SignerThumbprint);valid=CanonicalRequestSignature.Verify(request,credential.Secret);
   }finally{CryptographicOperations.ZeroMemory(credential.Secret);}
   // Each binding failure carries its own stage for logging, while the caller sees the same
   // authentication_failed message. The nonce is offered last, only after the signature has
   // verified.
   if(!callerBound)throw Deny("authentication_failed","auth_caller_binding");if(!peerBound)throw Deny("authentication_failed","auth_peer_binding");if(!valid)throw Deny("authentication_failed","auth_request_proof");if(!_nonces.TryAccept(credential.CredentialId,request.Authentication.Nonce))throw Deny("replay_rejected");}
 /// <summary>
 /// The claimed thumbprint is looked up in the credential's case-insensitive set. Failing that, the
 /// peer's publisher must equal the anchor's publisher subject exactly, and a null anchor or blank
 /// peer publisher yields false.
 /// </summary>
 private bool CallerSignatureTrusted(ServiceCredential credential,ServiceRequest request,ServicePeerEvidence peer)
 {if(credential.SignerThumbprints.Contains(request.Caller.SignerThumbprint))return true;var publisher=_signerAnchor.PublisherSubject;return publisher!=null&&!string.IsNullOrWhiteSpace(peer.SignerPublisher)&&string.Equals(peer.SignerPublisher,publisher,StringComparison.Ordinal);}
 /// <summary>
 /// Each operation yields a result object that is wrapped in the success envelope. A denial thrown
 /// here goes back to the catch in Handle.
 /// </summary>
 private byte[] Success(ServiceRequest request,ServicePeerEvidence peer,Func<WindowsStudioSnapshot>? studioSnapshot,Func<StudioServiceSnapshot>? serviceSnapshot,Action<Action>? verifyAsUser)
 {object result;switch(request.Operation)
  {
   // A missing callback and a null snapshot are treated alike and denied.
   case "studio_service_snapshot":
   {var snapshot=serviceSnapshot?.Invoke();if(snapshot is null)throw Deny("diagnostic_unavailable");result=new{studioService=snapshot};break;
   }
   // Unlike the service snapshot, a missing studio snapshot degrades to an unknown snapshot
   // instead of failing.
   case "studio_snapshot":
   {var snapshot=studioSnapshot?.Invoke();if(snapshot is null)snapshot=WindowsStudioSnapshot.Unknown("discovery_unavailable");result=new{studio=snapshot};break;
   }
   case "studio_preferences":
    // The payload must hold a boolean "enabled". A missing property or a non-boolean value throws
    // a non-protocol exception, which Handle reports as internal_error.
    result=new{autoLaunch=(_studioAutoLaunch?.Configure(request.Caller,peer,request.Authentication.CredentialId,request.Payload.GetProperty("enabled").GetBoolean(),verifyAsUser)??new WindowsStudioAutoLaunchStatus(false,false,false,"service_unsupported"))};break;
   case "negotiate":
    result=Negotiate(request);break;
   case "register":
    result=Register(request);break;
   case "renew":
    result=Renew(request);break;
   case "release":
    result=Release(request);break;
   case "health":
    result=Health(request);break;
   case "diagnostics":
    result=Diagnostics();break;
   case "shutdown":
    result=Shutdown();break;
   // Operation names not listed above are reported as unsupported_protocol.
   default:
    throw Deny("unsupported_protocol");
  }
  // completedAtMs is read again at serialization, so it can differ from the time used during
  // authorization.
  return JsonSerializer.SerializeToUtf8Bytes(new{protocolVersion=1,requestId=request.RequestId,operation=request.Operation,ok=true,serviceVersion=ThisAssembly.Version,completedAtMs=_timeProvider.GetUtcNow().ToUnixTimeMilliseconds(),result},JsonOptions);
 }
 /// <summary>
 /// For example, service version "1.2.0" against a minimum of "1.3.0" compares below zero and is
 /// rejected as downgrade_rejected.
 /// </summary>
 private object Negotiate(ServiceRequest request)
 {var versions=request.Payload.GetProperty("supportedVersions").EnumerateArray().Select(item=>item.GetInt32());if(!versions.Contains(1))throw Deny("unsupported_protocol");var minimum=request.Payload.GetProperty("minimumServiceVersion").GetString()!;if(CompareSemver(ThisAssembly.Version,minimum)<0)throw Deny("downgrade_rejected");return new{negotiatedProtocolVersion=1};}
 /// <summary>
 /// previousLeaseId is optional. Only OwnerConflict is denied here; any other result is answered
 /// with a receipt for the returned lease.
 /// </summary>
 private object Register(ServiceRequest request)
 {var target=request.Payload.GetProperty("target");var (result,lease)=_routes.Register(ToOwner(request),target.GetProperty("host").GetString()!,target.GetProperty("port").GetInt32(),request.Payload.TryGetProperty("previousLeaseId",out var previous)?previous.GetString():null);if(result==LeaseMutationResult.OwnerConflict)throw Deny("owner_conflict");return new{lease=LeaseReceipt(lease!)};}
 /// <summary>
 /// Anything but Applied becomes an error code through LeaseError.
 /// </summary>
 private object Renew(ServiceRequest request){var (result,lease)=_routes.Renew(ToOwner(request),request.Payload.GetProperty("leaseId").GetString()!,request.Payload.GetProperty("ownerEpoch").GetInt64());if(result!=LeaseMutationResult.Applied)throw Deny(LeaseError(result));return new{lease=LeaseReceipt(lease!)};}
 /// <summary>
 /// Release follows the same result rule as Renew and returns only a flag.
 /// </summary>
 private object Release(ServiceRequest request){var result=_routes.Release(ToOwner(request),request.Payload.GetProperty("leaseId").GetString()!,request.Payload.GetProperty("ownerEpoch").GetInt64());if(result!=LeaseMutationResult.Applied)throw Deny(LeaseError(result));return new{released=true};}
 /// <summary>
 /// When leaseId is supplied, it must match the active route's lease id and the owner derived from
 /// the caller, otherwise lease_not_found. Without it, the health report is returned to any
 /// authorized caller.
 /// </summary>
 private object Health(ServiceRequest request){var snapshot=_routes.Snapshot();if(request.Payload.TryGetProperty("leaseId",out var leaseId)&&(snapshot==null||!FixedEquals(snapshot.LeaseId,leaseId.GetString()!)||snapshot.Owner!=ToOwner(request)))throw Deny("lease_not_found");return new{health=new{serviceVersion=ThisAssembly.Version,protocolVersion=1,serviceAccount="NT AUTHORITY\\LocalService",listeners=new[]{"127.0.0.1:80","[::1]:80"},supportsIpv6=false,routeState=snapshot==null?"none":"active",forwardingState=_health.ForwardingState(snapshot!=null),timestampMs=_timeProvider.GetUtcNow().ToUnixTimeMilliseconds()}};}
 /// <summary>
 /// The report always holds the same two entries, one for listener readiness and one for route
 /// ownership. recentFailureCodes holds at most the last recorded failure code.
 /// </summary>
 private object Diagnostics(){var snapshot=_routes.Snapshot();var diagnostics=new List<object>{new{code=_health.BothListenersReady?"listeners_ready":"listeners_unavailable",severity=_health.BothListenersReady?"info":"error",message=_health.BothListenersReady?"Both loopback listeners are ready.":"The loopback listener is unavailable."},new{code=snapshot==null?"owner_unavailable":"owner_active",severity=snapshot==null?"warning":"info",message=snapshot==null?"No active overlay route is registered.":"An active overlay route is registered."}};return new{diagnostics=new{generatedAtMs=_timeProvider.GetUtcNow().ToUnixTimeMilliseconds(),serviceVersion=ThisAssembly.Version,configurationSchemaVersion=1,diagnostics=diagnostics,recentFailureCodes=_health.LastFailureCode==null?Array.Empty<string>():new[]{_health.LastFailureCode},redactionApplied=true}};}
 /// <summary>
 /// StopApplication only signals the host to stop, so this response is still built and returned.
 /// </summary>
 private object Shutdown(){_applicationLifetime.StopApplication();return new{stopping=true};}
 /// <summary>
 /// renewAfterMs is issuance plus 5000 ms regardless of expiry: a lease issued at 1000000 gets
 /// renewAfterMs 1005000.
 /// </summary>
 private object LeaseReceipt(ServiceLease lease)=>new{leaseId=lease.LeaseId,ownerEpoch=lease.OwnerEpoch,issuedAtMs=lease.IssuedAt.ToUnixTimeMilliseconds(),expiresAtMs=lease.ExpiresAt.ToUnixTimeMilliseconds(),renewAfterMs=lease.IssuedAt.AddMilliseconds(5000).ToUnixTimeMilliseconds(),target=new{host=lease.Host,port=lease.Port}};
 /// <summary>
 /// owner_conflict, lease_expired and service_unavailable are marked retryable, and owner_conflict
 /// also tells the caller to wait 15000 ms. A null request gets the placeholder id and the
 /// "negotiate" operation.
 /// </summary>
 internal byte[] Failure(ServiceRequest? request,string code,string message)
 {var retryable=code is "owner_conflict" or "lease_expired" or "service_unavailable";var errorObject=new JsonObject{["code"]=code,["message"]=message,["retryable"]=retryable};if(code=="owner_conflict")errorObject["retryAfterMs"]=15000;var response=new JsonObject{["protocolVersion"]=1,["requestId"]=request?.RequestId??"00000000-0000-0000-0000-000000000000",["operation"]=request?.Operation??"negotiate",["ok"]=false,["serviceVersion"]=ThisAssembly.Version,["completedAtMs"]=_timeProvider.GetUtcNow().ToUnixTimeMilliseconds(),["error"]=errorObject};return JsonSerializer.SerializeToUtf8Bytes(response,JsonOptions);}
 /// <summary>
 /// These caller fields were already bound to the peer evidence in Authorize, so the owner reflects
 /// the authenticated process.
 /// </summary>
 private static OwnerIdentity ToOwner(ServiceRequest request)=>new(request.Caller.InstallationId,request.Caller.Channel,request.Caller.UserSid,request.Caller.SessionId,request.Caller.ProcessId);
 /// <summary>
 /// Applied or any unmapped result falls through to internal_error.
 /// </summary>
 private static string LeaseError(LeaseMutationResult result)=>result switch{LeaseMutationResult.LeaseNotFound=>"lease_not_found",LeaseMutationResult.LeaseExpired=>"lease_expired",LeaseMutationResult.StaleEpoch=>"stale_epoch",LeaseMutationResult.OwnerConflict=>"owner_conflict",_=>"internal_error"};
 private void LogAuthenticationFailure(ServiceProtocolException exception)
 {
  // Only authentication failures are logged, with their stage; other denials are not logged here.
  if(exception.Code=="authentication_failed")
   ServiceAuthenticationFailureStage.Log(_logger,exception.AuthenticationFailureStage);
 }

 /// <summary>
 /// Unmapped codes such as diagnostic_unavailable get the generic message. The stage travels only
 /// with authentication failures.
 /// </summary>
 private static ServiceProtocolException Deny(string code,string? authenticationFailureStage=null)=>new(code,code switch{"unsupported_protocol"=>"The service protocol version is unsupported.","authentication_failed"=>"The service caller could not be authenticated.","authorization_failed"=>"The service caller is not authorized for this operation.","replay_rejected"=>"The service request was already used.","clock_skew"=>"The service request timestamp is outside the accepted window.","owner_conflict"=>"The local service is already owned by another active WelbeTec instance.","lease_not_found"=>"The service lease was not found.","lease_expired"=>"The service lease has expired.","stale_epoch"=>"The service lease generation is stale.","downgrade_rejected"=>"The installed service does not satisfy the requested version.",_=>"The service request was rejected."},authenticationFailureStage);
 /// <summary>
 /// Both sides are lowercased before comparing, so "ABC" equals "abc". Unequal byte lengths return
 /// false at once; equal lengths are compared in fixed time.
 /// </summary>
 private static bool FixedEquals(string left,string right){var l=Encoding.UTF8.GetBytes(left.ToLowerInvariant());var r=Encoding.UTF8.GetBytes(right.ToLowerInvariant());return l.Length==r.Length&&CryptographicOperations.FixedTimeEquals(l,r);}
 /// <summary>
 /// Text after the first '-' or '+' is dropped, so "2.1.0-beta+5" compares as 2.1.0. An unparsable
 /// version counts as 0.0.0.
 /// </summary>
 private static int CompareSemver(string left,string right){static Version Parse(string value){var core=value.Split(['-','+'],2)[0];return System.Version.TryParse(core,out var version)?version:new Version(0,0,0);}return Parse(left).CompareTo(Parse(right));}
}
/// <summary>
/// Reads one JSON file per credential id and throws authentication_failed with stage
/// auth_store_load on any problem.
/// </summary>
internal sealed class CredentialStore:ICredentialStore
{
 public ServiceCredential Load(string credentialId)
 {
  byte[]? secret=null;string? path=null;
  // Only the hyphenated GUID form is accepted, which also keeps path separators out of the file
  // name built from it.
  if(!Guid.TryParseExact(credentialId,"D",out _))throw Denied();path=Path.Combine(ServicePaths.CredentialDirectory,credentialId.ToLowerInvariant()+".json");
  if(!File.Exists(path))throw Denied();
  try
  {
   // Reparse points such as symbolic links and junctions are refused, so the file read is the one
   // the ACL check inspects.
   if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw Denied();
   using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,4096,FileOptions.SequentialScan);
   using var document=JsonDocument.Parse(stream,new JsonDocumentOptions{MaxDepth=4});
   var root=document.RootElement;
   // The sorted property names must equal exactly these eight, so an extra or missing property
   // fails.
   var names=root.EnumerateObject().Select(property=>property.Name).Order().ToArray();
   if(!names.SequenceEqual(new[]{"allowedRoles","channel","credentialId","installationId","keyVersion","secret","signerThumbprints","userSid"}))throw Denied();
   // One or two roles, each "app" or "provisioner".
   var roles=ReadSet(root,"allowedRoles",1,2,value=>value is "app" or "provisioner");
   // One to four thumbprints, each 40 to 64 hex characters.
   var signers=ReadSet(root,"signerThumbprints",1,4,value=>value.Length is>=40 and<=64&&value.All(Uri.IsHexDigit));
   // A null secret becomes empty, which then fails the 32-byte minimum below.
   secret=DecodeBase64Url(root.GetProperty("secret").GetString()??"");
   var credential=new ServiceCredential(root.GetProperty("credentialId").GetString()??"",root.GetProperty("keyVersion").GetInt32(),root.GetProperty("installationId").GetString()??"",root.GetProperty("channel").GetString()??"",root.GetProperty("userSid").GetString()??"",roles,signers,secret);
   // The stored id must match the requested one ignoring case, and the decoded secret must be 32
   // to 64 bytes long.
   if(!string.Equals(credential.CredentialId,credentialId,StringComparison.OrdinalIgnoreCase)||credential.Secret.Length<32||credential.Secret.Length>64||!Guid.TryParseExact(credential.InstallationId,"D",out _)||credential.Channel is not("windows_direct"or"windows_store")||credential.KeyVersion<1)throw Denied();
   // The SecurityIdentifier constructor throws on a malformed SID string, and the catch below
   // turns that into a denial.
   _=new System.Security.Principal.SecurityIdentifier(credential.UserSid);
   // The ACL is checked against the file's own userSid, so the credential's user must be one of
   // the file's readers.
   VerifyAcl(path,credential.UserSid);
   // The caller now owns the secret buffer; Authorize zeroes it after use.
   return credential;
  }
  catch(ServiceProtocolException){if(secret!=null)CryptographicOperations.ZeroMemory(secret);throw;}
  catch(Exception ex) when(ex is not OutOfMemoryException){if(secret!=null)CryptographicOperations.ZeroMemory(secret);throw Denied();}
 }
 /// <summary>
 /// Requires protected access rules, Administrators as owner, and exactly four non-inherited allow
 /// entries: full control for SYSTEM and Administrators, and read/execute for LocalService and the
 /// installing user.
 /// </summary>
 private static void VerifyAcl(string path,string installingUserSid)
 {
  var security=new FileInfo(path).GetAccessControl(System.Security.AccessControl.AccessControlSections.Access|System.Security.AccessControl.AccessControlSections.Owner);
  var administrators=new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,null);
  if(!security.AreAccessRulesProtected||security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) is not System.Security.Principal.SecurityIdentifier owner||!owner.Equals(administrators))throw Denied();
  var expectedRights=new Dictionary<string,System.Security.AccessControl.FileSystemRights>(StringComparer.OrdinalIgnoreCase)
  {
   [new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid,null).Value]=NormalizeAllowRights(System.Security.AccessControl.FileSystemRights.FullControl),
   [administrators.Value]=NormalizeAllowRights(System.Security.AccessControl.FileSystemRights.FullControl),
   [new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalServiceSid,null).Value]=NormalizeAllowRights(System.Security.AccessControl.FileSystemRights.ReadAndExecute),
   [new System.Security.Principal.SecurityIdentifier(installingUserSid).Value]=NormalizeAllowRights(System.Security.AccessControl.FileSystemRights.ReadAndExecute)
  };
  // Inherited rules are included on purpose, so any inherited entry makes the check fail.
  var allRules=security.GetAccessRules(true,true,typeof(System.Security.Principal.SecurityIdentifier)).Cast<System.Security.AccessControl.FileSystemAccessRule>().ToArray();
  if(allRules.Length!=expectedRights.Count)throw Denied();
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var rule in allRules)
  {
   var identity=rule.IdentityReference.Value;
   // Each rule must be a non-inherited Allow rule for an expected SID, appear only once, carry
   // exactly the expected rights and set no inheritance or propagation flags.
   if(rule.IsInherited||rule.AccessControlType!=System.Security.AccessControl.AccessControlType.Allow||!expectedRights.TryGetValue(identity,out var expected)||!seen.Add(identity)||rule.FileSystemRights!=expected||rule.InheritanceFlags!=System.Security.AccessControl.InheritanceFlags.None||rule.PropagationFlags!=System.Security.AccessControl.PropagationFlags.None)throw Denied();
  }
  // With equal counts and duplicates rejected, this confirms that every expected SID appeared.
  if(seen.Count!=expectedRights.Count)throw Denied();
 }
 /// <summary>
 /// Builds a throwaway allow rule so the expected rights get the same adjustment the framework
 /// applies to allow rules it reads back.
 /// </summary>
 private static System.Security.AccessControl.FileSystemRights NormalizeAllowRights(System.Security.AccessControl.FileSystemRights rights)=>new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid,null),rights,System.Security.AccessControl.AccessControlType.Allow).FileSystemRights;
 /// <summary>
 /// Converts base64url to standard base64 and restores padding: a 43-character value gets (4-3)%4 =
 /// 1 '='.
 /// </summary>
 private static byte[] DecodeBase64Url(string value){var padded=value.Replace('-','+').Replace('_','/');padded+=new string('=',(4-padded.Length%4)%4);return Convert.FromBase64String(padded);}
 /// <summary>
 /// The array length must be within the bounds. Each item must be a string that passes validate and
 /// is new when compared ignoring case, and values are stored lowercased.
 /// </summary>
 private static IReadOnlySet<string> ReadSet(JsonElement root,string property,int minimum,int maximum,Func<string,bool> validate)
 {var element=root.GetProperty(property);if(element.ValueKind!=JsonValueKind.Array||element.GetArrayLength()<minimum||element.GetArrayLength()>maximum)throw Denied();var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var item in element.EnumerateArray()){var value=item.ValueKind==JsonValueKind.String?item.GetString():null;if(value==null||!validate(value)||!result.Add(value.ToLowerInvariant()))throw Denied();}return result;}
 private static ServiceProtocolException Denied()=>new("authentication_failed","The service caller could not be authenticated.","auth_store_load");
}
internal sealed class NonceRegistry
{
 private readonly TimeProvider _timeProvider;
 private readonly Runtime.IServiceControlStateStore _controlState;
 public NonceRegistry(TimeProvider timeProvider,Runtime.IServiceControlStateStore controlState)
 {
  _timeProvider=timeProvider;
  _controlState=controlState;
 }
 internal NonceRegistry(TimeProvider timeProvider):this(timeProvider,new Runtime.MemoryServiceControlStateStore()){}
 /// <summary>
 /// The current time goes with the nonce to the control state store, which decides acceptance. The
 /// internal constructor above backs the registry with an in-memory store.
 /// </summary>
 internal bool TryAccept(string credentialId,string nonce)=>_controlState.TryAcceptNonce(credentialId,nonce,_timeProvider.GetUtcNow());
}
