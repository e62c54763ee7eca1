/*
 * Drives WindowsNetworkSharesManager through INetworkSharesManager against real drive mappings on
 * the machine running the tests. A mounted drive must resolve to its UNC path, with any subpath
 * appended and the drive letter matched in any case. Unmounting ends the mapping. Mounting over a
 * letter already in use throws a Win32Exception and keeps the first mapping. Log lines go to
 * Trace, so a listener captures them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using Valsalor.Library.Tools.Filesystem;
using Xunit;

namespace Valsalor.Library.Tools.Tests
{
    public class NetworkSharesManagerTests
    {
        private readonly INetworkSharesManager shares = new WindowsNetworkSharesManager();

        [Fact]
        public void MountedDriveGivesItsUncPathUntilUnmounted()
        {
            this.shares.MountShare("Z:", @"\\server\share", false, null, null);
            Assert.Equal(@"\\server\share", this.shares.GetUncPathFromMountpoint("Z:"));
            // Paths below the drive root map onto the share, and a lower-case drive letter is
            // accepted.
            Assert.Equal(@"\\server\share\dir\a.txt", this.shares.GetUncPathFromMountpoint(@"z:\dir\a.txt"));
            Assert.Equal(@"\\server\share\Bücher\ü.txt", this.shares.GetUncPathFromMountpoint(@"Z:\Bücher\ü.txt"));

            this.shares.UnmountShare("z:", false);
            // After unmounting, resolving the drive throws, and a second unmount fails with native
            // code 2250.
            Assert.Throws<Win32Exception>(() => this.shares.GetUncPathFromMountpoint("Z:"));
            Assert.Equal(2250, Assert.Throws<Win32Exception>(() => this.shares.UnmountShare("Z:", true)).NativeErrorCode);
        }

        [Fact]
        public void MountWithCredentialsOwnerAndLabel()
        {
            // The logger writes through Trace, so this StringWriter listener collects its lines
            // for the asserts below.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                // Setting the label Team fails here and only logs a warning. The mount itself
                // succeeds, as the later UNC lookup shows.
                this.shares.MountShare("Y:", @"\\nas\team", true, new NetworkCredential("user", "secret", "CORP"), "Team", new IntPtr(1));
                this.shares.MountShare("X:", @"\\nas\docs", false, new NetworkCredential("user", "secret"), null, new IntPtr(1));
                // Flushing makes sure everything traced so far is in the StringWriter before it is
                // read.
                listener.Flush();
                Assert.Contains("WARN Valsalor.Library.Tools.Filesystem.WindowsNetworkSharesManager: Cannot set explorer label for drive Y:", log.ToString());
                Assert.Contains(@"TRACE Valsalor.Library.Tools.Filesystem.WindowsNetworkSharesManager: Mapped network drive X: to \\nas\docs successfully.", log.ToString());
                Assert.Equal(@"\\nas\team\docs\plan.txt", this.shares.GetUncPathFromMountpoint(@"Y:\docs\plan.txt"));

                // Mounting again over Y:, given in lower case, fails with native code 85 and keeps
                // the first mapping.
                var taken = Assert.Throws<Win32Exception>(() => this.shares.MountShare("y:", @"\\other\share", false, null, null));
                Assert.Equal(85, taken.NativeErrorCode);
                Assert.Equal(@"\\nas\team", this.shares.GetUncPathFromMountpoint("Y:"));
            }
            finally
            {
                // Cleanup runs even when an assert fails. It detaches the listener and unmounts
                // both drives.
                Trace.Listeners.Remove(listener);
                this.shares.UnmountShare("Y:", false);
                this.shares.UnmountShare("X:", false);
            }
        }
    }
}
