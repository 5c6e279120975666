/*
 * Checks a license key against a remote login service and keeps enough state to get through times
 * when the service cannot be reached. ValidateLicense posts product, host and Windows account
 * details, maps the reply to a LicenseValidationResult, and stores the expiry and user information
 * in the registry, encrypted with StringCipher, under a key named from a StringTable prefix plus
 * the product name. If the server later fails, a stored expiry that is still in the future keeps
 * the license valid. The key itself is kept in a JSON settings file, per user or machine-wide,
 * with an in-memory cache in front of it.
 */
using RenroRix.PlanaryAutoCAD.Common.Licensing;
using RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo;
using RenroRix.PlanaryAutoCAD.PluginCommands.Common.Licensing;
using Microsoft.Win32;
using StringDecoding;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.IO;

namespace RenroRix.PlanaryAutoCAD.Common
{
    public class LicenseService
    {
        private string productName;

        private string productVersion;

        /// <summary>
        /// Requests that run longer than seven seconds are abandoned. The failure reaches
        /// ValidateLicense through its blocking wait and is reported as LicenseServerInaccessible.
        /// </summary>
        private TimeSpan timeout = TimeSpan.FromSeconds(7.0);

        private string hostVersion;

        /// <summary>
        /// Expiry from the last successful validation, which also serves as the offline grace
        /// deadline. DateTime.MinValue means there is none or it has been revoked.
        /// </summary>
        private DateTime validThrough;

        private EndUserInformation endUserInformation;

        private HttpClient httpClient;
        private const string LoginUrl = "https://api.licensing.example/Licensing/EndUserLoginV2";

        private const string DefaultProductName = "PlanaryAutoCAD";
        private readonly JsonSerializerOptions jsonOptions;


        public LicenseService(string productName, string productVersion, string hostVersion) {
            this.productName = productName;
            this.productVersion = productVersion;
            this.hostVersion = hostVersion;
            this.httpClient = new HttpClient();
            this.httpClient.Timeout = timeout;
            this.jsonOptions = new JsonSerializerOptions();
            // The saved expiry is restored at construction, so even the first validation can fall
            // back on it. This read does not use jsonOptions, so setting case-insensitivity
            // afterwards does not affect it.
            LoadValidThrough();
            this.jsonOptions.PropertyNameCaseInsensitive = true;
        }

        private void SaveValidThrough() {
            // The value is stored as a tick count in text so LoadValidThrough can rebuild the
            // exact DateTime with long.TryParse.
            this.WriteRegistryValue(StringTable.꼰(), this.validThrough.Ticks.ToString());
        }

        private void SaveEndUserInformation()
        {
            // When no user information has been received, nothing is written and any copy already
            // stored stays in place.
            if (this.endUserInformation != null)
            {
                this.WriteRegistryValue(StringTable.꼑(), JsonSerializer.Serialize<EndUserInformation>(this.endUserInformation, this.jsonOptions));
            }
        }

        private void LoadValidThrough()
        {
            string text = this.ReadRegistryValue(StringTable.꼰());
            // If the value is missing, cannot be decrypted or fails to parse, the expiry becomes
            // MinValue. MinValue is never in the future, so no offline grace is given.
            if (text != null && long.TryParse(text, out long result))
            {
                this.validThrough = new DateTime(result);
            }
            else
            {
                this.validThrough = DateTime.MinValue;
            }
        }

        private void LoadEndUserInformation()
        {
            string text = this.ReadRegistryValue(StringTable.꼑());
            if (text != null)
            {
                // Stored JSON that fails to deserialize is ignored, and the current
                // endUserInformation stays as it was.
                try
                {
                    this.endUserInformation = JsonSerializer.Deserialize<EndUserInformation>(text, this.jsonOptions);
                }
                catch (Exception)
                {
                }
            }
        }

        private void WriteRegistryValue(string name, string data) {
            // The value is encrypted and Base64-encoded before it is written, and
            // ReadRegistryValue reverses both steps.
            string value = StringCipher.EncryptToBase64(StringCipher.DefaultKey, data);
            Registry.SetValue(StringTable.꽖() + this.productName, name, value);
        }

        private string ReadRegistryValue(string name) {
            // Registry.GetValue returns the null default when the key or value is missing, which
            // leaves text null.
            object value = Registry.GetValue(StringTable.꽖() + this.productName, name, null);
            string text = null;
            if (value != null) {
                // A stored value that fails to decrypt with ArgumentException or
                // CryptographicException is treated as absent, and null is returned.
                try
                {
                    text = StringCipher.DecryptFromBase64(StringCipher.DefaultKey, value.ToString());
                }
                catch (ArgumentException )
                {
                }
                catch (CryptographicException )
                {
                }
            }

            return text;
        }

