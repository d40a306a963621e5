using System.Diagnostics.CodeAnalysis;

namespace Selbebex.Core.Auth;

/// <summary>Seals and opens session bytes.</summary>
public interface IDataProtector
{
    byte[] Protect(byte[] plaintext);
    /// <summary>
    /// Must return exactly the bytes that Protect was given.
    /// </summary>
    byte[] Unprotect(byte[] ciphertext);
}
