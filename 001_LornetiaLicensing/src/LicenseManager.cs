/*
 * Decides whether the program runs as a trial or as a registered copy, and keeps that state as
 * AES-encrypted JSON in a file near the executable, with the trial start and last run times also
 * kept in current-user registry values. CheckLicense first loads the file. If that fails it
 * rebuilds the trial from the registry start time, and if that fails too it starts a new trial. It
 * then downgrades the state when the machine fingerprint differs, the stored code no longer
 * verifies, the clock has gone back, or the downloaded blacklist lists the machine, and saves the
 * result. Activate and VerifyLicenseCode accept a Base64 JSON code whose fields must match an RSA
 * SHA-256 signature checked with PublicKeyStore's key and must match the current fingerprint.
 * VerifyResetCode checks a second kind of signed code that only names a machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Lornetia.Licensing
{
    /// <summary>
    /// Persisted license state, serialized whole into the encrypted file. Newtonsoft.Json also
    /// writes the get-only properties IsValid, DaysRemaining and StatusText, but skips them on load
    /// because they have no setter, so they are always recomputed from the stored fields.
    /// </summary>
    public class LicenseInfo
    {
        public DateTime TrialStart { get; set; }
        public DateTime ExpiryDate { get; set; }
        public bool IsRegistered { get; set; }
        public bool IsPermanent { get; set; }
        public DateTime LastVerified { get; set; }
        public string MachineCode { get; set; } = "";
        public string LicenseCode { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
        /// <summary>
        /// A blacklisted state is never valid. A permanent one is valid whatever ExpiryDate holds.
        /// Otherwise ExpiryDate must still lie ahead of local time, which is why CheckLicense
        /// invalidates a state by setting ExpiryDate to DateTime.MinValue.
        /// </summary>
        public bool IsValid => !IsBlacklisted && (IsPermanent || ExpiryDate > DateTime.Now);
        public bool IsBlacklisted { get; set; }
        public int DaysRemaining
        {
            get
            {
                // Permanent licenses report the fixed value 9999 here instead of a computed count.
                if (IsPermanent) return 9999;
                // The cast truncates toward zero, so an expiry 2.9 days away gives 2. Any past
                // expiry, including DateTime.MinValue, gives a negative number that Math.Max
                // clamps to 0.
                var remaining = (ExpiryDate - DateTime.Now).TotalDays;
                return Math.Max(0, (int)remaining);
            }
        }
        public string StatusText
        {
            get
            {
                // Registration is tested before IsValid, so a registered non-permanent license
                // still shows its expiry date text after that date has passed.
                if (IsRegistered && IsPermanent) return "已注册（永久授权）";
                if (IsRegistered) return $"已注册（到期：{ExpiryDate:yyyy/MM/dd}）";
                if (IsValid) return $"试用中（剩余{DaysRemaining}天）";
                return "试用已到期";
            }
        }
    }

    /// <summary>
    /// JSON shape of a decoded license code. The fields mc, exp and perm are the signed content,
    /// and sig carries the Base64 signature over them.
    /// </summary>
    public class LicenseCodeData
    {
        public string mc { get; set; } = "";
        public bool perm { get; set; }
        public string exp { get; set; } = "";
        public string sig { get; set; } = "";
    }

    /// <summary>
    /// Offline is a separate outcome from NotBlacklisted, but CheckLicense only reads
    /// IsBlacklisted. An unreachable server therefore leaves a registration in place.
    /// </summary>
    public class BlacklistCheckResult
    {
        public bool IsBlacklisted { get; set; }
        public bool IsOffline { get; set; }
        public string Reason { get; set; } = "";

        public static BlacklistCheckResult Blacklisted(string reason) => new() { IsBlacklisted = true, Reason = reason };
        public static BlacklistCheckResult NotBlacklisted() => new() { IsBlacklisted = false };
        public static BlacklistCheckResult Offline() => new() { IsOffline = true };
    }

    /// <summary>
    /// Shape of the downloaded blacklist JSON. CheckBlacklist reads only MachineId and Reason from
    /// each entry.
    /// </summary>
    public class BlacklistData
    {
        public List<BlacklistEntry> Machines { get; set; } = new();
    }

    public class BlacklistEntry
    {
        public string MachineId { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Reason { get; set; } = "";
        public string RevokedAt { get; set; } = "";
    }

    /// <summary>
    /// JSON shape of a reset code. Its signature covers the text "RESET", a newline, and mc.
    /// </summary>
    public class ResetCodeData
    {
        public string mc { get; set; } = "";
        public string sig { get; set; } = "";
    }

    /// <summary>
    /// Stateless static API. All state lives in the license file and the registry values, so calls
    /// from separate processes see each other's writes.
    /// </summary>
    public class LicenseManager
    {
        private static readonly string RegistryPath = @"Software\ZENVETEC\Lornetia";
        /// <summary>
        /// Encrypt and Decrypt share this key and the IV below, so every license file uses the same
        /// pair. The byte lengths must be valid for AES, with 16 bytes for the IV, or both methods
        /// throw.
        /// </summary>
        private static readonly byte[] EncryptionKey = Encoding.UTF8.GetBytes("REPLACE_WITH_YOUR_32_BYTE_KEY___");
        private static readonly byte[] EncryptionIV = Encoding.UTF8.GetBytes("REPLACE_IV_16_B!");
        /// <summary>
        /// Used for new trials, for trials recovered from the registry, and when CheckTimeRollback
        /// moves the trial start earlier.
        /// </summary>
        private const int TrialDays = 7;
        /// <summary>
        /// Downloaded on every CheckLicense call for a registered copy.
        /// </summary>
        private const string BlacklistUrl = "http://license-server.example:6666/qipai/lornetia/license/blacklist.json";

        /// <summary>
        /// When the base directory's last segment is "App" (case-insensitive), the file goes one
        /// level up. For example, a base of ...\Prog\App\ yields ...\Prog\license.dat. TrimEnd is
        /// required because BaseDirectory ends with a separator, which would make GetFileName
        /// return an empty string.
        /// </summary>
        public static string GetLicenseFilePath()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            if (Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar)).Equals("App", StringComparison.OrdinalIgnoreCase))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
            return Path.Combine(dir, "license.dat");
        }

        /// <summary>
        /// The order of steps matters. State is loaded or created first, then downgraded by the
        /// machine, signature, clock and blacklist checks, and LastRun is rewritten only after
        /// CheckTimeRollback has compared against the previous value.
        /// </summary>
        public static LicenseInfo CheckLicense()
        {
            var machineId = MachineFingerprint.Generate();
            var licensePath = GetLicenseFilePath();

            LicenseInfo? info = null;

            // Decryption, padding or JSON errors are swallowed so that info stays null. Deleting
            // or corrupting the file then falls through to registry recovery instead of granting a
            // fresh trial.
            if (File.Exists(licensePath))
            {
                try
                {
                    info = LoadLicenseFile(licensePath);
                }
                catch { }
            }

            if (info == null)
            {
                // A surviving registry TrialStart rebuilds the trial with its original start. A
                // start 10 days back gives an expiry 3 days in the past, so the result is already
                // invalid. This save is not wrapped in a try, so a write failure propagates to the
                // caller.
                var registryTrial = ReadRegistry("TrialStart");
                if (!string.IsNullOrEmpty(registryTrial))
                {
                    if (DateTime.TryParse(registryTrial, out var recoveredTrialStart))
                    {
                        info = new LicenseInfo
                        {
                            MachineCode = machineId,
                            TrialStart = recoveredTrialStart,
                            ExpiryDate = recoveredTrialStart.AddDays(TrialDays),
                            IsRegistered = false,
                            IsPermanent = false,
                            LastVerified = DateTime.Now
                        };
                        SaveLicenseFile(licensePath, info);
                    }
                }
            }

            // Reached only when neither the file nor the registry yielded a state.
            // CreateTrialLicense also records TrialStart and LastRun in the registry.
            if (info == null)
            {
                info = CreateTrialLicense(machineId);
                SaveLicenseFile(licensePath, info);
            }

            // A file carried over from another machine keeps its foreign MachineCode and is
            // downgraded on every run. An empty MachineCode skips this test.
            if (!string.IsNullOrEmpty(info.MachineCode) && info.MachineCode != machineId)
            {
                info.IsRegistered = false;
                info.ExpiryDate = DateTime.MinValue;
                info.IsPermanent = false;
            }

            // The stored code is re-verified on every run, so a time-limited code whose date has
            // passed clears the registration here even though Activate accepted it.
            if (info.IsRegistered && !string.IsNullOrEmpty(info.LicenseCode))
            {
                var verifyResult = VerifyLicenseCode(info.LicenseCode, machineId);
                if (!verifyResult.IsValid)
                {
                    info.IsRegistered = false;
                    info.ExpiryDate = DateTime.MinValue;
                    info.IsPermanent = false;
                }
            }

            // Must run before LastRun is rewritten below, because it compares the current time
            // with the previous run's value.
            CheckTimeRollback(info);

            // Only registered copies query the blacklist. A network or parse failure counts as not
            // blacklisted.
            if (info.IsRegistered)
            {
                var blacklistResult = CheckBlacklist(machineId);
                if (blacklistResult.IsBlacklisted)
                {
                    info.IsRegistered = false;
                    info.ExpiryDate = DateTime.MinValue;
                    info.IsPermanent = false;
                }
            }

            info.LastVerified = DateTime.Now;
            // Stored in round-trip "O" format and used as the baseline for the next rollback
            // check.
            WriteRegistry("LastRun", DateTime.Now.ToString("O"));

            // Failures of this final save, for example in a read-only folder, are ignored. The
            // returned state still reflects every decision made above.
            try { SaveLicenseFile(licensePath, info); } catch { }

            return info;
        }

        /// <summary>
        /// Replaces the whole stored state with a fresh registered one whose TrialStart is the
        /// current time. A code that carries no expiry maps to DateTime.MaxValue. The registry
        /// TrialStart is left unchanged, and exceptions such as file write errors come back as a
        /// failed tuple.
        /// </summary>
        public static (bool success, string message) Activate(string licenseCode)
        {
            try
            {
                var machineId = MachineFingerprint.Generate();
                var result = VerifyLicenseCode(licenseCode, machineId);
                if (!result.IsValid)
                {
                    return (false, result.ErrorMessage);
                }

                var info = new LicenseInfo
                {
                    MachineCode = machineId,
                    TrialStart = DateTime.Now,
                    ExpiryDate = result.ExpiryDate ?? DateTime.MaxValue,
                    IsRegistered = true,
                    IsPermanent = result.IsPermanent,
                    LicenseCode = licenseCode,
                    LastVerified = DateTime.Now
                };

                var licensePath = GetLicenseFilePath();
                SaveLicenseFile(licensePath, info);

                return (true, result.IsPermanent
                    ? "激活成功！永久授权。"
                    : $"激活成功！到期时间：{result.ExpiryDate:yyyy/MM/dd}");
            }
            catch (Exception ex)
            {
                return (false, $"激活失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Steps run in a fixed order: decode Base64, parse JSON, check the signature, compare the
        /// machine, then parse and test the expiry. The first failure returns a localized message.
        /// </summary>
        public static LicenseVerifyResult VerifyLicenseCode(string licenseCode, string machineCode)
        {
            try
            {
                // Trim tolerates pasted whitespace. Invalid Base64 here, or in sig below, throws
                // FormatException, which maps to the encoding-format message. Malformed JSON falls
                // into the generic catch instead.
                var codeBytes = Convert.FromBase64String(licenseCode.Trim());
                var json = Encoding.UTF8.GetString(codeBytes);
                var data = JsonConvert.DeserializeObject<LicenseCodeData>(json);

                if (data == null || string.IsNullOrEmpty(data.mc) || string.IsNullOrEmpty(data.sig))
                {
                    return LicenseVerifyResult.Fail("注册码格式无效");
                }

                // The signed text must match the signer byte for byte: mc, exp and the lowercase
                // "true" or "false", joined by newlines. With mc "ABC", exp empty and perm true,
                // the text is "ABC\n\ntrue".
                var dataStr = $"{data.mc}\n{data.exp}\n{data.perm.ToString().ToLower()}";
                var dataBytes = Encoding.UTF8.GetBytes(dataStr);
                var signature = Convert.FromBase64String(data.sig);

                bool verified;
                using (var rsa = PublicKeyStore.CreateRsa())
                {
                    // The "SHA256" name makes the provider hash dataBytes with SHA-256 and check a
                    // PKCS#1 v1.5 signature against the public key.
                    verified = rsa.VerifyData(dataBytes, "SHA256", signature);
                }
                if (!verified)
                {
                    return LicenseVerifyResult.Fail("注册码签名验证失败");
                }

                // The signature is checked first, so an edited mc fails as a bad signature rather
                // than as a machine mismatch.
                if (data.mc != machineCode)
                {
                    return LicenseVerifyResult.Fail("注册码与本机不匹配");
                }

                DateTime? expiryDate = null;
                bool isPerm = data.perm;

                // The exp field is parsed only for non-permanent codes, using the current
                // culture's date rules. A non-permanent code with an empty exp keeps a null expiry
                // and passes the date test below.
                if (!isPerm && !string.IsNullOrEmpty(data.exp))
                {
                    if (DateTime.TryParse(data.exp, out var exp))
                    {
                        expiryDate = exp;
                    }
                    else
                    {
                        return LicenseVerifyResult.Fail("注册码中的到期时间格式无效");
                    }
                }

                // Compared against local time, so a code becomes invalid once its stated moment
                // passes.
                if (!isPerm && expiryDate.HasValue && expiryDate.Value < DateTime.Now)
                {
                    return LicenseVerifyResult.Fail($"注册码已过期（到期时间：{expiryDate:yyyy/MM/dd}）");
                }

                return new LicenseVerifyResult
                {
                    IsValid = true,
                    IsPermanent = isPerm,
                    ExpiryDate = isPerm ? (DateTime?)null : expiryDate,
                    ErrorMessage = ""
                };
            }
            catch (FormatException)
            {
                return LicenseVerifyResult.Fail("注册码编码格式无效");
            }
            catch (Exception ex)
            {
                return LicenseVerifyResult.Fail($"验证失败：{ex.Message}");
            }
        }

        /// <summary>
        /// The registry copy of TrialStart outlives the file and lets CheckLicense and
        /// CheckTimeRollback recover the original start.
        /// </summary>
        private static LicenseInfo CreateTrialLicense(string machineCode)
        {
            var now = DateTime.Now;
            var info = new LicenseInfo
            {
                MachineCode = machineCode,
                TrialStart = now,
                ExpiryDate = now.AddDays(TrialDays),
                IsRegistered = false,
                IsPermanent = false,
                LastVerified = now
            };

            WriteRegistry("TrialStart", now.ToString("O"));
            WriteRegistry("LastRun", now.ToString("O"));

            return info;
        }

        private static void CheckTimeRollback(LicenseInfo info)
        {
            var lastRun = ReadRegistry("LastRun");
            if (!string.IsNullOrEmpty(lastRun) && DateTime.TryParse(lastRun, out var lastRunTime))
            {
                // A tolerance of five minutes absorbs small clock corrections. If the last run was
                // at 10:00, a current time of 9:57 passes, but 9:50 is earlier than 9:55 and
                // expires every non-permanent state, registered or not.
                if (DateTime.Now < lastRunTime.AddMinutes(-5))
                {
                    if (!info.IsPermanent)
                    {
                        info.ExpiryDate = DateTime.MinValue;
                    }
                }
            }

            // For unregistered copies, an earlier registry TrialStart overrides the file's value.
            // A file rewritten with a later start therefore cannot lengthen the trial.
            if (!info.IsRegistered)
            {
                var regTrial = ReadRegistry("TrialStart");
                if (!string.IsNullOrEmpty(regTrial) && DateTime.TryParse(regTrial, out var originalTrialStart))
                {
                    if (originalTrialStart < info.TrialStart)
                    {
                        info.TrialStart = originalTrialStart;
                        info.ExpiryDate = originalTrialStart.AddDays(TrialDays);
                    }
                }
            }
        }

        /// <summary>
        /// CreateSubKey creates the key when it is missing. All errors are swallowed, so registry
        /// writes are best-effort.
        /// </summary>
        private static void WriteRegistry(string name, string value)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                key?.SetValue(name, value);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the key or value is absent or cannot be read. Callers treat null and
        /// empty alike.
        /// </summary>
        private static string? ReadRegistry(string name)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                return key?.GetValue(name)?.ToString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// NoCacheNoStore forces a fresh download on every call. Matching is an exact,
        /// case-sensitive comparison of MachineId. Any exception, including a network, HTTP or JSON
        /// error, maps to Offline.
        /// </summary>
        public static BlacklistCheckResult CheckBlacklist(string machineId)
        {
            try
            {
                using var client = new WebClient();
                client.Headers.Add("User-Agent", "ZENVETEC-License-Check/1.0");
                client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                var json = client.DownloadString(BlacklistUrl);
                var data = JsonConvert.DeserializeObject<BlacklistData>(json);
                if (data?.Machines == null)
                    return BlacklistCheckResult.NotBlacklisted();
                var entry = data.Machines.FirstOrDefault(m => m.MachineId == machineId);
                if (entry != null)
                    return BlacklistCheckResult.Blacklisted(entry.Reason ?? "授权已被吊销");
                return BlacklistCheckResult.NotBlacklisted();
            }
            catch (Exception)
            {
                return BlacklistCheckResult.Offline();
            }
        }

        /// <summary>
        /// Only reports whether the code is genuine and belongs to this machine; it changes no
        /// stored state itself. The "RESET" prefix keeps a license signature, which covers
        /// different text, from passing here.
        /// </summary>
        public static (bool success, string message) VerifyResetCode(string resetCode)
        {
            try
            {
                var codeBytes = Convert.FromBase64String(resetCode.Trim());
                var json = Encoding.UTF8.GetString(codeBytes);
                var data = JsonConvert.DeserializeObject<ResetCodeData>(json);
                if (data == null || string.IsNullOrEmpty(data.mc) || string.IsNullOrEmpty(data.sig))
                    return (false, "重置码格式无效");
                var dataStr = $"RESET\n{data.mc}";
                var dataBytes = Encoding.UTF8.GetBytes(dataStr);
                var signature = Convert.FromBase64String(data.sig);
                bool verified;
                using (var rsa = PublicKeyStore.CreateRsa())
                    verified = rsa.VerifyData(dataBytes, "SHA256", signature);
                if (!verified)
                    return (false, "重置码签名验证失败");
                var currentMachineId = MachineFingerprint.Generate();
                if (data.mc != currentMachineId)
                    return (false, "重置码与本机不匹配");
                return (true, "验证通过");
            }
            catch (FormatException)
            {
                return (false, "重置码编码格式无效");
            }
            catch (Exception ex)
            {
                return (false, $"验证失败：{ex.Message}");
            }
        }

        /// <summary>
        /// A wrong key or corrupt bytes throw during decryption, and JSON "null" throws
        /// InvalidDataException. CheckLicense catches both.
        /// </summary>
        private static LicenseInfo LoadLicenseFile(string path)
        {
            var encrypted = File.ReadAllBytes(path);
            var json = Decrypt(encrypted);
            return JsonConvert.DeserializeObject<LicenseInfo>(json) ?? throw new InvalidDataException("授权文件内容无效");
        }

        /// <summary>
        /// Overwrites the whole file each time. Callers always pass a complete state.
        /// </summary>
        private static void SaveLicenseFile(string path, LicenseInfo info)
        {
            var json = JsonConvert.SerializeObject(info, Formatting.Indented);
            var encrypted = Encrypt(json);
            File.WriteAllBytes(path, encrypted);
        }

        /// <summary>
        /// A 16-byte IV gives Rijndael the 128-bit block size, so its output matches AES-CBC with
        /// PKCS7 padding.
        /// </summary>
        private static byte[] Encrypt(string plainText)
        {
            using var aes = new RijndaelManaged();
            aes.Key = EncryptionKey;
            aes.IV = EncryptionIV;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var encryptor = aes.CreateEncryptor();
            using var ms = new MemoryStream();
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            {
                var bytes = Encoding.UTF8.GetBytes(plainText);
                cs.Write(bytes, 0, bytes.Length);
                // The final padded block is written only by FlushFinalBlock, so it must run before
                // ToArray reads the stream.
                cs.FlushFinalBlock();
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Reading to the end removes the PKCS7 padding. Bad padding throws CryptographicException.
        /// </summary>
        private static string Decrypt(byte[] cipherText)
        {
            using var aes = new RijndaelManaged();
            aes.Key = EncryptionKey;
            aes.IV = EncryptionIV;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(cipherText);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs, Encoding.UTF8);
            return sr.ReadToEnd();
        }
    }

    /// <summary>
    /// Outcome of VerifyLicenseCode. A null ExpiryDate means no expiry date, which Activate turns
    /// into DateTime.MaxValue.
    /// </summary>
    public class LicenseVerifyResult
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; } = "";
        public bool IsPermanent { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public static LicenseVerifyResult Fail(string message) => new() { IsValid = false, ErrorMessage = message };
    }
}
