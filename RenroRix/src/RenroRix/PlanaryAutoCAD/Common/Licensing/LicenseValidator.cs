/*
 * Keeps one LicenseService per entry assembly and drives the license lifecycle around it. The
 * constructor registers the service. LaunchLicenseValidation checks the stored key and loops
 * through the activation dialog until the result is accepted or the user stops.
 * MonitorEntitlements starts a background thread that revalidates every two minutes and reports
 * status changes. The services map and LicenseStatus are static and shared by all callers, so a
 * constructor must run before any static method, since each one indexes the map by assembly.
 * StringCipher wraps AES encryption of strings to bytes or Base64 and back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using RenroRix.PlanaryAutoCAD;
using RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo;
using StringDecoding;

namespace RenroRix.PlanaryAutoCAD.Common.Licensing {
    /// <summary>
    /// Instances only register a service; all validation state and operations are static, so a
    /// second constructor call for the same assembly leaves the first service in place.
    /// </summary>
    public class LicenseValidator {
        /// <summary>
        /// Lock shared by the monitor thread's revalidation step and StopMonitoring, so a stop
        /// cannot interleave with a keep-alive check in progress; being public, other code can take
        /// it as well.
        /// </summary>
        public static object SyncRoot = new object();
        private const double
            KeepAliveMinutes = 2d; // KeepAlive period in minutes

        /// <summary>
        /// Null until the first constructor call creates it, which is why the static methods need a
        /// LicenseValidator to have been constructed first.
        /// </summary>
        private static Dictionary<Assembly, LicenseService>
            licenseValidators; // Map from entry assembly to corresponding license validator configured

        // KeepAlive thread for floating licenses
        private static Thread keepAlive;
        /// <summary>
        /// Set by StopMonitoring under SyncRoot and read by the monitor thread before and after
        /// each sleep, so the thread returns at most one sleep after a stop.
        /// </summary>
        private static bool signalStop;

        /// <summary>
        /// Registers a LicenseService for entryAssembly only the first time that assembly is seen,
        /// passing the URL prefix, the Major, Minor and Build parts of the assembly version
        /// formatted through StringTable.VersionFormat, and the host's release market version;
        /// later calls with another prefix change nothing.
        /// </summary>
        public LicenseValidator(string urlPrefix, Assembly entryAssembly) {
            if (licenseValidators == null) {
                licenseValidators = new Dictionary<Assembly, LicenseService>();
            }

            if (!licenseValidators.ContainsKey(entryAssembly)) {
                Version version = entryAssembly.GetName().Version;
                // Reads the current AutoCAD HostApplicationServices, so construction needs a
                // running AutoCAD host.
                string releaseMarketVersion = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.releaseMarketVersion;
                licenseValidators[entryAssembly] = new LicenseService(urlPrefix,
                    string.Format(StringTable.VersionFormat(), (object) version.Major, (object) version.Minor,
                        (object) version.Build),
                    releaseMarketVersion);
            }
        }

        // License must be validated before any commands executed

        public static LicenseValidationResult LicenseStatus { get; private set; }

        /// <summary>
        /// Validates the stored key of a registered assembly, shows the activation dialog as
        /// needed, saves the key for four accepted results, stores the outcome in LicenseStatus and
        /// returns it. It throws ArgumentException for an unregistered assembly, and dialogAction
        /// is left as Activate when no dialog was shown.
        /// </summary>
        public static LicenseValidationResult LaunchLicenseValidation(Assembly entryAssembly, out EndUserInformation endUserInformation, out DialogActionTaken dialogAction) {
            bool dialogRequired = false;
            endUserInformation = null;
            if (!licenseValidators.ContainsKey(entryAssembly)) {
                throw new ArgumentException(StringTable.UnknownAssemblyPrefix() + typeof(LicenseValidator).Name + StringTable.UnknownAssemblySuffix());
            }

            // Every service call runs between LicenseSession.Begin and End, and the finally block
            // makes End run even if validation or the dialog throws.
            LicenseSession.Begin();
            LicenseValidationResult licenseValidationResult;
            try {
                string assignedLicenseKey =
                    licenseValidators[entryAssembly]
                        .GetLicenseKey();
                // A missing key counts as Unset without calling the service, which makes the loop
                // below open the dialog.
                if (string.IsNullOrEmpty(assignedLicenseKey)) {
                    licenseValidationResult = LicenseValidationResult.Unset;
                } else {
                    licenseValidationResult = licenseValidators[entryAssembly]
                        .ValidateLicense(assignedLicenseKey, EndUserAction.Login, out dialogRequired, out DateTime? _, out endUserInformation);
                }

                dialogAction = DialogActionTaken.Activate;
                // Runs while the result is not Valid and the user has not chosen Continue, or
                // while Continue was chosen but the service did not require the dialog. Example:
                // the stored key is invalid, so the dialog opens; the user enters a new key and
                // presses Activate; it validates as Valid, both clauses are false and the loop
                // ends.
                while ((licenseValidationResult != LicenseValidationResult.Valid
                        && dialogAction != DialogActionTaken.Continue)
                       || (dialogAction == DialogActionTaken.Continue
                           && !dialogRequired)) {
                    string updatedKey;
                    dialogAction = licenseValidators[entryAssembly].ShowActivationDialog(licenseValidationResult,
                        assignedLicenseKey,
                        dialogRequired,
                        out updatedKey);
                    // Continue is honoured only when the last validation set dialogRequired, and
                    // Cancel always leaves; either way no revalidation happens, so the earlier
                    // result is returned and assignedLicenseKey keeps the old key.
                    if (dialogAction == DialogActionTaken.Continue &&
                        dialogRequired ||
                        dialogAction ==
                        DialogActionTaken.Cancel)
                        break;
                    licenseValidationResult = licenseValidators[entryAssembly].ValidateLicense(updatedKey,
                        EndUserAction.Login,
                        out dialogRequired,
                        out DateTime? _,
                        out endUserInformation);
                    // Only a key that has just been validated replaces assignedLicenseKey, so the
                    // key saved below is the one that produced the final result.
                    assignedLicenseKey = updatedKey;
                }

                // Expired and seat-limit results save the key as well as Valid does, keeping it
                // for the next launch; every other result leaves the stored key unchanged.
                if (licenseValidationResult == LicenseValidationResult.Valid ||
                    licenseValidationResult == LicenseValidationResult.LicenseExpired ||
                    licenseValidationResult == LicenseValidationResult.MaxSeatsLimitReached ||
                    licenseValidationResult == LicenseValidationResult.MaxFloatingSeatsLimitReached
                    )
                    licenseValidators[entryAssembly].SaveLicenseKey(assignedLicenseKey);
                LicenseStatus = licenseValidationResult;
            }
            finally {
                LicenseSession.End();
            }

            return licenseValidationResult;
        }

        /// <summary>
        /// Starts a single background thread per process that waits 5 seconds, then every two
        /// minutes revalidates the stored key with KeepAlive, calls onResultChanged when the result
        /// differs from LicenseStatus, and stores the result. A call while a thread exists returns
        /// at once, even for another assembly. An exception inside an iteration is caught and the
        /// loop goes on to the next sleep.
        /// </summary>
        public static void MonitorEntitlements(Assembly entryAssembly, Action<LicenseValidationResult> onResultChanged) {
            if (keepAlive != null) {
                return;
            }

            signalStop = false;
            keepAlive = new Thread(delegate() {
                Thread.Sleep(TimeSpan.FromSeconds(5.0));
                while (!signalStop) {
                    // Two minutes gives 120000 milliseconds per sleep.
                    int timeout = (int) TimeSpan.FromMinutes(2.0)
                        .TotalMilliseconds;
                    try {
                        Thread.Sleep(timeout);
                        // signalStop is checked again under the lock because StopMonitoring may
                        // have run during the sleep; without it a keep-alive could follow the
                        // logout.
                        lock (SyncRoot) {
                            if (signalStop)
                                return;
                            string assignedLicenseKey =
                                licenseValidators[entryAssembly]
                                    .GetLicenseKey();
                            LicenseValidationResult
                                licenseValidationResult = licenseValidators[entryAssembly].ValidateLicense(assignedLicenseKey,
                                    EndUserAction.KeepAlive,
                                    out bool dialogRequired,
                                    out DateTime? expiresOn,
                                    out EndUserInformation endUserInformation);
                            // The callback runs inside the lock and before LicenseStatus is
                            // updated, so LicenseStatus still holds the old status while it runs.
                            if (onResultChanged != null &&
                                licenseValidationResult !=
                                LicenseStatus) {
                                {
                                    onResultChanged(licenseValidationResult);
                                }
                            }

                            LicenseStatus = licenseValidationResult;
                        }
                    }
                    catch (Exception ex) {
                    }
                }
            });
            keepAlive.Start();
        }

        /// <summary>
        /// Sends a Logout validation for the stored key on a new thread so the caller does not wait
        /// for the service; the result is discarded.
        /// </summary>
        public static void ReleaseLicense(Assembly entryAssembly) {
            System.Threading.Thread thread = new System.Threading.Thread(delegate()
            {
                licenseValidators[entryAssembly].ValidateLicense(licenseValidators[entryAssembly]
                        .GetLicenseKey(),
                    EndUserAction.Logout,
                    out bool _,
                    out DateTime? _,
                    out EndUserInformation _);
            });

            thread.Start();
        }

        /// <summary>
        /// Sets the stop flag and clears keepAlive under SyncRoot, so MonitorEntitlements can start
        /// a fresh thread afterwards, then logs out the assembly that contains ApplicationMain. The
        /// old thread ends at its next check, not at once.
        /// </summary>
        public static void StopMonitoring() {
            lock (SyncRoot) {
                signalStop = true;
                keepAlive = null;
                Assembly
                    entryAssembly =
                        Assembly.GetAssembly(
                            typeof(
                                ApplicationMain));
                ReleaseLicense(
                    entryAssembly);
            }
        }

        // LogUnload
        public static void LogUnload() {
            // Uses the service registered for the assembly containing ApplicationMain, so that
            // assembly must have been passed to a constructor first.
            Assembly entryAssembly =
                Assembly.GetAssembly(
                    typeof(
                        ApplicationMain));
            licenseValidators[entryAssembly]
                .LogUnload();
        }
    }
    
    
    /// <summary>
    /// AES encryption of strings in which the UTF-8 bytes of key form the AES key, so the key text
    /// must encode to 16, 24 or 32 bytes or the Key assignment throws. Encrypt and Decrypt use the
    /// same IV, so the output of one reads back with the other under the same key.
    /// </summary>
    public class StringCipher {
        /// <summary>
        /// Key text taken from StringTable.CipherKey; no method here reads it, so callers pass it
        /// in themselves.
        /// </summary>
        public static readonly string
            DefaultKey = StringTable.CipherKey();

        /// <summary>
        /// Writes plainText through a StreamWriter into an encrypting CryptoStream over a memory
        /// buffer and returns the buffer's bytes.
        /// </summary>
        public static byte[] Encrypt(string key, string plainText) {
            byte[] content = new byte[16];
            byte[] result;
            using (global::System.Security.Cryptography.Aes aes =
                   global::System.Security.Cryptography.Aes.Create()
                  ) {
                aes.Key = global::System.Text.Encoding.UTF8.GetBytes(key);
                aes.IV = content;
                global::System.Security.Cryptography
                      .ICryptoTransform cryptoTransform =
                          aes.CreateEncryptor(aes.Key, aes.IV);
                using (global::System.IO.MemoryStream memoryStream =
                       new global::System.IO.MemoryStream()
                      ) {
                    using (global::System.Security.Cryptography
                               .CryptoStream cryptoStream =
                                   new global::System.Security.Cryptography
                                       .CryptoStream(memoryStream,
                                           cryptoTransform,
                                           global::System.Security.Cryptography
                                                         .CryptoStreamMode
                                                         .Write)
                          ) {
                        using (global::System.IO.StreamWriter streamWriter =
                               new global::System.IO.StreamWriter(cryptoStream)
                              ) {
                            // StreamWriter writes UTF-8 without a byte order mark by default, and
                            // with the default PKCS7 padding a 5-character ASCII text gives 16
                            // bytes and a 16-character one gives 32.
                            streamWriter.Write(plainText);
                        }

                        // Disposing the StreamWriter closes the CryptoStream, which writes the
                        // final padded block, so ToArray must stay after the writer's block;
                        // MemoryStream.ToArray still works once the stream is closed.
                        result = memoryStream.ToArray();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Base64 form of Encrypt's output, reversed by DecryptFromBase64.
        /// </summary>
        public static string EncryptToBase64(string key, string plainText) {
            return global::System.Convert.ToBase64String(Encrypt(key, plainText));
        }

        /// <summary>
        /// Reverses Encrypt by reading the bytes through a decrypting CryptoStream and turning them
        /// into text with StreamReader. A wrong key or altered bytes usually surface as a padding
        /// CryptographicException, not as wrong text.
        /// </summary>
        public static string Decrypt(string key, byte[] cipherBytes) {
            byte[] content = new byte[16];
            string text;
            using (global::System.Security.Cryptography.Aes aes =
                   global::System.Security.Cryptography.Aes.Create()
                  ) {
                aes.Key = global::System.Text.Encoding.UTF8.GetBytes(key);
                aes.IV = content;
                global::System.Security.Cryptography
                      .ICryptoTransform cryptoTransform =
                          aes.CreateDecryptor(aes.Key, aes.IV);
                using (global::System.IO.MemoryStream memoryStream =
                       new global::System.IO.MemoryStream(cipherBytes)
                      ) {
                    using (global::System.Security.Cryptography
                               .CryptoStream cryptoStream =
                                   new global::System.Security.Cryptography
                                       .CryptoStream(memoryStream,
                                           cryptoTransform,
                                           global::System.Security.Cryptography
                                                         .CryptoStreamMode
                                                         .Read)
                          ) {
                        using (global::System.IO.StreamReader streamReader =
                               new global::System.IO.StreamReader(cryptoStream)
                              ) {
                            text = streamReader.ReadToEnd();
                        }
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// Throws FormatException for text that is not valid Base64 before any decryption starts.
        /// </summary>
        public static string DecryptFromBase64(string key, string cipherText) {
            return Decrypt(key, global::System.Convert.FromBase64String(cipherText));
        }
    }
}