        /// <summary>
        /// Returns Valid after a server success, after a keep-alive success, and after a server
        /// failure while the stored expiry is still ahead; otherwise it returns the server's
        /// result. The out values start as null or false. validThroughDate is set only on server
        /// success, allowContinue only for the four rejection results, and userInformation whenever
        /// the reply carries it or the grace path loads it.
        /// </summary>
        public LicenseValidationResult ValidateLicense(string licenseKey, EndUserAction action, out bool allowContinue, out DateTime? validThroughDate, out EndUserInformation userInformation) {
            validThroughDate = null;
            allowContinue = false;
            userInformation = null;
            // Product name, version, host version and a fixed StringTable value go to the server
            // as one JSON string in ExtraData.
            Dictionary<string, object> value = new Dictionary<string, object> {
                {
                    StringTable.꽰(),
                    this.productName
                },
                {
                    StringTable.꼽(),
                    this.productVersion
                },
                {
                    StringTable.꼾(),
                    StringTable.꼵()
                },
                {
                    StringTable.꼼(),
                    this.hostVersion
                }
            };
            EndUserLoginRequest value2 = new EndUserLoginRequest {
                ProductName = this.productName,
                LicenseKey = licenseKey,
                AccountSID = WindowsIdentity.GetCurrent().User.Value.ToString(),
                WindowsUserName = WindowsIdentity.GetCurrent().Name.ToString(),
                ExtraData = JsonSerializer.Serialize<Dictionary<string, object>>(value, this.jsonOptions),
                Action = action
            };
            // This is a static, process-wide setting, so it is not limited to this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            HttpContent content = new StringContent(JsonSerializer.Serialize<EndUserLoginRequest>(value2, this.jsonOptions));
            content.Headers.ContentType.MediaType = StringTable.꼗();
            EndUserLoginResponse endUserLoginResponse;
            try
            {
                // .Result blocks the calling thread until a reply arrives or the timeout fires,
                // and failures surface wrapped in AggregateException. The HTTP status is not
                // checked; whatever body comes back goes to the deserializer.
                HttpResponseMessage result = this.httpClient.PostAsync(StringTable.꼄(), content).Result;
                string result2 = result.Content.ReadAsStringAsync().Result;
                endUserLoginResponse = JsonSerializer.Deserialize<EndUserLoginResponse>(result2, this.jsonOptions);                
                // A null body, or a reply whose result is still Unset, counts as a bad server
                // response.
                if (endUserLoginResponse == null || endUserLoginResponse.ValidationResult == LicenseValidationResult.Unset)
                {
                    endUserLoginResponse = new EndUserLoginResponse
                    {
                        ValidationResult = LicenseValidationResult.BadLicenseServerResponse
                    };
                }
            }
            catch (AggregateException)
            {
                endUserLoginResponse = new EndUserLoginResponse
                {
                    ValidationResult = LicenseValidationResult.LicenseServerInaccessible
                };
            }
            catch (HttpRequestException)
            {
                endUserLoginResponse = new EndUserLoginResponse
                {
                    ValidationResult = LicenseValidationResult.LicenseServerInaccessible
                };
            }
            catch (InvalidOperationException)
            {
                endUserLoginResponse = new EndUserLoginResponse
                {
                    ValidationResult = LicenseValidationResult.BadLicenseServerResponse
                };
            }
            // User information is kept and saved from any reply that carries it, including a
            // rejection.
            if (endUserLoginResponse.EndUserInformation != null) {
                this.endUserInformation = endUserLoginResponse.EndUserInformation;
                userInformation = this.endUserInformation;
                this.SaveEndUserInformation();
            }

            // KeepAliveSuccessfully is reported to callers as Valid. The server's Unix-seconds
            // expiry, converted through DateTimeOffset, becomes the new grace deadline and is
            // saved.
            if (endUserLoginResponse.ValidationResult == LicenseValidationResult.Valid || endUserLoginResponse.ValidationResult == LicenseValidationResult.KeepAliveSuccessfully) {
                validThroughDate = new DateTime?(DateTimeOffset.FromUnixTimeSeconds(endUserLoginResponse.ValidThroughEpoch).DateTime);
                this.validThrough = validThroughDate.Value;
                this.SaveValidThrough();
                return LicenseValidationResult.Valid;
            }
            if (endUserLoginResponse.ValidationResult == LicenseValidationResult.BadLicenseServerResponse || endUserLoginResponse.ValidationResult == LicenseValidationResult.LicenseServerInaccessible) {
                // Offline grace: with the server down, a saved expiry of tomorrow returns Valid
                // along with the stored user information. A saved MinValue instead returns
                // LicenseServerInaccessible or BadLicenseServerResponse unchanged.
                if (this.validThrough > DateTime.Now)
                {
                    this.LoadEndUserInformation();
                    userInformation = this.endUserInformation;
                    return LicenseValidationResult.Valid;
                }

                return endUserLoginResponse.ValidationResult;
            }

            // These four outright rejections wipe the stored expiry so a later offline check gets
            // no grace, and allowContinue is taken from the server. Any other result is returned
            // without changing stored state.
            if (endUserLoginResponse.ValidationResult == LicenseValidationResult.InvalidLicenseKey || endUserLoginResponse.ValidationResult == LicenseValidationResult.LicenseExpired || endUserLoginResponse.ValidationResult == LicenseValidationResult.MaxSeatsLimitReached || endUserLoginResponse.ValidationResult == LicenseValidationResult.MaxFloatingSeatsLimitReached) {
                allowContinue = endUserLoginResponse.AllowContinue;
                this.validThrough = DateTime.MinValue;
                this.SaveValidThrough();
            }
            return endUserLoginResponse.ValidationResult;
        }


