/*
 * Tests for the licence checks. Each test starts with no licence file on disk, and the shared
 * collection stops these tests from running side by side on that file. A first CheckLicense call
 * writes a trial, and later calls read that trial back. Codes signed with a throwaway RSA key must
 * be refused by activation and reset verification without touching the stored trial. Broken codes
 * are expected to fail at decoding, at JSON parsing or at field checks, and each failure has its
 * own message.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lornetia.Licensing;
using Newtonsoft.Json;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>The trial and activation jobs, as LoginWindow and RegisterDialog call LicenseManager.</summary>
    [Collection("license file")]
    public class LicensingTests
    {
        public LicensingTests()
        {
            // Removing the file makes every test start as a first run, so CheckLicense creates a
            // new trial instead of reading an old one.
            File.Delete(LicenseManager.GetLicenseFilePath());
        }

        /// <summary>A code in the vendor's format, signed by a key that is not the vendor's.</summary>
        private static string ForeignSignedCode(string data, object fields)
        {
            // A fresh 2048-bit key is made on each call, so the signature is well formed, uses
            // SHA-256 with PKCS#1, and still cannot match the vendor's public key.
            using var rsa = RSA.Create(2048);
            var sig = rsa.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Only the quoted token "SIG" is replaced, and the field names are lowercase, so only
            // a field value written as "SIG" becomes the Base64 signature. The JSON is then
            // Base64-encoded as a whole.
            var json = JsonConvert.SerializeObject(fields).Replace("\"SIG\"", "\"" + Convert.ToBase64String(sig) + "\"");
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }

        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        [Fact]
        public void FirstRunStartsAnEncryptedSevenDayTrialThatIsReadBack()
        {
            var first = LicenseManager.CheckLicense();
            var path = LicenseManager.GetLicenseFilePath();

            Assert.True(File.Exists(path));
            // BaseDirectory ends with a separator and GetDirectoryName does not, so the separator
            // is added before comparing.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(path) + Path.DirectorySeparatorChar);
            // The raw file must not show the property name in plain text, which is how the test
            // checks that the trial is not stored as readable JSON.
            Assert.DoesNotContain("TrialStart", File.ReadAllText(path));
            Assert.True(first.IsValid);
            Assert.False(first.IsRegistered);
            // Rounding absorbs fractions of a day, so only the seven-day length is checked.
            Assert.Equal(7, Math.Round((first.ExpiryDate - first.TrialStart).TotalDays));

            var second = LicenseManager.CheckLicense();
            // Equal start and expiry show that the second call read the stored trial and did not
            // begin a new one.
            Assert.Equal(first.TrialStart, second.TrialStart);
            Assert.Equal(first.ExpiryDate, second.ExpiryDate);
        }

        [Fact]
        public void ActivationWithAForeignSignatureIsRefusedAndTheTrialStays()
        {
            var trial = LicenseManager.CheckLicense();
            var mc = MachineFingerprint.Generate();
            // The signed text joins the machine code, an empty expiry and true with newlines,
            // matching the mc, exp and perm fields, so only the signing key is wrong.
            var code = ForeignSignedCode($"{mc}\n\ntrue", new { mc, perm = true, exp = "", sig = "SIG" });

            var (success, message) = LicenseManager.Activate(code);

            Assert.False(success);
            Assert.Equal("注册码签名验证失败", message);
            // A refused activation must leave the licence file as it was, with the same trial
            // still unregistered.
            var after = LicenseManager.CheckLicense();
            Assert.False(after.IsRegistered);
            Assert.Equal(trial.TrialStart, after.TrialStart);
        }

        [Fact]
        public void MalformedLicenseCodesGiveTheirOwnMessages()
        {
            var mc = MachineFingerprint.Generate();
            // The three cases fail in order: text that is not Base64, Base64 that is not JSON,
            // then JSON that has only mc and no signature.
            Assert.Equal("注册码编码格式无效", LicenseManager.VerifyLicenseCode("not base64!", mc).ErrorMessage);
            Assert.StartsWith("验证失败：", LicenseManager.VerifyLicenseCode(B64("{not json"), mc).ErrorMessage);
            Assert.Equal("注册码格式无效", LicenseManager.VerifyLicenseCode(B64("{\"mc\":\"" + mc + "\"}"), mc).ErrorMessage);
            Assert.False(LicenseManager.VerifyLicenseCode(B64("{\"mc\":\"" + mc + "\"}"), mc).IsValid);
        }

        [Fact]
        public void ResetCodesAreRefusedTheSameWay()
        {
            var mc = MachineFingerprint.Generate();
            // Reset codes sign "RESET", a newline and the machine code. The next lines repeat the
            // same three failure kinds, and "[1,2" is a cut-off array that fails parsing.
            Assert.Equal((false, "重置码签名验证失败"), LicenseManager.VerifyResetCode(ForeignSignedCode("RESET\n" + mc, new { mc, sig = "SIG" })));
            Assert.Equal((false, "重置码编码格式无效"), LicenseManager.VerifyResetCode("%%%"));
            Assert.Equal((false, "重置码格式无效"), LicenseManager.VerifyResetCode(B64("{\"sig\":\"x\"}")));
            Assert.StartsWith("验证失败：", LicenseManager.VerifyResetCode(B64("[1,2")).message);
        }

        [Fact]
        public void BlacklistIsOfflineWithoutTheServerAndTheLicenceStillChecks()
        {
            var result = LicenseManager.CheckBlacklist(MachineFingerprint.Generate());

            // With no server reachable the result is reported as offline and not blacklisted, and
            // the licence check afterwards still passes.
            Assert.True(result.IsOffline);
            Assert.False(result.IsBlacklisted);
            Assert.True(LicenseManager.CheckLicense().IsValid);
        }
    }
}
