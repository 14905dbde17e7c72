/*
 * Stores per-user launch preferences for the studio executable in a JSON file and runs every
 * read-modify-write under one lock. Each operation loads and validates the whole file, replaces
 * one entry with a new record and writes the whole array back through a temp file. Entries are
 * matched either by full record equality, which refuses callers holding a stale snapshot, or by
 * credential id plus a SHA-256 binding of the identity fields.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelbeTec.Service.Runtime;

namespace WelbeTec.Service.Studio;
internal sealed class StudioLaunchStateStore{
 /// <summary>
 /// The gate lock covers every Load/Save pair, so concurrent calls on one instance cannot lose each
 /// other's writes.
 /// </summary>
 private readonly string path;private readonly bool verifyAcl;private readonly object gate=new();
 public StudioLaunchStateStore():this(ServicePaths.StudioStateFile,true){}
 internal StudioLaunchStateStore(string path,bool verifyAcl=false){this.path=path;this.verifyAcl=verifyAcl;}
 internal StudioLaunchPreference[] Snapshot(){lock(gate)return Load();}
 /// <summary>
 /// Demand state carries over only when installation, channel, user and path are unchanged, and the
 /// admitted binding only when the full binding hash matches, so a new executable hash or signer
 /// drops admission. Enabling an entry disables other entries with the same UserSid, keeping the
 /// one-enabled-per-user rule Validate enforces.
 /// </summary>
 internal StudioLaunchPreference Put(StudioLaunchPreference preference){lock(gate){var all=Load();var prior=all.FirstOrDefault(item=>item.CredentialId==preference.CredentialId);var sameCredential=prior is not null&&prior.InstallationId==preference.InstallationId&&prior.Channel==preference.Channel&&prior.UserSid==preference.UserSid&&prior.ExecutablePath==preference.ExecutablePath;preference=preference with{LastObservedGeneration=sameCredential?prior!.LastObservedGeneration:null,LastDemandAtMs=sameCredential?prior!.LastDemandAtMs:null,DemandConsumed=sameCredential&&prior!.DemandConsumed,AdmittedBinding=prior is not null&&Binding(prior)==Binding(preference)?prior!.AdmittedBinding:null};var next=all.Where(item=>item.CredentialId!=preference.CredentialId).ToList();if(preference.Enabled)next=next.Select(item=>item.UserSid==preference.UserSid?item with{Enabled=false}:item).ToList();next.Add(preference);Save(next.ToArray());return preference;}}
 /// <summary>
 /// The fields are serialized as a JSON array before hashing, so field boundaries stay unambiguous;
 /// a null publisher hashes as an empty string. The result is 64 lowercase hex characters, the form
 /// Validate requires for AdmittedBinding.
 /// </summary>
 internal static string Binding(StudioLaunchPreference p)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new[]{p.CredentialId,p.InstallationId,p.Channel,p.UserSid,p.ExecutablePath,p.ExecutableSha256,p.SignerThumbprint,p.SignerPublisher??""})))).ToLowerInvariant();
 /// <summary>
 /// Record equality compares every property, including demand and observation fields, so admission
 /// fails if the entry changed since the caller's snapshot.
 /// </summary>
 internal bool Admit(StudioLaunchPreference expected){lock(gate){var all=Load();var at=Array.FindIndex(all,item=>item==expected&&item.Enabled);if(at<0)return false;all[at]=all[at] with{AdmittedBinding=Binding(expected)};Save(all);return true;}}
 // The same immutable preference value must still be enabled while native FS7
 // constructs and sends its owned copy. A revoke/disable therefore waits for
 // this dispatch section rather than racing it between a snapshot and native.
 internal bool TryDispatch(StudioLaunchPreference expected,Func<bool> dispatch){lock(gate){if(!Load().Any(item=>item==expected&&item.Enabled))return false;return dispatch();}}
 internal void Prune(Func<StudioLaunchPreference,bool> keep){lock(gate){var all=Load();var retained=all.Where(keep).ToArray();if(retained.Length!=all.Length)Save(retained);}}
 /// <summary>
 /// Returns true only when the generation differs from the stored one, so a repeated generation is
 /// acted on once.
 /// </summary>
 internal bool TryObserve(StudioLaunchPreference expected,string generation){lock(gate){var all=Load();var at=Array.FindIndex(all,item=>item==expected&&item.Enabled);if(at<0||all[at].LastObservedGeneration==generation)return false;all[at]=all[at] with{LastObservedGeneration=generation};Save(all);return true;}}
 /// <summary>
 /// Example: last demand at 1000 ms, consumed, app not running; a call at 20000 is within 30000 ms,
 /// so it is accepted and nothing fires. At 40000 the window has lapsed, so with renewal allowed
 /// and consume set it fires and returns the updated entry. Every match records nowMs.
 /// </summary>
 internal StudioLaunchPreference? TouchDemand(StudioLaunchPreference expected,long nowMs,bool appRunning,bool consume,bool allowRenewal=true){lock(gate){var all=Load();var at=Array.FindIndex(all,item=>item.CredentialId==expected.CredentialId&&item.Enabled&&Binding(item)==Binding(expected));if(at<0)return null;var item=all[at];var active=item.LastDemandAtMs is long last&&nowMs>=last&&nowMs-last<=30000L;var accepted=appRunning||item.DemandConsumed&&(active||!allowRenewal);var fired=consume&&!accepted;all[at]=item with{LastDemandAtMs=nowMs,DemandConsumed=accepted||fired};Save(all);return fired?all[at]:null;}}
 /// <summary>
 /// A missing file reads as no preferences; a missing or reparse-point directory, a file over 512
 /// KiB, a wrong schema or an invalid entry throws IOException.
 /// </summary>
 private StudioLaunchPreference[] Load(){var directory=Path.GetDirectoryName(path)!;if(!Directory.Exists(directory)||(File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)throw new IOException("studio_state_unavailable");if(verifyAcl)FileServiceControlStateStore.VerifyDirectoryAuthority(directory);if(!File.Exists(path))return Array.Empty<StudioLaunchPreference>();if((File.GetAttributes(path)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new IOException("studio_state_unavailable");if(verifyAcl)FileServiceControlStateStore.VerifyFileAuthority(path);var bytes=File.ReadAllBytes(path);if(bytes.Length>512*1024)throw new IOException("studio_state_limit");var state=System.Text.Json.JsonSerializer.Deserialize<State>(bytes,JsonOptions)??throw new IOException();if(state.SchemaVersion!=1)throw new IOException();Validate(state.Preferences);return state.Preferences;}
 /// <summary>
 /// The target is replaced only after the full content is flushed to a fresh temp file; the finally
 /// removes the temp when the move did not happen.
 /// </summary>
 private void Save(StudioLaunchPreference[] values){Validate(values);var directory=Path.GetDirectoryName(path)!;if(verifyAcl)FileServiceControlStateStore.VerifyDirectoryAuthority(directory);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{var bytes=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new State(1,values),JsonOptions);using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(bytes);stream.Flush(true);}if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0||(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0))throw new IOException();File.Move(temp,path,true);if(verifyAcl)FileServiceControlStateStore.VerifyFileAuthority(path);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// Allows at most 64 entries with unique credential ids and one enabled entry per UserSid,
 /// compared case-insensitively.
 /// </summary>
 private static void Validate(StudioLaunchPreference[]? values){if(values is null||values.Length>64||values.Select(item=>item.CredentialId).Distinct(StringComparer.Ordinal).Count()!=values.Length)throw new IOException();foreach(var p in values){if(!Guid.TryParseExact(p.CredentialId,"D",out _)||!Guid.TryParseExact(p.InstallationId,"D",out _)||p.Channel is not("windows_direct" or "windows_store")||p.UserSid.Length>184||!p.UserSid.StartsWith("S-1-",StringComparison.Ordinal)||p.ExecutablePath.Length is <1 or >1024||!Path.IsPathFullyQualified(p.ExecutablePath)||!Path.GetFileName(p.ExecutablePath).Equals("WelbeTec.exe",StringComparison.OrdinalIgnoreCase)||p.ExecutableSha256.Length!=64||!p.ExecutableSha256.All(Uri.IsHexDigit)||p.SignerThumbprint.Length is <40 or >64||!p.SignerThumbprint.All(Uri.IsHexDigit)||p.SignerPublisher?.Length>1024||p.LastObservedGeneration?.Length>128||p.LastDemandAtMs<0||p.AdmittedBinding is not null&&(p.AdmittedBinding.Length!=64||!p.AdmittedBinding.All(Uri.IsHexDigit)))throw new IOException();}if(values.Where(item=>item.Enabled).GroupBy(item=>item.UserSid,StringComparer.OrdinalIgnoreCase).Any(group=>group.Count()>1))throw new IOException();}
 /// <summary>
 /// Unknown JSON properties make deserialization fail.
 /// </summary>
 private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
 private sealed record State(int SchemaVersion,StudioLaunchPreference[] Preferences);
}
