/*
 * Impersonation levels from anonymous to delegation, with implicit values 0 to 3.
 */
namespace Valsalor.Library.Tools.Impersonation
{
	internal enum ImpersonationLevel
	{
		SecurityAnonymous,
		SecurityIdentification,
		SecurityImpersonation,
		SecurityDelegation
	}
}
