/*
 * Checks and reads the Windows state the native backend relies on: a newly registered Task
 * Scheduler task, the processes running the service image, and the service control manager record
 * for the service. Task checks compare the name, the root path, the disabled flag, the security
 * descriptor and an XML fingerprint, and require zero instances. CaptureOwners walks WMI process
 * rows, keeps those whose opened image path matches, parses their command lines and keeps a lease
 * per owner, disposing every collected owner on failure. Service reads open the manager fresh on
 * each call, copy the configuration out of a bounded native buffer, and reject any unexpected
 * type, start mode, account or binary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WelbeTec.Service.Provisioner;
internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform, IDisposable
{
	private sealed partial class NativeBackend : IBackend, IDisposable
	{
		/// <summary>
		/// Throws unless every check passes: matching name, a path of backslash plus name,
		/// disabled, an acceptable ACL, an equal XML fingerprint and no instances.
		/// </summary>
		private static void RequireCreatedTaskState(
			dynamic task,
			TaskDefinition definition,
			Acl expected
		)
		{
			if ((string)task.Name != definition.Name)
			{
				throw Failure();
			}

			if ((string)task.Path != $"\\{definition.Name}" || (bool)task.Enabled)
			{
				throw Failure();
			}

			string xml = (string)task.Xml;
			// Both fingerprints use the same expected ACL, so only the XML content decides whether
			// they differ.
			if (
				!IsFreshRegistrationAcl(ParseAclCore((string)task.GetSecurityDescriptor(7), [4, 5, 7, 8]), expected)
				|| Fingerprint(xml, expected) != Fingerprint(definition.Xml, expected)
			)
			{
				throw Failure();
			}

			// The instances collection is released in the finally block even when the count check
			// throws.
			dynamic? instances = null;
			try
			{
				instances = task.GetInstances(0);
				if ((int)instances.Count != 0)
				{
					throw Failure();
				}
			}
			finally
			{
				Release(instances);
			}
		}

		/// <summary>
		/// Up to the first four entries must equal the expected entries in order. Any later entries
		/// are treated as inherited and are allowed only on a descriptor that is not protected and
		/// only as one of three fixed tails. For example, four expected entries plus the owner read
		/// entry gives a one-entry tail, which matches the first set.
		/// </summary>
		private static bool IsFreshRegistrationAcl(Acl actual, Acl expected)
		{
			if (
				actual.Owner != expected.Owner
				|| actual.Group != expected.Group
				|| actual.Entries is null
				|| !actual.Entries.Take(4).SequenceEqual(expected.Entries)
			)
			{
				return false;
			}
			var inherited = actual.Entries.Skip(4).ToArray();
			if (inherited.Length == 0)
			{
				return true;
			}
			if (actual.Protected)
			{
				return false;
			}
			var ownerRead = new AclEntry(expected.Owner, 0x120089, 0, true, true, false);
			var folderDefaults = new[]
			{
				new AclEntry("S-1-5-32-544", 0x1F019F, 16, true, true, false),
				new AclEntry("S-1-5-18", 0x1F019F, 16, true, true, false),
				new AclEntry(expected.Owner, 0x1F01FF, 16, true, true, false),
			};
			// SequenceEqual is order-sensitive, so the owner read entry is only accepted before
			// the folder defaults, never after them.
			return inherited.SequenceEqual(new[] { ownerRead })
				|| inherited.SequenceEqual(folderDefaults)
				|| inherited.SequenceEqual(new[] { ownerRead }.Concat(folderDefaults));
		}

		/// <summary>
		/// The folder is released before the service, and both are released even if the action
		/// throws.
		/// </summary>
		private static void WithFolder(Action<dynamic> action)
		{
			dynamic? service = null;
			dynamic? folder = null;
			try
			{
				var type = Type.GetTypeFromProgID("Schedule.Service") ?? throw Failure();
				service = Activator.CreateInstance(type) ?? throw Failure();
				service.Connect();
				folder = service.GetFolder("\\");
				action(folder);
			}
			finally
			{
				Release(folder);
				Release(service);
			}
		}

		public Owner[] CaptureOwners()
		{
			// If the payload already exists, the image is checked once up front. Otherwise the
			// check is deferred to the first row that matches the image path.
			if (PayloadExists)
			{
				RequireTrustedImage();
			}
			var owners = new List<Owner>();
			try
			{
				new ImageWmiReader(onAction).ReadFixedWmiRows(row =>
				{
					var pid = row.ProcessId;
					var parent = row.ParentProcessId;
					using var identity = OpenIdentity(pid, false);
					// Rows for other images are skipped silently. The path comparison ignores
					// case.
					if (!string.Equals(identity.Path, image, StringComparison.OrdinalIgnoreCase))
					{
						return;
					}
					if (!PayloadExists)
					{
						RequireTrustedImage();
					}
					Observe("image_owner_admit");
					var command = row.CommandLine;
					var creationText = row.CreationDate;
					// The WMI creation time must match the creation time of the opened process,
					// which ties the row to the same process rather than to a later one reusing
					// the pid. The command line must be 1 to 4096 characters.
					if (
						command is null
						|| command.Length is > 4096 or 0
						|| creationText is null
						|| !TryParseWmiCreation(creationText, out var creation)
						|| !CreationMatches(identity.Creation, creation)
					)
					{
						throw Failure();
					}
					var arguments = ParseArguments(command, image);
					SafeProcessHandle? handle = null;
					// Broker and service processes are reopened with the second flag set, and the
					// new identity must match the first on all four fields. If that open gives
					// error 5 or the process has exited, the handle stays null and the first
					// identity's lease is used instead.
					if (
						ClassifyArguments(arguments)
						is "broker" or "service"
					)
					{
						try
						{
							using var required = OpenIdentity(pid, true);
							if (
								required.Creation != identity.Creation
								|| required.Path != identity.Path
								|| required.Sid != identity.Sid
								|| required.Session != identity.Session
							)
							{
								throw Failure();
							}
							handle = required.Transfer();
						}
						catch (Win32Exception error)
							when (error.NativeErrorCode == 5 || HasExited(identity.Handle))
						{
						}
					}
					// True only when the second open succeeded and supplied the lease.
					var required_pathless = handle is not null;
					var lease = handle ?? identity.Transfer();
					owners.Add(
						new Owner(
							pid,
							identity.Creation,
							identity.Path,
							identity.Sid,
							identity.Session,
							arguments,
							parent,
							creation,
							lease,
							() => HasExited(lease),
							required_pathless
						)
					);
					// Exceeding MaximumItems aborts the whole capture.
					if (owners.Count > MaximumItems)
					{
						throw Failure();
					}
				});
				return [.. owners];
			}
			catch
			{
				// Owners already collected are disposed before the exception is rethrown, so the
				// caller receives either all leases or none.
				DisposeOwners(owners);
				throw;
			}
		}

		/// <summary>
		/// The first token must equal the expected image, ignoring case, and the count must be 1 to
		/// 3, so at most two arguments are returned. For example, a quoted image path followed by
		/// service gives a count of 2 and returns ["service"].
		/// </summary>
		private static string[] ParseArguments(string command, string expectedImage)
		{
			var values = CommandLineToArgvW(command, out var count);
			if (values == IntPtr.Zero)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			try
			{
				if (count is < 1 or > 3 || !string.Equals(
					Marshal.PtrToStringUni(Marshal.ReadIntPtr(values)),
					expectedImage,
					StringComparison.OrdinalIgnoreCase))
				{
					throw Failure();
				}
				var arguments = new string[count - 1];
				for (var index = 1; index < count; index++)
				{
					arguments[index - 1] = Marshal.PtrToStringUni(
						Marshal.ReadIntPtr(values, index * IntPtr.Size)
					) ?? throw Failure();
				}
				return arguments;
			}
			finally
			{
				// The block returned by CommandLineToArgvW is freed on every path, including when
				// the checks throw.
				LocalFree(values);
			}
		}

		/// <summary>
		/// Each of these three members opens the manager again, so separate calls can observe
		/// different states.
		/// </summary>
		public int CurrentServicePid() => CurrentService().Pid;
		public bool ServiceWasRunning => CurrentService().Running;
		public int? ServiceStartMode => CurrentService().Configuration?.StartMode;

		private ServiceState CurrentService()
		{
			Observe("image_scm_open");
			using var manager = new NativeServiceHandle(
				OpenSCManagerW(null, null, 1u)
			);
			if (manager.IsInvalid)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			using var service = new NativeServiceHandle(
				OpenServiceW(
					manager,
					"WelbeTecService",
					5u
				)
			);
			if (service.IsInvalid)
			{
				var error = Marshal.GetLastWin32Error();
				// This one error maps to pid 0, not running and no configuration, which makes
				// ServiceStartMode null.
				if (error == 1060)
				{
					return new ServiceState(0, false, null);
				}
				throw new Win32Exception(error);
			}
			return ReadService(service);
		}

		private ServiceState ReadService(NativeServiceHandle service)
		{
			Observe("image_scm_config");
			// The first call sizes the buffer. It must fail with 122 and report a need of 1 to
			// 65536 bytes.
			_ = QueryServiceConfigW(service, IntPtr.Zero, 0, out var needed);
			if (
				Marshal.GetLastWin32Error() != 122
				|| needed is 0 or > 65536
			)
			{
				throw Failure();
			}
			var memory = Marshal.AllocHGlobal(checked((int)needed));
			ServiceConfiguration configuration;
			try
			{
				if (!QueryServiceConfigW(service, memory, needed, out _))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				var raw = Marshal.PtrToStructure<ServiceConfig>(memory);
				configuration = new ServiceConfiguration(
					raw.Type,
					checked((int)raw.Start),
					raw.Error,
					ConfigText(raw.Binary, memory, needed),
					ConfigText(raw.Account, memory, needed),
					ConfigText(raw.Group, memory, needed),
					raw.Tag,
					ConfigText(raw.Dependencies, memory, needed, true),
					ConfigText(raw.Display, memory, needed)
				);
				// Rejects a type other than 0x10, a start mode outside 2 to 4, any other account,
				// or a binary that is not the image either bare or wrapped in quotes.
				if (
					configuration.Type != 0x10
					|| configuration.StartMode is < 2 or > 4
					|| !string.Equals(
						configuration.Account,
						"NT AUTHORITY\\LocalService",
						StringComparison.OrdinalIgnoreCase
					)
					|| (
						!string.Equals(configuration.Binary, image, StringComparison.OrdinalIgnoreCase)
						&& !string.Equals(
							configuration.Binary,
							"\"" + image + "\"",
							StringComparison.OrdinalIgnoreCase
						)
					)
				)
				{
					throw Failure();
				}
			}
			finally
			{
				// The native buffer is freed here because the configuration was already copied
				// into managed strings.
				Marshal.FreeHGlobal(memory);
			}
			Observe("image_scm_status");
			if (
				!QueryServiceStatusEx(
					service,
					0,
					out var status,
					Marshal.SizeOf<ServiceStatus>(),
					out _
				)
			)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			// Only states 1 to 7 are accepted, and states 4 and 7 are reported as running.
			if (status.Type != 0x10 || status.State is < 1 or > 7)
			{
				throw Failure();
			}
			var pid = checked((int)status.Pid);
			return new ServiceState(
				pid,
				status.State is 4 or 7,
				configuration
			);
		}

		/// <summary>
		/// Turns a pointer into an offset inside the buffer, which must be even and leave room for
		/// one UTF-16 unit. In multiple mode, reading stops at a double null and keeps single nulls
		/// as separators, so "a\0b\0\0" yields "a\0b".
		/// </summary>
		private static string ConfigText(
			IntPtr pointer,
			IntPtr memory,
			uint bytes,
			bool multiple = false
		)
		{
			if (pointer == IntPtr.Zero)
			{
				return "";
			}
			var offset = pointer.ToInt64() - memory.ToInt64();
			if (offset < 0 || offset % 2 != 0 || offset + 2 > bytes)
			{
				throw Failure();
			}
			var builder = new StringBuilder();
			for (
				var position = offset;
				position + 2 <= bytes;
				position += 2
			)
			{
				var value = (char)Marshal.ReadInt16(
					memory,
					checked((int)position)
				);
				if (value == '\0')
				{
					if (!multiple)
					{
						return builder.ToString();
					}
					if (position + 4 > bytes)
					{
						throw Failure();
					}
					if (Marshal.ReadInt16(memory, checked((int)position + 2)) == 0)
					{
						return builder.ToString();
					}
				}
				builder.Append(value);
			}
			// Reaching the end of the buffer without a terminator is treated as malformed data.
			throw Failure();
		}

	}
}
