/*
 * Encrypts a password that contains a space and a non-ASCII letter, then unprotects it directly
 * with ProtectedData at LocalMachine scope and no entropy. This shows that the output is Base64 of
 * the UTF-16 bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Sytaro.Core.Helpers;
using Xunit;

namespace Sytaro.ConfigurationManager.Tests
{
    public class DPAPIEncryptionTests
    {
        [Fact]
        public void EncryptString_GivesBase64_ThatUnprotectsAtMachineScopeToTheInput()
        {
            var encrypted = DPAPIEncryption.EncryptString(DPAPIEncryption.ToSecureString("p@ss wörd"));

            var plain = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.LocalMachine);
            Assert.Equal("p@ss wörd", Encoding.Unicode.GetString(plain));
        }
    }
}
