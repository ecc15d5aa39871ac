/*
 * Declares the Windows advapi32 CryptAcquireContext entry point and the flag values that
 * CertificateHelper combines to delete a private key container from the machine key set.
 */
using System;
using System.Resources;
using System.Runtime.InteropServices;

namespace Ralmevik.Certificates {
  internal class NativeCrypt {
    // https://docs.microsoft.com/en-us/windows/desktop/api/wincrypt/nf-wincrypt-cryptacquirecontext
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, int dwProvType, uint dwFlags);

    [Flags]
    public enum AcquireContextFlags : uint {
      CRYPT_DELETEKEYSET = 0x00000010,
      CRYPT_MACHINE_KEYSET = 0x00000020
    }
  }
}
