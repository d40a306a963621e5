using System.Security.Cryptography;
using Selbebex.Core.Auth;

namespace Selbebex.App;

/// <summary>
/// Wraps session data with the Windows DPAPI under the current user. The blob is that
/// user's secret to read off this machine.
/// </summary>
internal sealed class DpapiProtector : IDataProtector
{
    /// <summary>
    /// No extra entropy, so any process running as this user on this machine can unprotect the
    /// blob. Another user or machine cannot.
    /// </summary>
    public byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] ciphertext) =>
        ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.CurrentUser);
}