        /// <summary>
        /// Blocks until the dialog closes. It returns the action the user chose and, through
        /// enteredLicenseKey, the trimmed key the user typed.
        /// </summary>
        public DialogActionTaken ShowActivationDialog(LicenseValidationResult status, string licenseKey, bool allowContinue, out string enteredLicenseKey) {
            ActivationForm form = new ActivationForm(this.productName, licenseKey, status, allowContinue);
            form.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            form.ShowDialog();
            enteredLicenseKey = form.Model.LicenseKey.Trim();
            return form.ActionTaken;
        }

        /// <summary>
        /// The per-user settings file is under roaming application data. GetMachineSettingsPath
        /// builds the same relative path under common application data.
        /// </summary>
        private string GetUserSettingsPath() {
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(folderPath, StringTable.꽨(), StringTable.꽘(), StringTable.꼁());
        }

        private string GetMachineSettingsPath() {
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(folderPath, StringTable.꽨(), StringTable.꽘(), StringTable.꼁());
        }
        /// <summary>
        /// Set by SaveLicenseKey and cleared by ClearLicenseKey. While it holds a non-empty key,
        /// GetLicenseKey returns it without reading any file.
        /// </summary>
        private string cachedLicenseKey;

        public void SaveLicenseKey(string licenseKey) {
            // The cache is set before the write, so the key applies for this session even if
            // writing fails, since write errors are swallowed. Only the user file is written, and
            // it is replaced by one that holds just the key.
            this.cachedLicenseKey = licenseKey;
            SettingsFile value = new SettingsFile {
                LicenseKey = licenseKey
            };
            string contents = JsonSerializer.Serialize<SettingsFile>(value, this.jsonOptions);
            try
            {
                string text = this.GetUserSettingsPath();
                string directoryName = Path.GetDirectoryName(text);
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                File.WriteAllText(text, contents);
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Lookup order is cache, then user file, then machine file, and the user file wins when
        /// both exist. A missing file or null JSON returns the StringTable fallback. A read or
        /// parse error also shows a message box with the error and stack trace.
        /// </summary>
        public string GetLicenseKey() {
            if (!string.IsNullOrEmpty(this.cachedLicenseKey)) {
                return this.cachedLicenseKey;
            }

            string path = this.GetUserSettingsPath();
            if (!File.Exists(path))
            {
                path = this.GetMachineSettingsPath();
                if (!File.Exists(path))
                {
                    return StringTable.꼔();
                }
            }

            try
            {
                string json = File.ReadAllText(path);
                SettingsFile settingsFile = JsonSerializer.Deserialize<SettingsFile>(json, this.jsonOptions);
                if (settingsFile == null)
                {
                    return StringTable.꼔();
                }

                return settingsFile.LicenseKey;
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.껵() + ex.Message + Environment.NewLine + ex.StackTrace);
                return StringTable.꼔();
            }
        }

        /// <summary>
        /// Only the user file is changed, so a machine-wide key survives and GetLicenseKey can
        /// still return it after clearing. The file is rewritten only when it holds a non-empty
        /// key.
        /// </summary>
        public void ClearLicenseKey()
        {
            this.cachedLicenseKey = null;
            string value = this.GetUserSettingsPath();
            try
            {
                if (File.Exists(value))
                {
                    string json = File.ReadAllText(value);
                    SettingsFile settingsFile = JsonSerializer.Deserialize<SettingsFile>(json, this.jsonOptions);
                    if (settingsFile != null && !string.IsNullOrEmpty(settingsFile.LicenseKey))
                    {
                        settingsFile.LicenseKey = StringTable.꼔();
                        string contents = JsonSerializer.Serialize<SettingsFile>(settingsFile, this.jsonOptions);
                        File.WriteAllText(value, contents);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.꼹() + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Records that the plug-in was unloaded.
        /// </summary>
        public void LogUnload()
        {
            Trace.TraceInformation("{0} {1} unloaded", this.productName, this.productVersion);
        }
    }
}
