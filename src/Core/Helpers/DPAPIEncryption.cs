/*
 * Protects secrets written to the server's configuration with DPAPI at machine scope, so that the
 * service, running under another account on the same machine, can read them.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Sytaro.Core.Helpers
{
    public static class DPAPIEncryption
    {
        public static SecureString ToSecureString(string input)
        {
            var secure = new SecureString();
            foreach (var c in input ?? string.Empty)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();
            return secure;
        }

        public static string EncryptString(SecureString input)
        {
            var protectedData = ProtectedData.Protect(Encoding.Unicode.GetBytes(ToInsecureString(input)), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(protectedData);
        }

        private static string ToInsecureString(SecureString input)
        {
            var pointer = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(pointer);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(pointer);
            }
        }
    }
}
