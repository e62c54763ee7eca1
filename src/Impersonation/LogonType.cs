using System;

namespace Valsalor.Library.Tools.Impersonation
{
	/// <summary>
	/// Logon types numbered from 2 to 9, with 6 unused because unlock is pinned to 7.
	/// </summary>
	public enum LogonType
	{
		LOGON32_LOGON_INTERACTIVE = 2,
		LOGON32_LOGON_NETWORK,
		LOGON32_LOGON_BATCH,
		LOGON32_LOGON_SERVICE,
		[Obsolete("GINAs are no longer supported.")]
		LOGON32_LOGON_UNLOCK = 7,
		LOGON32_LOGON_NETWORK_CLEARTEXT,
		LOGON32_LOGON_NEW_CREDENTIALS
	}
}
