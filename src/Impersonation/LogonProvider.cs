using System;

namespace Valsalor.Library.Tools.Impersonation
{
    /// <summary>
    /// Logon providers with implicit values 0 to 3, where 0 selects the default provider.
    /// </summary>
    public enum LogonProvider
    {
        LOGON32_PROVIDER_DEFAULT,
        [Obsolete("Old provider, not used any more.")]
        LOGON32_PROVIDER_WINNT35,
        LOGON32_PROVIDER_WINNT40,
        LOGON32_PROVIDER_WINNT50
    }
}
