/*
 * Runs as a one-shot browser native messaging host: it reads one length-prefixed JSON request from
 * stdin, writes one framed JSON reply to stdout and exits, or with --self-test prints an unframed
 * JSON report instead. Every request first opens or creates a persistent, non-exportable P-256
 * signing key, preferring the TPM provider and falling back to the software one. It then exports
 * the public key and derives a hardware ID from that key and the machine GUID. Depending on the
 * action it signs a message, or reads or updates a small JSON coordination cache that processes
 * share under a named mutex. The cache is bound to the hardware ID, so a new key or machine makes
 * older cache contents invisible.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Threading;

namespace DynoSecurityHost
{
    class Program
    {
        /// <summary>
        /// The same name is used in both providers. Because the hardware ID hashes the public key,
        /// renaming it creates a fresh key and a new ID, and the existing coordination cache stops
        /// matching.
        /// </summary>
        private const string KEY_NAME = "DynoHub_V51_DeviceKey_ECDSA_P256";
        private const string TPM_PROVIDER = "Microsoft Platform Crypto Provider";
        private const string SW_PROVIDER = "Microsoft Software Key Storage Provider";
        /// <summary>
        /// Reported as hostVersion in every success reply and in the self-test report.
        /// </summary>
        private const string HOST_VERSION = "1.1.0";

        /// <summary>
        /// Per-user folder for the coordination cache. When the local application data path is
        /// empty, it falls back to the application base directory.
        /// </summary>
        private static string DataDir
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(appData)) appData = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(appData, "DynoHubSecurityHost");
            }
        }

        private static string CoordCachePath
        {
            get { return Path.Combine(DataDir, "coord_cache.json"); }
        }
        
        /// <summary>
        /// Fixed prefix that ExportSpkiBase64 places before the 64 coordinate bytes; the exported
        /// key is this prefix's length plus 64 bytes long.
        /// </summary>
        private static readonly byte[] EC_P256_SPKI_PREFIX = new byte[] { 0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01, 0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04 };

        /// <summary>
        /// Returns the persisted device key, trying in order: open it in the TPM provider, create
        /// it there, then open or create it in the software provider. keyProtection and tpmPresent
        /// report which provider won. Both are set on every path, and they feed the hardware ID
        /// prefix and every reply.
        /// </summary>
        private static CngKey GetOrCreateDeviceKey(out string keyProtection, out bool tpmPresent)
        {
            var tpmProvider = new CngProvider(TPM_PROVIDER);
            var swProvider = new CngProvider(SW_PROVIDER);
            
            // Any exception here, such as the TPM provider being absent, is swallowed so that
            // creation can still be attempted.
            try
            {
                if (CngKey.Exists(KEY_NAME, tpmProvider))
                {
                    keyProtection = "TPM_HARDWARE";
                    tpmPresent = true;
                    return CngKey.Open(KEY_NAME, tpmProvider);
                }
            }
            catch { /* TPM unavailable */ }

            try
            {
                // The key is created non-exportable and for signing only. Only its public part can
                // leave the provider, through ExportSpkiBase64.
                var tpmParams = new CngKeyCreationParameters
                {
                    Provider = tpmProvider,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing,
                    KeyCreationOptions = CngKeyCreationOptions.None
                };
                CngKey tpmKey = CngKey.Create(CngAlgorithm.ECDsaP256, KEY_NAME, tpmParams);
                keyProtection = "TPM_HARDWARE";
                tpmPresent = true;
                return tpmKey;
            }
            catch { /* fallback software */ }

            // The software path has no catch, so a failure here propagates to Main and becomes an
            // ok=false reply or a self-test exit code of 1.
            tpmPresent = false;
            keyProtection = "CNG_SOFTWARE";
            if (CngKey.Exists(KEY_NAME, swProvider))
                return CngKey.Open(KEY_NAME, swProvider);

            var swParams = new CngKeyCreationParameters
            {
                Provider = swProvider,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing,
                KeyCreationOptions = CngKeyCreationOptions.None
            };
            return CngKey.Create(CngAlgorithm.ECDsaP256, KEY_NAME, swParams);
        }

        private static string ExportSpkiBase64(CngKey key)
        {
            byte[] blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
            // ECC_PUBLIC_BLOB = 8 octets header (BCRYPT_ECCKEY_BLOB) + x(32) + y(32)
            if (blob.Length < 8 + 64) throw new Exception("Invalid ECC public blob length");
            // Only the 64 bytes after the header are copied, x then y, so a longer blob is
            // tolerated. For a key whose x starts 0x11 and y starts 0x22, the output is the
            // prefix, then 0x11…, then 0x22….
            byte[] spki = new byte[EC_P256_SPKI_PREFIX.Length + 64];
            Buffer.BlockCopy(EC_P256_SPKI_PREFIX, 0, spki, 0, EC_P256_SPKI_PREFIX.Length);
            Buffer.BlockCopy(blob, 8, spki, EC_P256_SPKI_PREFIX.Length, 64);
            return Convert.ToBase64String(spki);
        }

        private static string GetWindowsMachineGuid()
        {
            try
            {
                // The 64-bit registry view is read explicitly, so a 32-bit build sees the same
                // value as a 64-bit one.
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                                              .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string val = key != null ? key.GetValue("MachineGuid") as string : null;
                    // Normalised by trimming and upper-casing, so the same GUID always hashes to
                    // the same hardware ID.
                    if (!string.IsNullOrWhiteSpace(val)) return val.Trim().ToUpperInvariant();
                }
            }
            catch { }
            // Used when the registry value is missing, blank or unreadable. Changing the machine
            // name then changes the hardware ID.
            return ("WIN-" + (Environment.MachineName ?? "HOST").ToUpperInvariant());
        }

        private static string ComputeHardwareId(string keyProtection, string spkiBase64)
        {
            string machineId = GetWindowsMachineGuid();
            using (var sha = SHA256.Create())
            {
                // The hash binds the machine identity to the public key. Changing the literal
                // prefix, the separators or either input changes every hardware ID and orphans
                // existing caches.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("DYNO-HW-V51|" + machineId + "|" + spkiBase64));
                var sb = new StringBuilder();
                // Takes the first 8 hash bytes as 16 uppercase hex digits. For example, bytes 0A
                // 1B 2C 3D 4E 5F 60 71 on a TPM key give DYNO-TPM-0A1B-2C3D-4E5F-6071.
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("X2"));
                string hex = sb.ToString();
                string prefix = keyProtection == "TPM_HARDWARE" ? "DYNO-TPM" : "DYNO-CNG";
                return string.Format("{0}-{1}-{2}-{3}-{4}", prefix, hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
            }
        }

        private static string SignChallenge(CngKey key, string message)
        {
            using (var ecdsa = new ECDsaCng(key))
            {
                // SignData hashes the UTF-8 bytes with SHA-256 itself. The result is the
                // fixed-size r||s form, 64 bytes for P-256, which the self-test reports as
                // signatureLength.
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                byte[] sig = ecdsa.SignData(Encoding.UTF8.GetBytes(message));
                return Convert.ToBase64String(sig);
            }
        }

        private static Dictionary<string, object> ReadCoordCache(string hwId)
        {
            try
            {
                // Returns null when the file is missing, when its JSON is unparsable or not an
                // object, when it belongs to another hardware ID, or on any I/O error. Callers
                // treat every one of these as no cache.
                if (!File.Exists(CoordCachePath)) return null;
                string json = File.ReadAllText(CoordCachePath, Encoding.UTF8);
                var serializer = new JavaScriptSerializer();
                var obj = serializer.Deserialize<Dictionary<string, object>>(json);
                if (obj == null) return null;
                string cachedHwId = obj.ContainsKey("hardwareId") ? Convert.ToString(obj["hardwareId"]) : "";
                // The comparison ignores case. A cache with no hardwareId compares as an empty
                // string and is rejected.
                if (!string.Equals(cachedHwId, hwId, StringComparison.OrdinalIgnoreCase))
                    return null; // locked to current device key hash
                return obj;
            }
            catch { return null; }
        }

        private static void WriteCoordCacheAtomic(Dictionary<string, object> data)
        {
            // The write goes to a temporary file first, so a reader never sees a half-written
            // cache. Exceptions are not caught here and reach Main's error reply.
            Directory.CreateDirectory(DataDir);
            var serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(data);
            string tmpPath = CoordCachePath + ".tmp";
            File.WriteAllText(tmpPath, json, Encoding.UTF8);
            if (File.Exists(CoordCachePath))
            {
                // File.Replace swaps the new content in without keeping a backup copy.
                File.Replace(tmpPath, CoordCachePath, null);
            }
            else
            {
                // The first write has no target to replace, so the temporary file is simply
                // renamed.
                File.Move(tmpPath, CoordCachePath);
            }
        }

        // ---------------------------------------------------------
        // CHROME NATIVE MESSAGING PROTOCOL (JSON OVER STDIN/STDOUT)
        // ---------------------------------------------------------
        static void WriteNativeMessage(object obj)
        {
            var serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(obj);
            byte[] data = Encoding.UTF8.GetBytes(json);
            // Native messaging frames each message with a 4-byte length in native byte order.
            // BitConverter supplies that order, so the prefix matches the browser's framing on the
            // same machine.
            byte[] len = BitConverter.GetBytes(data.Length);
            using (Stream stdout = Console.OpenStandardOutput())
            {
                stdout.Write(len, 0, 4);
                stdout.Write(data, 0, data.Length);
                stdout.Flush();
            }
        }

        static string ReadNativeMessage()
        {
            // Reads exactly one framed message. A clean or partial end of input before the 4
            // length bytes arrive returns null, which Main treats as nothing to do and exits with
            // 0.
            using (Stream stdin = Console.OpenStandardInput())
            {
                byte[] len = new byte[4];
                int read = 0;
                while (read < 4)
                {
                    int r = stdin.Read(len, read, 4 - read);
                    if (r <= 0) return null;
                    read += r;
                }
                int length = BitConverter.ToInt32(len, 0);
                // Accepts lengths from 1 to 1048576 bytes (1 MiB). A zero, negative or larger
                // value throws before any buffer is allocated.
                if (length <= 0 || length > 1048576) throw new Exception("Invalid message length");
                
                byte[] data = new byte[length];
                int dRead = 0;
                while (dRead < length)
                {
                    int r = stdin.Read(data, dRead, length - dRead);
                    // A body shorter than its declared length is an error rather than a null,
                    // unlike a short header.
                    if (r <= 0) throw new Exception("Unexpected EOF");
                    dRead += r;
                }
                return Encoding.UTF8.GetString(data);
            }
        }

        static int Main(string[] args)
        {
            // Runs the whole key, ID and signing path once for a command-line check. It prints
            // plain JSON with a newline instead of a framed message and reports errors on stderr,
            // with exit code 1.
            if (args != null && args.Length > 0 && args[0] == "--self-test")
            {
                try
                {
                    string protection;
                    bool tpmPresent;
                    using (CngKey key = GetOrCreateDeviceKey(out protection, out tpmPresent))
                    {
                        string spki = ExportSpkiBase64(key);
                        string hwId = ComputeHardwareId(protection, spki);
                        string sig = SignChallenge(key, "SELF_TEST");
                        var serializer = new JavaScriptSerializer();
                        Console.WriteLine(serializer.Serialize(new {
                            ok = true,
                            tpmId = hwId,
                            hardwareId = hwId,
                            keyProtection = protection,
                            tpmPresent = tpmPresent,
                            publicKeySpki = spki,
                            signatureLength = Convert.FromBase64String(sig).Length,
                            hostVersion = HOST_VERSION
                        }));
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }

            try
            {
                string input = ReadNativeMessage();
                if (input == null) return 0;
                var serializer = new JavaScriptSerializer();
                var req = serializer.Deserialize<Dictionary<string, object>>(input);

                // A request without an action, or whose JSON is null, is answered as get_tpm_id by
                // the final else branch.
                string action = req != null && req.ContainsKey("action") ? Convert.ToString(req["action"]) : "get_tpm_id";
                string message = req != null && req.ContainsKey("message") ? Convert.ToString(req["message"]) : null;

                string protection;
                bool tpmPresent;
                // The key is opened and the ID computed before dispatch for every action. A key or
                // export failure therefore becomes an ok=false reply, whatever the action.
                using (CngKey key = GetOrCreateDeviceKey(out protection, out tpmPresent))
                {
                    string spki = ExportSpkiBase64(key);
                    string hwId = ComputeHardwareId(protection, spki);

                    // If sign arrives with a missing or empty message, it falls through to the
                    // final branch and gets the identity reply with no signature.
                    if (action == "sign" && !string.IsNullOrEmpty(message))
                    {
                        string sig = SignChallenge(key, message);
                        WriteNativeMessage(new {
                            ok = true,
                            tpmId = hwId,
                            hardwareId = hwId,
                            keyProtection = protection,
                            tpmPresent = tpmPresent,
                            publicKeySpki = spki,
                            signature = sig,
                            hostVersion = HOST_VERSION
                        });
                    }
                    else if (action == "get_coord_state")
                    {
                        // All three cache actions share this mutex. The Local\ prefix scopes it to
                        // the current session.
                        using (var mutex = new Mutex(false, @"Local\DynoHub_V51_CoordMutex"))
                        {
                            bool locked = false;
                            try {
                                // The read goes ahead even if the two-second wait runs out. A
                                // missing or foreign cache is returned as a null coordState.
                                locked = mutex.WaitOne(2000);
                                var cached = ReadCoordCache(hwId);
                                WriteNativeMessage(new {
                                    ok = true,
                                    tpmId = hwId,
                                    hardwareId = hwId,
                                    keyProtection = protection,
                                    tpmPresent = tpmPresent,
                                    coordState = cached,
                                    hostVersion = HOST_VERSION
                                });
                            } finally {
                                // The mutex is released only when the wait succeeded, because
                                // releasing a mutex that is not owned throws.
                                if (locked) mutex.ReleaseMutex();
                            }
                        }
                    }
                    else if (action == "set_coord_state")
                    {
                        using (var mutex = new Mutex(false, @"Local\DynoHub_V51_CoordMutex"))
                        {
                            bool locked = false;
                            try {
                                locked = mutex.WaitOne(2000);
                                // Saving without the mutex could be undone by another process's
                                // lease write, so a wait that runs out is answered as an error.
                                if (!locked) throw new Exception("Coordination state is busy");
                                // Only a JSON object is stored. Any other state value, or none at
                                // all, writes nothing but still answers ok=true.
                                var state = req != null && req.ContainsKey("state") ? (req["state"] as Dictionary<string, object>) : null;
                                if (state != null) {
                                    // The file is replaced with the given state, not merged into
                                    // it. Keys the client omits, including lastLeaseAt, are
                                    // dropped, and the next lease request then counts from 0.
                                    state["hardwareId"] = hwId; 
                                    state["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                    WriteCoordCacheAtomic(state);
                                }
                                WriteNativeMessage(new { ok = true, tpmId = hwId, hardwareId = hwId, hostVersion = HOST_VERSION });
                            } finally {
                                if (locked) mutex.ReleaseMutex();
                            }
                        }
                    }
                    else if (action == "acquire_heartbeat_lease")
                    {
                        using (var mutex = new Mutex(false, @"Local\DynoHub_V51_CoordMutex"))
                        {
                            bool locked = false;
                            try
                            {
                                locked = mutex.WaitOne(2000);
                                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                // ttlMs defaults to 110000 (110 seconds). A zero or negative value
                                // grants every request made while the mutex is held.
                                long ttlMs = req != null && req.ContainsKey("ttlMs") ? Convert.ToInt64(req["ttlMs"]) : 110000L;

                                // With no usable cache, lastLeaseAt counts as 0, so the first
                                // request is granted for any realistic ttlMs.
                                var cached = ReadCoordCache(hwId) ?? new Dictionary<string, object>();
                                long lastLeaseAt = cached.ContainsKey("lastLeaseAt") ? Convert.ToInt64(cached["lastLeaseAt"]) : 0L;

                                // Example: with the lease taken at 1,000,000 and ttlMs 110,000, a
                                // grant comes at 1,110,000 or later. A denied request leaves the
                                // file untouched. No lease is granted while another process
                                // holds the mutex.
                                bool granted = locked && (now - lastLeaseAt) >= ttlMs;
                                if (granted)
                                {
                                    cached["hardwareId"] = hwId;
                                    cached["lastLeaseAt"] = now;
                                    WriteCoordCacheAtomic(cached);
                                }

                                // coordState is returned whether or not the lease was granted.
                                // After a grant it already holds the new lastLeaseAt.
                                WriteNativeMessage(new
                                {
                                    ok = true,
                                    granted = granted,
                                    tpmId = hwId,
                                    hardwareId = hwId,
                                    coordState = cached,
                                    hostVersion = HOST_VERSION
                                });
                            }
                            finally
                            {
                                if (locked) mutex.ReleaseMutex();
                            }
                        }
                    }
                    else
                    {
                        // Default identity reply for get_tpm_id and any unknown action, including
                        // the public key so the caller can verify later signatures.
                        WriteNativeMessage(new { ok = true, tpmId = hwId, hardwareId = hwId, keyProtection = protection, tpmPresent = tpmPresent, publicKeySpki = spki, hostVersion = HOST_VERSION });
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Writing the error reply is itself guarded, so a broken stdout still ends with
                // exit code 1 instead of an unhandled exception.
                try { WriteNativeMessage(new { ok = false, error = ex.Message }); } catch { }
                return 1;
            }
        }
    }
}
