/*
 * Contract for mapping a network share to a local mountpoint, removing that mapping, and resolving
 * a mountpoint back to its UNC path.
 */
using System.Net;

namespace Valsalor.Library.Tools.Filesystem
{
    public interface INetworkSharesManager
    {
        void MountShare(string mountpoint, string uncPath, bool persistent, NetworkCredential credentials, string shellDisplayName, nint? ownerUIHandle = null);

        void UnmountShare(string mountpoint, bool force);

        string GetUncPathFromMountpoint(string mountpoint);
    }
}
