/*
 * Hosts the native ESDK inside the launcher. StartWithConsent prepares a per-user state directory
 * and opens or creates a P-256 signing key. It then hands the native library a key descriptor
 * whose callbacks point back into this object, initializes the SDK, sends it DNS server data and
 * starts it. Afterwards PollStatus copies state and reason out of the status JSON, RefreshNetwork
 * resends the DNS list and StopAndDestroy tears the instance down. The shared _lock guards the
 * handle and the state strings. The native side calls back for the public key, for signatures and
 * for release, which frees the key and the self handle.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace DrareNo
{
    /// <summary>
    /// C# P/Invoke bridge to esdk_native.dll.
    /// Uses a Windows CNG signing key (ECDSA P-256). The private key is
    /// non-exportable whenever the software KSP allows it. If CNG is unavailable,
    /// falls back to a private key blob stored in the protected state directory.
    /// </summary>
    public class EsdkHost : IDisposable
    {
        /// <summary>Locked third-party Partner App ID for the SDK demo.</summary>
        public const string LockedPartnerAppId = "prt_your_partner_app_id";

        // SPKI for P-256 (fixed 26-byte header + leading 0x04 of the uncompressed pub key)
        private static readonly byte[] SpkiPrefix = new byte[] {
            0x30,0x59, 0x30,0x13, 0x06,0x07,0x2A,0x86,0x48,0xCE,0x3D,0x02,0x01,
            0x06,0x08,0x2A,0x86,0x48,0xCE,0x3D,0x03,0x01, 0x07,0x03,
            0x42,0x00, 0x04
        };

        /// <summary>
        /// Guards _sdkHandle, _isRunning and the three _last* strings; the methods ending in Locked
        /// assume the caller already holds it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Zero means no native instance exists; StartWithConsent, RefreshNetwork, PollStatus and
        /// StopAndDestroy test it before calling into the SDK.
        /// </summary>
        private IntPtr _sdkHandle = IntPtr.Zero;
        /// <summary>
        /// Set by StartWithConsent and disposed and cleared by OnRelease, after which the key and
        /// sign callbacks return ESDK_UNAVAILABLE.
        /// </summary>
        private CngKey _cngKey;
        /// <summary>
        /// Keeps this object reachable from native code; its pointer is the ctx passed to the SDK,
        /// and OnRelease frees it.
        /// </summary>
        private GCHandle _selfHandle;
        /// <summary>
        /// Set only after esdk_start succeeds and cleared by StopAndDestroy; the catch in
        /// StartWithConsent reads it to decide whether to release what the call made.
        /// </summary>
        private bool _isRunning;
        private string _lastState = "stopped";
        private string _lastReason = "";
        private string _lastError = "";

        // Callbacks — must be kept alive (rooted) while SDK runs
        private EsdkNative.PublicKeySpkiFn _spkiDel;
        private EsdkNative.SignMessageFn _signDel;
        private EsdkNative.SecurityLevelFn _levelDel;
        private EsdkNative.ReleaseFn _releaseDel;

        /// <summary>Current SDK state: "stopped", "error" or the state reported by the SDK</summary>
        public string State { get { lock (_lock) { return _lastState; } } }
        /// <summary>Machine-readable reason code</summary>
        public string Reason { get { lock (_lock) { return _lastReason; } } }
        /// <summary>Human-readable error detail</summary>
        public string LastError { get { lock (_lock) { return _lastError; } } }
        /// <summary>True while the SDK has been started</summary>
        public bool IsRunning { get { lock (_lock) { return _isRunning; } } }
        /// <summary>True if esdk_native.dll is present</summary>
        public bool IsDllAvailable()
        {
            // Only the application base directory is checked, so a copy reachable elsewhere on the
            // DLL search path makes this return false.
            string dllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esdk_native.dll");
            return File.Exists(dllPath);
        }

        /// <summary>
        /// Creates LocalApplicationData/DrareNo/esdk_state when missing, then tries to give it a
        /// protected DACL with full control for the current user, SYSTEM and Administrators. If
        /// building or applying the ACL throws, the directory keeps whatever rights it had and the
        /// path is still returned.
        /// </summary>
        private string EnsureSecureStateDir()
        {
            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DrareNo"
            );
            string stateDir = Path.Combine(baseDir, "esdk_state");
            if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);
            if (!Directory.Exists(stateDir)) Directory.CreateDirectory(stateDir);

            try
            {
                // A new DirectorySecurity starts with no rules, and inheritance is cut, so after
                // SetAccessControl the directory holds only the three rules added below.
                DirectorySecurity sec = new DirectorySecurity();
                // Protect DACL — remove inheritance
                sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                // Add current user — full control
                SecurityIdentifier currentUser = WindowsIdentity.GetCurrent().User;
                // ContainerInherit with ObjectInherit passes each rule on to files and subfolders
                // created inside, such as key.blob.
                sec.AddAccessRule(new FileSystemAccessRule(
                    currentUser,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                ));
                // Add SYSTEM — full control
                SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                sec.AddAccessRule(new FileSystemAccessRule(
                    system,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                ));
                // Add Administrators — full control
                SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                sec.AddAccessRule(new FileSystemAccessRule(
                    admins,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                ));
                Directory.SetAccessControl(stateDir, sec);
            }
            catch
            {
                // Continue anyway
            }
            return stateDir;
        }

        /// <summary>
        /// Returns the installation's ECDSA P-256 key. It prefers a persisted key named in the
        /// software KSP; if any step there throws, it falls back to key.blob in stateDir, importing
        /// it when present or else creating and writing it. Either way the same key is reused on
        /// later runs, so the public key the SDK sees stays the same across starts.
        /// </summary>
        private CngKey OpenOrCreateInstallationKey(string stateDir)
        {
            // Attempt 1: Microsoft Software Key Storage Provider (non-exportable)
            try
            {
                string keyName = "DrareNo_ESDK_P256_v1";
                // Opening an existing named key first keeps the same identity across restarts.
                if (CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                {
                    return CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
                }
                // ExportPolicy None asks the provider to refuse export of the private key.
                CngKeyCreationParameters creationParameters = new CngKeyCreationParameters
                {
                    Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                    ExportPolicy = CngExportPolicies.None
                };
                return CngKey.Create(CngAlgorithm.ECDsaP256, keyName, creationParameters);
            }
            catch
            {
                // Fall through to key blob file
            }

            // Attempt 2: private key blob in the state directory
            string blobPath = Path.Combine(stateDir, "key.blob");
            byte[] blob;
            // A blob left by an earlier fallback run is imported as-is; a read or import failure
            // propagates to the catch in StartWithConsent.
            if (File.Exists(blobPath))
            {
                blob = File.ReadAllBytes(blobPath);
                return CngKey.Import(blob, CngKeyBlobFormat.EccPrivateBlob);
            }
            else
            {
                CngKeyCreationParameters creationParameters = new CngKeyCreationParameters
                {
                    ExportPolicy = CngExportPolicies.AllowPlaintextExport // must export to persist
                };
                // A null name makes an unnamed key that the provider does not persist, which is
                // why its private blob is exported and written to disk.
                CngKey key = CngKey.Create(CngAlgorithm.ECDsaP256, null, creationParameters);
                blob = key.Export(CngKeyBlobFormat.EccPrivateBlob);
                // The file goes into the directory whose DACL EnsureSecureStateDir tried to
                // restrict.
                File.WriteAllBytes(blobPath, blob);
                return key;
            }
        }

        /// <summary>
        /// Initializes and starts the ESDK.
        /// </summary>
        public bool StartWithConsent()
        {
            return StartWithConsent(LockedPartnerAppId);
        }

        /// <summary>
        /// Runs the startup sequence under the lock: validate, prepare the key and callbacks,
        /// esdk_initialize, send network data, esdk_start, then take a first status poll. Each
        /// failure sets State to error with a reason such as MISSING_DLL or INIT_CODE_n and returns
        /// false. A call while already running returns true and does nothing else.
        /// </summary>
        public bool StartWithConsent(string partnerAppId)
        {
            // The argument is replaced by LockedPartnerAppId, so the value passed by the caller
            // has no effect.
            partnerAppId = LockedPartnerAppId;
            lock (_lock)
            {
                // Clearing the error first means a successful call leaves LastError empty.
                _lastError = "";

                if (_isRunning && _sdkHandle != IntPtr.Zero)
                    return true;

                if (String.IsNullOrWhiteSpace(partnerAppId))
                {
                    _lastState = "error";
                    _lastReason = "MISSING_PARTNER_APP_ID";
                    _lastError = "Set your Partner App ID in Settings before starting the SDK.";
                    return false;
                }

                if (!IsDllAvailable())
                {
                    _lastState = "error";
                    _lastReason = "MISSING_DLL";
                    _lastError = "esdk_native.dll was not found next to the launcher.";
                    return false;
                }

                try
                {
                    string stateDir = EnsureSecureStateDir();
                    _cngKey = OpenOrCreateInstallationKey(stateDir);

                    // Build key descriptor
                    _spkiDel = OnPublicKeySpki;
                    _signDel = OnSignMessage;
                    _levelDel = OnSecurityLevel;
                    _releaseDel = OnRelease;

                    // The callbacks never read ctx and work on this instance directly; the handle
                    // is still freed by OnRelease.
                    _selfHandle = GCHandle.Alloc(this);

                    var key = new EsdkNative.EsdkKeyV1
                    {
                        abi_version = 1,
                        ctx = GCHandle.ToIntPtr(_selfHandle),
                        public_key_spki = Marshal.GetFunctionPointerForDelegate(_spkiDel),
                        sign_message = Marshal.GetFunctionPointerForDelegate(_signDel),
                        security_level = Marshal.GetFunctionPointerForDelegate(_levelDel),
                        release = Marshal.GetFunctionPointerForDelegate(_releaseDel)
                    };

                    // The state path is sent as UTF-8 so non-ASCII characters in the profile path
                    // survive; the trimmed app ID goes as ASCII. Both are passed with explicit
                    // lengths, not terminators.
                    byte[] stateBytes = Encoding.UTF8.GetBytes(stateDir);
                    byte[] appIdBytes = Encoding.ASCII.GetBytes(partnerAppId.Trim());

                    IntPtr handle;
                    int code = EsdkNative.esdk_initialize(
                        ref key,
                        stateBytes, (UIntPtr)stateBytes.Length,
                        appIdBytes, (UIntPtr)appIdBytes.Length,
                        out handle);

                    // No handle exists after a failed init, so OnRelease is called directly to
                    // dispose the key and free the self handle.
                    if (code != EsdkNative.ESDK_OK)
                    {
                        // Release callbacks
                        OnRelease(key.ctx);
                        _lastState = "error";
                        _lastReason = "INIT_CODE_" + code;
                        _lastError = "SDK initialization returned code " + code;
                        return false;
                    }

                    _sdkHandle = handle;
                    // Network data is sent before esdk_start, so the instance already has its DNS
                    // list when start runs.
                    UpdateNetworkLocked();
                    int startCode = EsdkNative.esdk_start(_sdkHandle);
                    if (startCode != EsdkNative.ESDK_OK)
                    {
                        // Destroying the instance also releases the key and the self handle
                        // through OnRelease, so a retry starts from a clean host.
                        EsdkNative.esdk_destroy(_sdkHandle);
                        _sdkHandle = IntPtr.Zero;
                        _lastState = "error";
                        _lastReason = "START_CODE_" + startCode;
                        _lastError = "esdk_start returned code " + startCode;
                        return false;
                    }

                    _isRunning = true;
                    // The first poll fills State and Reason at once instead of waiting for the
                    // caller's first PollStatus.
                    PollStatusLocked();
                    return true;
                }
                catch (Exception ex)
                {
                    // A failure before the SDK runs releases what this call made so far.
                    if (!_isRunning)
                    {
                        // Destroy gets its own try so that a second exception cannot skip clearing
                        // the handle and releasing the key.
                        if (_sdkHandle != IntPtr.Zero)
                            try { EsdkNative.esdk_destroy(_sdkHandle); } catch { }
                        _sdkHandle = IntPtr.Zero;
                        // OnRelease ignores its ctx argument, so passing Zero still disposes the
                        // key and frees the self handle.
                        OnRelease(IntPtr.Zero);
                    }
                    _lastState = "error";
                    _lastReason = "HOST_EXCEPTION";
                    _lastError = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>Forces an ESDK network refresh (e.g., adapter changed).</summary>
        public void RefreshNetwork()
        {
            lock (_lock)
            {
                if (_sdkHandle != IntPtr.Zero)
                    UpdateNetworkLocked();
            }
        }

        /// <summary>
        /// Builds a version-1 network struct from the first up, non-loopback interface that has a
        /// gateway and yields at least one usable DNS server, taking up to 16 IPv4 or IPv6 servers
        /// on port 53. It then passes the struct to esdk_network_update. The arrays are always full
        /// size, 32 identity bytes and 16 entries of 16 address bytes, with dns_count telling how
        /// many entries are filled. has_identity stays 0.
        /// </summary>
        private void UpdateNetworkLocked()
        {
            var network = new EsdkNative.EsdkNetworkV1
            {
                available = 0,
                has_identity = 0,
                identity = new byte[32],
                dns_count = UIntPtr.Zero,
                dns = new EsdkNative.EsdkDnsV1[16]
            };
            // Each entry gets its own 16-byte array, so unused slots stay zero-filled.
            for (int d = 0; d < 16; d++)
            {
                network.dns[d] = new EsdkNative.EsdkDnsV1 { address = new byte[16] };
            }

            int count = 0;
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    var ipProps = ni.GetIPProperties();
                    if (ipProps.GatewayAddresses == null || ipProps.GatewayAddresses.Count == 0)
                        continue;

                    foreach (var dns in ipProps.DnsAddresses)
                    {
                        // The cap of 16 matches the dns array length; any further servers are
                        // dropped.
                        if (count >= 16) break;
                        byte[] addrBytes = dns.GetAddressBytes();

                        // The port is written before the family check; an address of another
                        // family leaves count unchanged, so the next server overwrites this slot.
                        network.dns[count].port = 53;

                        // IPv4 fills the first 4 address bytes, leaves the other 12 zero and uses
                        // scope 0; IPv6 fills all 16 and carries the address's scope ID.
                        if (dns.AddressFamily == AddressFamily.InterNetwork && addrBytes.Length == 4)
                        {
                            network.dns[count].family = 4;
                            network.dns[count].scope_id = 0;
                            Array.Copy(addrBytes, 0, network.dns[count].address, 0, 4);
                            count++;
                        }
                        else if (dns.AddressFamily == AddressFamily.InterNetworkV6 && addrBytes.Length == 16)
                        {
                            network.dns[count].family = 6;
                            network.dns[count].scope_id = (uint)dns.ScopeId;
                            Array.Copy(addrBytes, 0, network.dns[count].address, 0, 16);
                            count++;
                        }
                    }
                    // Stopping at the first interface that gave any server means later interfaces
                    // are never read: Wi-Fi with two servers listed before Ethernet with one
                    // yields count 2 from Wi-Fi alone.
                    if (count > 0) break;
                }
            }
            catch { }

            // If enumeration throws, the entries counted so far are still sent; with none,
            // available is 0.
            network.dns_count = (UIntPtr)count;
            network.available = (byte)(count > 0 ? 1 : 0);

            // Both callers hold the lock and have checked that the handle is non-zero.
            EsdkNative.esdk_network_update(_sdkHandle, ref network);
        }

        /// <summary>Polls esdk_status_json and drains events to refresh UI state.</summary>
        public void PollStatus()
        {
            lock (_lock)
            {
                if (_sdkHandle != IntPtr.Zero)
                    PollStatusLocked();
            }
        }

        /// <summary>
        /// Reads the status JSON into a 64 KiB buffer, treating the reported length as including a
        /// trailing terminator, and pulls out state and reason with a plain string scan. A missing
        /// state keeps the previous value, while a missing reason becomes empty. It then calls
        /// esdk_events_next until that stops returning ESDK_OK, discarding each event.
        /// </summary>
        private void PollStatusLocked()
        {
            byte[] buf = new byte[65536];
            UIntPtr actual;
            int statusCode = EsdkNative.esdk_status_json(_sdkHandle, buf, (UIntPtr)buf.Length, out actual);
            if (statusCode == EsdkNative.ESDK_OK)
            {
                // For example, actual 120 gives 119 bytes and actual 0 gives 0 instead of -1;
                // Math.Min keeps an oversized length within the buffer.
                int jLen = Math.Max(0, (int)actual.ToUInt64() - 1);
                string json = Encoding.UTF8.GetString(buf, 0, Math.Min(jLen, buf.Length));
                string state = ExtractJsonField(json, "state");
                string reason = ExtractJsonField(json, "reason");
                if (!String.IsNullOrEmpty(state)) _lastState = state;
                _lastReason = reason ?? "";
            }

            // Drain events
            while (EsdkNative.esdk_events_next(_sdkHandle, buf, (UIntPtr)buf.Length, out actual) == EsdkNative.ESDK_OK) { }
        }

        /// <summary>
        /// Finds the first "field":"value" pair written with no spaces around the colon and returns
        /// the text up to the next quote; only string values match. For {"state":"running"} and
        /// field state, start lands on r and running is returned.
        /// </summary>
        private static string ExtractJsonField(string json, string field)
        {
            string pat = "\"" + field + "\":\"";
            int start = json.IndexOf(pat, StringComparison.Ordinal);
            if (start < 0) return "";
            start += pat.Length;
            int end = json.IndexOf('"', start);
            // end > start also turns an empty value and a missing closing quote (end -1) into an
            // empty string.
            return end > start ? json.Substring(start, end - start) : "";
        }

        /// <summary>Revokes consent: stops and destroys the SDK instance.</summary>
        public void StopAndDestroy()
        {
            lock (_lock)
            {
                // Stop runs before destroy, each in its own try, so a throw from stop still lets
                // destroy run and the handle be cleared.
                if (_sdkHandle != IntPtr.Zero)
                {
                    try { EsdkNative.esdk_stop(_sdkHandle); } catch { }
                    try { EsdkNative.esdk_destroy(_sdkHandle); } catch { }
                    _sdkHandle = IntPtr.Zero;
                }
                // The flags are reset even when no instance existed, so repeated calls are
                // harmless; LastError is left as it was.
                _isRunning = false;
                _lastState = "stopped";
                _lastReason = "";
            }
        }

        // ---- ESDK C callbacks ----------------------------------------------

        private int OnPublicKeySpki(IntPtr ctx, IntPtr outBuf, UIntPtr cap, out UIntPtr len)
        {
            // len starts at zero so every failure path reports no bytes written.
            len = UIntPtr.Zero;
            try
            {
                if (_cngKey == null) return EsdkNative.ESDK_UNAVAILABLE;

                // CNG ECCPUBLICBLOB layout (EccPublicBlob):
                //   offset 0:  MagicNumber (4 bytes, LE)
                //   offset 4:  cbKey (4 bytes, LE)
                //   offset 8:  X public key (32 bytes)
                //   offset 40: Y public key (32 bytes)
                //   offset 72: end
                byte[] blob = _cngKey.Export(CngKeyBlobFormat.EccPublicBlob);
                // A blob shorter than the 72-byte layout above cannot hold both 32-byte
                // coordinates.
                if (blob.Length < 72) return EsdkNative.ESDK_UNAVAILABLE;

                // The output is the 27-byte prefix plus 64 coordinate bytes, 91 in all; a smaller
                // cap returns ESDK_SDK_ERROR with len still zero.
                if (cap.ToUInt64() < (ulong)(SpkiPrefix.Length + 64)) return EsdkNative.ESDK_SDK_ERROR;

                byte[] full = new byte[SpkiPrefix.Length + 64];
                Buffer.BlockCopy(SpkiPrefix, 0, full, 0, SpkiPrefix.Length);
                // X and Y follow each other at offset 8 in the CNG public blob
                Buffer.BlockCopy(blob, 8, full, SpkiPrefix.Length, 64);

                Marshal.Copy(full, 0, outBuf, full.Length);
                len = (UIntPtr)full.Length;
                return EsdkNative.ESDK_OK;
            }
            catch
            {
                return EsdkNative.ESDK_UNAVAILABLE;
            }
        }

        // Encode a 32-byte big-endian scalar as a minimal DER INTEGER (tag 0x02).
        // ECDSA r and s values get a leading zero byte where the high bit is set.
        private static int WriteDerInteger(byte[] dst, int offset, byte[] src32)
        {
            // Leading zero bytes are skipped, but at most 31, so a zero scalar keeps one byte. If
            // the first kept byte has its high bit set, a 0x00 is inserted so the value reads as
            // positive. Example: r starting 00 00 8F gives cut 2, pad 1, sz 30, writes 02 1F 00 8F
            // and returns 33.
            int cut = 0;
            while (cut < 31 && src32[cut] == 0) cut++;
            int pad = (src32[cut] >> 7) & 1;
            int sz = 32 - cut;
            dst[offset] = 0x02;
            dst[offset + 1] = (byte)(pad + sz);
            if (pad == 1) dst[offset + 2] = 0x00;
            Buffer.BlockCopy(src32, cut, dst, offset + 2 + pad, sz);
            return 2 + pad + sz;
        }

        /// <summary>
        /// Copies the native message, signs it with ECDSA over SHA-256 through ECDsaCng, which
        /// returns r and s as two 32-byte halves, and rewrites that into outBuf as a DER SEQUENCE.
        /// Any exception, including a message length beyond int range caught by the checked cast,
        /// returns ESDK_UNAVAILABLE.
        /// </summary>
        private int OnSignMessage(IntPtr ctx, IntPtr msgPtr, UIntPtr msgLen,
                                   IntPtr outBuf, UIntPtr cap, out UIntPtr actual)
        {
            actual = UIntPtr.Zero;
            try
            {
                if (_cngKey == null) return EsdkNative.ESDK_UNAVAILABLE;

                int len = checked((int)msgLen.ToUInt64());
                byte[] message = new byte[len];
                // A zero-length message skips Marshal.Copy, and the empty message is still signed.
                if (len > 0)
                    Marshal.Copy(msgPtr, message, 0, len);

                byte[] p1363;
                using (ECDsaCng ecdsa = new ECDsaCng(_cngKey))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    p1363 = ecdsa.SignData(message);
                }

                if (p1363 == null || p1363.Length != 64) return EsdkNative.ESDK_UNAVAILABLE;

                // Extract 32-byte r and 32-byte s from the 64-byte P1363 signature.
                byte[] r = new byte[32]; byte[] s = new byte[32];
                Buffer.BlockCopy(p1363, 0, r, 0, 32);
                Buffer.BlockCopy(p1363, 32, s, 0, 32);

                // Encode as ASN.1 DER SEQUENCE { INTEGER r, INTEGER s } per RFC 3279.
                // Max DER length: 2 (tag+len) + 2 (r INTEGER overhead) + 33 (r) +
                //                 2 (s INTEGER overhead) + 33 (s) = 72 bytes.
                byte[] der = new byte[72];
                // The integers start at offset 2, leaving room for the SEQUENCE tag and a one-byte
                // length filled in afterwards; the body is at most 70 bytes, so one length byte is
                // enough. Example: r padded and s not gives 35 + 34 = 69, so der[1] is 0x45 and
                // the total is 71.
                int idx = WriteDerInteger(der, 2, r);
                idx += WriteDerInteger(der, 2 + idx, s);
                der[0] = 0x30;
                der[1] = (byte)idx;
                int totalLen = idx + 2;

                // The size check follows encoding because the DER length varies from 8 to 72
                // bytes.
                if (cap.ToUInt64() < (ulong)totalLen) return EsdkNative.ESDK_SDK_ERROR; // INSUFFICIENT_BUFFER

                Marshal.Copy(der, 0, outBuf, totalLen);
                actual = (UIntPtr)totalLen;
                return EsdkNative.ESDK_OK;
            }
            catch
            {
                return EsdkNative.ESDK_UNAVAILABLE;
            }
        }

        private int OnSecurityLevel(IntPtr ctx)
        {
            return EsdkNative.ESDK_OS_PROTECTED; // non-exportable CNG software key
        }

        /// <summary>
        /// Called by native code and by StartWithConsent when initialization fails or throws. The
        /// null and IsAllocated checks make repeat calls harmless.
        /// </summary>
        private void OnRelease(IntPtr ctx)
        {
            if (_cngKey != null)
            {
                _cngKey.Dispose();
                _cngKey = null;
            }
            if (_selfHandle.IsAllocated)
                _selfHandle.Free();
        }

        /// <summary>
        /// Same as StopAndDestroy, so it can be called more than once.
        /// </summary>
        public void Dispose()
        {
            StopAndDestroy();
        }
    }
}
