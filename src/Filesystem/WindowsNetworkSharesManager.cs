/*
 * Maps, unmaps and resolves Windows network drives by calling the network connection functions in
 * mpr.dll through P/Invoke. MountShare builds a NETRESOURCE from the mountpoint and UNC path,
 * picks the connect call by whether an owner window is given, and on success can rename the drive
 * in Explorer through the Shell COM object. UnmountShare retries while files are still open.
 * GetUncPathFromMountpoint asks for the needed buffer size before it reads the name. Failed mounts
 * and unmounts are logged and then thrown as Win32Exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Valsalor.Library.Infrastructure.Logging;

namespace Valsalor.Library.Tools.Filesystem
{
	public class WindowsNetworkSharesManager : INetworkSharesManager
	{
		/// <summary>
		/// Managed copy of the Win32 NETRESOURCE record, passed by ref to the connect calls; the
		/// field order must match the native layout.
		/// </summary>
		private struct NETRESOURCE
		{
			public uint dwScope;

			public uint dwType;

			public uint dwDisplayType;

			public uint dwUsage;

			public string lpLocalName;

			public string lpRemoteName;

			public string lpComment;

			public string lpProvider;

			/// <summary>
			/// Only the type, local name and remote name are set; scope, display type, usage and
			/// comment stay zero or null.
			/// </summary>
			public static NETRESOURCE Get(string driveLetter, string unc) => new NETRESOURCE
			{
				dwType = 1u,
				lpLocalName = driveLetter,
				lpRemoteName = unc,
				lpProvider = null
			};
		}

		[Flags]
		private enum NetConnectFlags
		{
			CONNECT_UPDATE_PROFILE = 0x1,
			CONNECT_UPDATE_RECENT = 0x2,
			CONNECT_TEMPORARY = 0x4,
			CONNECT_INTERACTIVE = 0x8,
			CONNECT_PROMPT = 0x10,
			CONNECT_REDIRECT = 0x80,
			CONNECT_CURRENT_MEDIA = 0x200,
			CONNECT_COMMANDLINE = 0x800,
			CONNECT_CMD_SAVECRED = 0x1000,
			CONNECT_CRED_RESET = 0x2000
		}

		private static readonly ILogger log = LogManager.GetLogger();

		[DllImport("mpr.dll")]
		private static extern uint WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword, string lpUsername, uint dwFlags);

		[DllImport("mpr.dll")]
		private static extern uint WNetAddConnection3(nint hWndOwner, ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, uint dwFlags);

		[DllImport("mpr.dll")]
		private static extern uint WNetCancelConnection2(string lpName, uint dwFlags, bool bForce);

		/// <summary>
		/// This import alone declares Unicode, so it passes the path as UTF-16; the other imports
		/// use the default marshalling.
		/// </summary>
		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.U4)]
		private static extern int WNetGetUniversalName(string lpLocalPath, [MarshalAs(UnmanagedType.U4)] int dwInfoLevel, nint lpBuffer, [MarshalAs(UnmanagedType.U4)] ref int lpBufferSize);

		public void MountShare(string mountpoint, string uncPath, bool persistent, NetworkCredential credentials, string shellDisplayName, nint? ownerUIHandle = null)
		{
			// Trailing separators are stripped, so "\\server\share\" becomes "\\server\share".
			uncPath = uncPath.TrimEnd(Path.DirectorySeparatorChar);
			NETRESOURCE lpNetResource = NETRESOURCE.Get(mountpoint, uncPath);
			// CONNECT_UPDATE_PROFILE restores the drive at next logon; CONNECT_TEMPORARY makes the
			// mapping last only for this session.
			uint dwFlags = (uint)(persistent ? NetConnectFlags.CONNECT_UPDATE_PROFILE : NetConnectFlags.CONNECT_TEMPORARY);
			string userName = null;
			string lpPassword = null;
			if (credentials != null)
			{
				userName = string.IsNullOrEmpty(credentials.Domain) ? credentials.UserName : credentials.Domain + "\\" + credentials.UserName;
				lpPassword = credentials.Password;
			}
			// An owner window handle selects WNetAddConnection3, which takes that window as owner;
			// otherwise WNetAddConnection2 is used.
			uint errorCode = ownerUIHandle.HasValue ? WNetAddConnection3(ownerUIHandle.Value, ref lpNetResource, lpPassword, userName, dwFlags) : WNetAddConnection2(ref lpNetResource, lpPassword, userName, dwFlags);
			if (errorCode == 0)
			{
				// The Explorer label is set only after a successful mount, and a failed label is
				// only logged, so it never fails the mount.
				if (!string.IsNullOrWhiteSpace(shellDisplayName))
				{
					SetDriveExplorerDisplayName(mountpoint, shellDisplayName);
				}
				log.Trace("Mapped network drive {0} to {1} successfully.", mountpoint, uncPath);
				return;
			}
			Win32Exception ex = new Win32Exception((int)errorCode);
			log.Debug(ex, "Cannot map network drive {0} to {1}: ErrorCode={2}; {3} (https://docs.microsoft.com/de-de/windows/win32/debug/system-error-codes)", mountpoint, uncPath, errorCode, ex.Message);
			throw ex;
		}

		public void UnmountShare(string mountpoint, bool force)
		{
			uint errorCode = 0;
			// A mapping with open files returns 2401; the call is retried up to 5 times, sleeping
			// 250 ms after each such result, so at most about 1.25 s.
			for (var i = 0; i < 5; i++)
			{
				// CONNECT_UPDATE_PROFILE also removes the mapping from the user profile, so a
				// persistent drive is not restored at next logon.
				errorCode = WNetCancelConnection2(mountpoint, (uint)NetConnectFlags.CONNECT_UPDATE_PROFILE, force);
				if (errorCode != 2401)
				{
					break;
				}
				log.Trace("Try #{0}: Failed to unmap drive {1} with code {2} (ERROR_OPEN_FILES).", i, mountpoint, errorCode);
				Thread.Sleep(250);
			}
			// If all five tries return 2401, errorCode is still 2401 here and the method throws.
			if (errorCode == 0)
			{
				log.Trace("Mapped network drive {0} removed successfully.", mountpoint);
				return;
			}
			Win32Exception ex = new Win32Exception((int)errorCode);
			log.Debug(ex, "Cannot remove network drive {0}: Code {1}; {2}", mountpoint, errorCode, ex.Message);
			throw ex;
		}

		public string GetUncPathFromMountpoint(string mountpoint)
		{
			string result = null;
			int lpBufferSize = 0;
			IntPtr lpBuffer = IntPtr.Zero;
			try
			{
				// First call is a size probe: 234 (more data) means lpBufferSize now holds the
				// needed size; any other result is thrown.
				int errorCode = WNetGetUniversalName(mountpoint, 1, IntPtr.Size, ref lpBufferSize);
				if (errorCode != 234)
				{
					throw new Win32Exception(errorCode);
				}
				// The buffer is allocated from the COM task allocator and freed in the finally
				// block.
				lpBuffer = Marshal.AllocCoTaskMem(lpBufferSize);
				errorCode = WNetGetUniversalName(mountpoint, 1, lpBuffer, ref lpBufferSize);
				if (errorCode != 0)
				{
					throw new Win32Exception(errorCode);
				}
				// The buffer starts with a pointer field, so the string is read from IntPtr.Size
				// bytes in, with the remaining bytes turned into a character count.
				result = Marshal.PtrToStringAuto(new IntPtr(lpBuffer.ToInt64() + IntPtr.Size), (lpBufferSize - IntPtr.Size) / Marshal.SystemDefaultCharSize);
				// The read can run past the name into padding, so the text is cut at the first
				// null character.
				result = result.Substring(0, result.IndexOf('\0'));
			}
			finally
			{
				Marshal.FreeCoTaskMem(lpBuffer);
			}
			return result;
		}

		internal static void SetDriveExplorerDisplayName(string driveLetter, string label)
		{
			try
			{
				// Explorer's Shell.Application COM object is created late-bound; dynamic dispatch
				// resolves NameSpace, Self and Name at run time.
				dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
				// Only the first letter is used, uppercased with a colon added, so "z:\" and "z"
				// both become "Z:"; an empty string throws here and is caught below.
				string drive = $"{driveLetter.ToUpper().First()}:";
				dynamic folder = shell.NameSpace(drive);
				dynamic folderItem = folder.Self;
				folderItem.Name = label;
				Marshal.ReleaseComObject(folderItem);
				Marshal.ReleaseComObject(folder);
				Marshal.ReleaseComObject(shell);
			}
			catch (Exception ex)
			{
				log.Warn(ex, "Cannot set explorer label for drive {0}: {1}", driveLetter, ex.Message);
			}
		}
	}
}
