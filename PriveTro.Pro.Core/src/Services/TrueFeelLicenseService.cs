/*
 * Activates, checks and deactivates the TrueFeel license against a remote HTTP API, and keeps the
 * result in a machine-scoped DPAPI-encrypted JSON file. The constructor reads and checks the
 * stored license to set IsTrueFeelUnlocked. When that stored copy has no signature, it starts a
 * background request that asks the server to sign it. ActivateAsync and DeactivateAsync post JSON,
 * read several possible response shapes, and write or purge the local file through SaveLicenseData
 * and ClearLocalLicense. ReadLicenseData is the single reader every path uses. Static helpers
 * normalize keys, mask secrets for logs, and pull tokens, error text and status out of loosely
 * typed JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriveTro.Pro.Core.Models;
using System.Security.Cryptography;
using System.Globalization;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// This is a premium feature service that manages licensing validation for TrueFeel functionality
    /// by communicating with the PriveTro WordPress API
    /// </summary>
    public class TrueFeelLicenseService
    {
        /// <summary>Local storage path of the encrypted TrueFeel license, resolved once via AppPaths.</summary>
        private static readonly string LicenseFilePath = AppPaths.ResolveDataFile("truefeel_license.dat");

        private readonly AppConfig _config;
        private readonly ConfigService _configService;

        /// <summary>This is the API endpoint for license validation</summary>
        private const string LICENSE_API_ENDPOINT = "https://cysara.com/wp-json/privetro/v1/license";

        /// <summary>
        /// One client per service instance. The 10-second timeout covers each SendAsync; a timeout
        /// surfaces as an exception that each calling method's catch block logs and turns into a
        /// failure result.
        /// </summary>
        private readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Set in the constructor from the stored file, and afterwards changed only by a successful
        /// activation or deactivation. The stored file is not re-checked until the next
        /// construction.
        /// </summary>
        public bool IsTrueFeelUnlocked { get; private set; }

        /// <summary>Resultado de la última tentativa de activación (soporta mensajes amigáveis na UI).</summary>
        public bool LastActivationFailureWasMaxActivations { get; private set; } = false;

        /// <summary>Último fracaso foi rejeição de slug/product-id (licença de outro download).</summary>
        public bool LastActivationFailureWasProductMismatch { get; private set; } = false;

        /// <summary>
        /// Merges the different response shapes the endpoints may return. Every field is nullable
        /// so absent fields stay null, and callers try the alternatives in turn: Valid, Success,
        /// Data.Valid or Data.Status for success, and Expires, ExpiresAt or Data.ExpiresAt for
        /// expiry.
        /// </summary>
        public class LicenseResponse
        {
            public bool? Valid { get; set; }
            public bool? Success { get; set; }
            public string? Expires { get; set; }
            public string? ExpiresAt { get; set; }
            public string? CustomerEmail { get; set; }
            public string? Email { get; set; }
            public LicenseData? Data { get; set; }
            public string? Message { get; set; }
            public int? Code { get; set; }

            /// <summary>
            /// Server-issued RSA signature block. Absent on older servers; the licence is then
            /// stored without a signature.
            /// </summary>
            [JsonProperty("privetro_license")]
            public LicenseService.SignedLicenseBlock? SignedLicense { get; set; }
        }

        /// <summary>
        /// Status and ActivationData are JToken because the server may send a number or a string,
        /// an object or an array. Errors maps keys to message arrays, which ExtractLicenseErrorText
        /// flattens into one string.
        /// </summary>
        public class LicenseData
        {
            public bool? Valid { get; set; }
            public JToken? Status { get; set; }
            public string? ExpiresAt { get; set; }
            public JToken? ActivationData { get; set; }
            public System.Collections.Generic.Dictionary<string, string[]>? Errors { get; set; }
        }

        /// <summary>
        /// Shape of the decrypted license file. Its property names match the anonymous object
        /// written by SaveLicenseData, so the JSON round-trips. Empty-string defaults keep fields
        /// absent from the file from becoming null.
        /// </summary>
        private class StoredLicense
        {
            public string Key { get; set; } = string.Empty;
            public string Expires { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public string MachineId { get; set; } = string.Empty;
            public string Token { get; set; } = string.Empty;
            public string Signature { get; set; } = string.Empty;
        }

        public TrueFeelLicenseService(AppConfig appConfig, ConfigService configService)
        {
            _config = appConfig;
            _configService = configService;

            // ValidateExistingLicense also sets _needsSigningMigration as a side effect, so it
            // must run before that flag is read on the next line.
            IsTrueFeelUnlocked = ValidateExistingLicense();

            // Migration is attempted only for a license that actually unlocked. The returned task
            // is discarded, but ValidateExistingSigningAsync catches every exception itself, so
            // nothing escapes from the background thread.
            if (IsTrueFeelUnlocked && _needsSigningMigration)
            {
                // Fire-and-forget: ask the server to sign the stored unsigned licence.
                _ = Task.Run(ValidateExistingSigningAsync);
            }
        }

        /// <summary>
        /// Re-reads the file instead of reusing the constructor's data. It leaves early when there
        /// is no key, when a signature already exists, or when there is no activation token. It
        /// accepts a returned signature only if it verifies against the canonical string rebuilt
        /// from the stored key, the stored machine id, the server's expiry and the version
        /// constant. On any failure the unsigned file stays, and the flag is set again on the next
        /// start, so the attempt repeats.
        /// </summary>
        private async Task ValidateExistingSigningAsync()
        {
            try
            {
                var stored = ReadLicenseData();
                if (stored == null || string.IsNullOrEmpty(stored.Key)) return;
                // A signature may have been written by an activation after the constructor ran;
                // returning here keeps it from being overwritten.
                if (!string.IsNullOrEmpty(stored.Signature)) return;
                if (string.IsNullOrEmpty(stored.Token))
                {
                    LogService.LogInfo("Unsigned TrueFeel licence has no activation token; signing migration skipped.");
                    return;
                }

                var requestData = new
                {
                    key = stored.Key,
                    activation_token = stored.Token,
                    machine_id = stored.MachineId,
                    version = LegacyPriveTroV3Version
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, "https://cysara.com/wp-json/privetro/v1/license/validate");
                request.Content = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    LogService.LogInfo($"TrueFeel licence signing migration skipped: server returned HTTP {(int)response.StatusCode}. It will be retried on next start.");
                    return;
                }

                var content = await response.Content.ReadAsStringAsync();
                var signedBlock = JsonConvert.DeserializeObject<LicenseResponse>(content)?.SignedLicense;
                if (signedBlock == null || string.IsNullOrEmpty(signedBlock.Signature))
                {
                    LogService.LogInfo("Server returned no signature for the TrueFeel licence; keeping the unsigned licence.");
                    return;
                }

                // The expiry comes from the signed block because the signature covers that exact
                // value; the stored expiry is replaced by it, and null becomes an empty string.
                string expires = signedBlock.Expires ?? string.Empty;
                if (!LicenseSigning.Verify(LicenseSigning.BuildCanonical(stored.Key, stored.MachineId, expires, LegacyPriveTroV3Version), signedBlock.Signature))
                {
                    LogService.LogError("Signature returned for the TrueFeel licence failed verification; keeping the unsigned licence.", null);
                    return;
                }

                // Passing stored.MachineId keeps the id bound at activation instead of letting
                // SaveLicenseData compute a fresh one with GetStableId.
                SaveLicenseData(stored.Key, expires, stored.Email, stored.Token, signedBlock.Signature, stored.MachineId);
                LogService.LogInfo("TrueFeel licence migrated to a signed licence.");
            }
            catch (Exception ex)
            {
                LogService.LogError($"TrueFeel licence signing migration failed: {ex.Message}", null);
            }
        }

        /// <summary>This method attempts to activate the TrueFeel feature with the provided license key by calling the server API</summary>
        public async Task<bool> ActivateAsync(string licenseKey)
        {
            // Whitespace is stripped first, so the duplicate-key comparison, the request and the
            // saved key all use the same form. For example, " AB CD-12 " becomes "ABCD-12".
            licenseKey = NormalizeLicenseKeyForTransport(licenseKey);
            LogService.LogInfo($"Attempting TrueFeel license activation with key: {MaskLicenseKey(licenseKey)}");
            // Both flags are reset on every attempt, so after a call they describe only that
            // call's outcome.
            LastActivationFailureWasMaxActivations = false;
            LastActivationFailureWasProductMismatch = false;

            // Refuse when a different key is already stored locally
            var existing = ReadLicenseData();
            // The stored key is normalized too, and the comparison ignores case. Re-activating the
            // same key is allowed; any other key is refused without a network call.
            if (existing != null && !string.Equals(NormalizeLicenseKeyForTransport(existing.Key), licenseKey, StringComparison.OrdinalIgnoreCase))
            {
                LogService.LogError($"Another license key ({MaskLicenseKey(existing.Key)}) is registered for this device, cannot activate {MaskLicenseKey(licenseKey)}. Deactivate it first (In-App Deactivation or WordPress Portal).", null);
                return false;
            }

            try
            {
                var requestData = new
                {
                    key = licenseKey,
                    version = LegacyPriveTroV3Version,
                    machine_id = MachineIdentity.GetStableId() // Binds this activation to this device
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, "https://cysara.com/wp-json/privetro/v1/license/activate");
                request.Content = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");

                LogService.LogInfo($"Sending TrueFeel license activation request for key: {MaskLicenseKey(licenseKey)}");

                var response = await _httpClient.SendAsync(request);

                LogService.LogInfo($"TrueFeel license activation response status: {response.StatusCode}");

                // Only a 403 whose body contains the mismatch phrase returns here. Any other 403
                // falls through to the non-success branch below and is logged by its status code.
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    if (errorContent.IndexOf("product slug mismatch", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        LastActivationFailureWasProductMismatch = true;
                        LogService.LogError($"The 403 Forbidden was caused by a product ID/slug mismatch. You are using a license created for a different download product (e.g., Main App) but trying to activate this TrueFeel add-on.", null);
                        return false;
                    }
                }

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<LicenseResponse>(responseContent);

                    if (result != null)
                    {
                        // Error text inside a 2xx body takes priority over every success field.
                        // Any non-empty Data.Errors text counts as failure, and it also decides
                        // whether the max-activations flag is set.
                        var licErr = ExtractLicenseErrorText(result);
                        if (!string.IsNullOrWhiteSpace(licErr))
                        {
                            LastActivationFailureWasMaxActivations = IsTrueFeelMaxActivationsMessage(licErr);
                            LogService.LogError($"Server activation error: {MaskSecretsInText(licErr, licenseKey)}", null);
                            return false;
                        }
                        // Checked separately because the activation-limit notice may arrive only
                        // in Message, with no Errors entries.
                        if (!string.IsNullOrEmpty(result.Message) && IsTrueFeelMaxActivationsMessage(result.Message))
                        {
                            LastActivationFailureWasMaxActivations = true;
                            LogService.LogError($"Server says max activations reached: {result.Message}", null);
                            return false;
                        }

                        // Any one of four signals is enough. For example, a body of
                        // {"data":{"status":"Active"}} passes through IsActivationOkForClient even
                        // though Valid and Success are null.
                        bool isOk = result.Valid == true || result.Success == true || (result.Data?.Valid == true) || IsActivationOkForClient(result.Data?.Status);
                        // The first non-null expiry wins, in the order Expires, ExpiresAt,
                        // Data.ExpiresAt. An empty result means ValidateExistingLicense later
                        // skips the expiry check entirely.
                        string expiresStr = result.Expires ?? result.ExpiresAt ?? result.Data?.ExpiresAt ?? string.Empty;
                        string emailStr = result.CustomerEmail ?? result.Email ?? string.Empty;

                        LogService.LogInfo($"Server responded Success: {isOk} | Expiry Date: {expiresStr} | Email: {MaskEmail(emailStr)}");

                        if (isOk)
                        {
                            // The token is empty when ActivationData is missing or has no token;
                            // DeactivateAsync then sends an empty token.
                            string token = ExtractActivationToken(result.Data?.ActivationData);

                            // Capture the server's RSA signature when present.
                            string signature = string.Empty;
                            var signedBlock = result.SignedLicense;
                            if (signedBlock != null && !string.IsNullOrEmpty(signedBlock.Signature))
                            {
                                // The signed expiry replaces expiresStr so the saved expiry equals
                                // the value in the signed canonical string that
                                // ValidateExistingLicense rebuilds on the next start.
                                signature = signedBlock.Signature!;
                                // The server's signed expiry is authoritative.
                                expiresStr = signedBlock.Expires ?? expiresStr;
                            }

                            // It will always be saved with the stable machine id
                            SaveLicenseData(licenseKey, expiresStr, emailStr, token, signature);

                            // Unlocks for this session directly. The stored file's signature,
                            // machine and expiry checks are applied only when the service is next
                            // constructed.
                            IsTrueFeelUnlocked = true;
                            LogService.LogInfo($"TrueFeel activated and encrypted successfully. {(signature.Length > 0 ? "Signed (minimal RSA) license" : "No signature provided, legacy format")}.");
                            return true;
                        }
                        else
                        {
                            LogService.LogInfo($"TrueFeel activation refused by server: {result.Message ?? "Key not authorized"}");
                        }
                    }
                    else
                    {
                        LogService.LogError("Could not deserialize server response", null);
                    }
                }
                else
                {
                    LogService.LogError($"TrueFeel activation failed with status code: {response.StatusCode}", null);
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"Exception during TrueFeel license activation connection: {ex.Message}", ex);
            }

            // Every refusal, error status, unreadable body and caught exception (timeouts
            // included) ends here with false.
            return false;
        }

        /// <summary>Deactivates the stored TrueFeel license on the server and removes it from this PC.</summary>
        public async Task<bool> DeactivateAsync()
        {
            // Deactivation needs a stored key. It sends that key and the stored activation token,
            // which may be empty.
            var licenseData = ReadLicenseData();
            if (licenseData == null || string.IsNullOrWhiteSpace(licenseData.Key))
            {
                LogService.LogInfo("Deactivating nothing: no local TrueFeel license.");
                return false;
            }

            try
            {
                var requestData = new
                {
                    key = licenseData.Key,
                    token = licenseData.Token ?? string.Empty
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, "https://cysara.com/wp-json/privetro/v1/license/deactivate");
                request.Content = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");

                LogService.LogInfo($"Sending TrueFeel license deactivation request for key: {MaskLicenseKey(licenseData.Key)}");

                var response = await _httpClient.SendAsync(request);
                LogService.LogInfo($"TrueFeel license deactivation response status: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<LicenseResponse>(content);
                    string remoteErr = ExtractLicenseErrorText(result);
                    if (!string.IsNullOrWhiteSpace(remoteErr))
                    {
                        // Error text containing "token", "state" or "domain" is taken to mean the
                        // server no longer holds this activation. The local file is then removed
                        // and true is returned, so the device is not left with an activation that
                        // cannot be deactivated. Any other error text keeps the file.
                        if (IsTrueFeelTokenMismatchMessage(remoteErr))
                        {
                            LogService.LogInfo($"Server no longer knows this activation ({MaskSecretsInText(remoteErr, licenseData.Key)}); removing the local TrueFeel license.");
                            ClearLocalLicense();
                            IsTrueFeelUnlocked = false;
                            return true;
                        }
                        LogService.LogError($"License deactivation failed (server error): {MaskSecretsInText(remoteErr, licenseData.Key)}", null);
                        return false;
                    }
                    // Only Success == true clears the license. A 2xx response without it, a
                    // non-2xx status or an exception returns false and leaves the file in place.
                    if (result != null && result.Success == true)
                    {
                        ClearLocalLicense();

                        IsTrueFeelUnlocked = false;

                        LogService.LogInfo("TrueFeel license deactivated successfully on the local PC and server.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"Exception during server TrueFeel license deactivation connection: {ex.Message}", ex);
            }

            return false;
        }

        /// <summary>
        /// Sent in every request and included in every signed canonical string. Changing it would
        /// make existing stored signatures fail verification.
        /// </summary>
        private const int LegacyPriveTroV3Version = 30493;
        /// <summary>
        /// Set only by ValidateExistingLicense, when the stored file has no signature, and read
        /// once in the constructor.
        /// </summary>
        private bool _needsSigningMigration;

        /// <summary>
        /// Checks run in a fixed order: signature (an unsigned file passes this stage and is marked
        /// for migration), then machine identity, then expiry. Any failure, missing file,
        /// unreadable file or exception returns false.
        /// </summary>
        private bool ValidateExistingLicense()
        {
            if (!File.Exists(LicenseFilePath)) return false;

            try
            {
                var data = ReadLicenseData();
                if (data != null)
                {
                    bool isValid = false;
                    if (!string.IsNullOrEmpty(data.Signature))
                    {
                        // The canonical string joins key, machine id, expiry and version, so a
                        // change to any of those stored fields breaks verification.
                        isValid = LicenseSigning.Verify(LicenseSigning.BuildCanonical(data.Key, data.MachineId, data.Expires, LegacyPriveTroV3Version), data.Signature);
                        if (!isValid)
                        {
                            // Retries with the whitespace-stripped key. If the signature was
                            // issued for "ABCD1234" but the file holds "ABCD 1234", this check
                            // passes and the file is rewritten with the stripped key, so the retry
                            // is not needed next time.
                            string removedChars = NormalizeLicenseKeyForTransport(data.Key);
                            if (!string.Equals(removedChars, data.Key, StringComparison.Ordinal))
                            {
                                if (LicenseSigning.Verify(LicenseSigning.BuildCanonical(removedChars, data.MachineId, data.Expires, LegacyPriveTroV3Version), data.Signature))
                                {
                                    isValid = true;
                                    // Auto-heal the local file permanently if it matches the removed-char version
                                    SaveLicenseData(removedChars, data.Expires, data.Email, data.Token, data.Signature, data.MachineId);
                                    data.Key = removedChars;
                                    LogService.LogInfo("Auto-healed TrueFeel key format in local storage (whitespace removed).");
                                }
                            }
                        }

                        if (!isValid)
                        {
                            LogService.LogError("Stored TrueFeel license signature verification failed. The cached licence may be forged or corrupted.", null);
                            return false;
                        }
                    }
                    else
                    {
                        _needsSigningMigration = true;
                        LogService.LogInfo("Stored TrueFeel licence has no signature. It can still unlock and will be migrated to a signed licence when a server connection succeeds.");
                    }

                    // Machine identity check: reject stolen files / other PCs
                    if (!MachineIdentity.Matches(data.MachineId, isValid))
                    {
                        // Reached when MachineIdentity.Matches rejects the stored id. isValid is
                        // passed to it: false for unsigned files and true for verified ones.
                        LogService.LogInfo($"TrueFeel local license is for a different PC (stored '{data.MachineId}')! Please re-activate.");
                        return false;
                    }

                    // Application-layer expiry check (server should gate this on activate, but belt-and-braces)
                    if (!string.IsNullOrWhiteSpace(data.Expires))
                    {
                        // Parse without DateTimeStyles.AdjustToLocal: `expires` is a UTC instant,
                        // so re-adjusting to local time flips a few hours either way depending on
                        // fuso. DateTimeKind.Utc preserved lets the comparison against UtcNow
                        // behave deterministically worldwide.
                        if (DateTime.TryParse(data.Expires, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expUtc))
                        {
                            // An expiry without an offset is read as UTC, and one with an offset
                            // is converted to UTC, so both compare directly against UtcNow.
                            if (expUtc < DateTime.UtcNow)
                            {
                                LogService.LogInfo($"TrueFeel license expired on {data.Expires} – feature will be locked until re-activated.");
                                return false;
                            }
                        }
                        else
                        {
                            // An expiry that cannot be parsed locks the feature, while an empty
                            // expiry skips the check and never expires.
                            LogService.LogError($"TrueFeel license has unparseable expiry '{data.Expires}' – treating as expired.", null);
                            return false;
                        }
                    }

                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogService.LogError($"Local file validation error license TrueFeel: {ex.Message}", ex);
            }
            return false;
        }

        /// <summary>
        /// Grava a licença TrueFeel cifrada com Windows DPAPI (escopo da máquina), junto com a identidade
        /// estável do dispositivo.
        /// </summary>
        private void SaveLicenseData(string key, string expires, string email, string token, string signature = "", string? machineId = null)
        {
            // When no machine id is given, a fresh stable id is computed; callers that rewrite an
            // existing file pass the stored id. Null arguments are stored as empty strings.
            machineId = machineId ?? MachineIdentity.GetStableId();
            var licenseData = new
            {
                Key = key ?? string.Empty,
                Expires = expires ?? string.Empty,
                Email = email ?? string.Empty,
                MachineId = machineId,
                Token = token ?? string.Empty,
                Signature = signature ?? string.Empty
            };

            string jsonData = JsonConvert.SerializeObject(licenseData);
            byte[] bytes = Encoding.UTF8.GetBytes(jsonData);

            try
            {
                // LocalMachine scope lets any account on this machine decrypt the file, while a
                // copy taken to another machine fails to decrypt and ReadLicenseData returns null.
                // Write or encryption errors are only logged; the caller is not told.
                byte[] enc = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                File.WriteAllBytes(LicenseFilePath, enc);
            }
            catch (Exception ex)
            {
                LogService.LogError($"Failure saving TrueFeel license protected by DPAPI: {ex.Message}", ex);
            }
        }

        /// <summary>Removes the local license file.</summary>
        private void ClearLocalLicense()
        {
            try
            {
                // Purges by file name through AppPaths.PurgeDataFile. Errors are logged and not
                // rethrown, so callers still report success.
                AppPaths.PurgeDataFile(Path.GetFileName(LicenseFilePath));
            }
            catch (Exception ex)
            {
                LogService.LogError($"Could not purge local TrueFeel license files: {ex.Message}", ex);
            }
        }

        /// <summary>This method reads and decrypts the license data from the local file protected by DPAPI</summary>
        private StoredLicense? ReadLicenseData()
        {
            // Returns null for a missing file, a decryption failure, empty text, text not starting
            // with '{', a deserialization error or an empty Key. The outer catch means it never
            // throws, so callers cannot tell a missing file from a damaged one.
            if (!File.Exists(LicenseFilePath)) return null;

            try
            {
                byte[] encData = File.ReadAllBytes(LicenseFilePath);
                string jsonText;
                try
                {
                    byte[] decBytes = System.Security.Cryptography.ProtectedData.Unprotect(encData, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    jsonText = Encoding.UTF8.GetString(decBytes);
                }
                catch (System.Security.Cryptography.CryptographicException ex )
                {
                    LogService.LogError($"Could not unprotect license (migrating to new DPAPI scope): {ex.Message}", null);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(jsonText)) return null;

                // Only text that starts with '{' after leading whitespace is parsed; anything else
                // is treated as no license.
                if (jsonText.TrimStart().StartsWith("{"))
                {
                    try
                    {
                        var data = JsonConvert.DeserializeObject<StoredLicense>(jsonText);
                        if (data != null && !string.IsNullOrEmpty(data.Key)) return data;
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError($"Deserialization error license: {ex.Message}", ex);
                    }

                    return null;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// char.IsWhiteSpace also removes tabs, line breaks and non-breaking spaces, while dashes
        /// and every other character are kept. Null or empty input returns an empty string.
        /// </summary>
        private static string NormalizeLicenseKeyForTransport(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;

            // Remove all whitespace characters to make copy-paste robust.
            return new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>Masks the license key for logging safety (prevents leaks in logs)</summary>
        private static string MaskLicenseKey(string key)
        {
            // For example, "ABCD-1234" becomes "ABCD****". Keys of four characters or fewer are
            // fully hidden.
            if (string.IsNullOrEmpty(key)) return "EMPTY";
            if (key.Length <= 4) return "****";
            return key.Substring(0, 4) + "****";
        }

        private static bool IsTrueFeelMaxActivationsMessage(string? m)
        {
            if (string.IsNullOrEmpty(m)) return false;
            var ml = m.ToLowerInvariant();
            // Needs both a limit word and an activation word or '#'. For example, "Maximum
            // activations reached" matches, but "Key not found" does not.
            return (ml.Contains("maximum") || ml.Contains("maxim") || ml.Contains("activation limit") || ml.Contains("limite"))
                   && (ml.Contains("activ") || ml.Contains("#"));
        }

        /// <summary>Detects server errors saying the stored activation token is no longer recognised.</summary>
        private static bool IsTrueFeelTokenMismatchMessage(string? m)
        {
            if (string.IsNullOrEmpty(m)) return false;
            var ml = m.ToLowerInvariant();
            // Plain substring checks on lowercased text, so "Invalid token" matches, and so does
            // any message containing "state" or "domain".
            return ml.Contains("token") || ml.Contains("state") || ml.Contains("domain");
        }

        /// <summary>Substitui a chave e o token por máscara nos logs (quando presentes).</summary>
        private static string MaskSecretsInText(string message, params string?[] secrets)
        {
            // Null secrets and secrets of four characters or fewer are skipped. string.Replace is
            // ordinal and case-sensitive, so a secret echoed in a different case stays unmasked.
            if (string.IsNullOrEmpty(message)) return string.Empty;
            var t = message;
            foreach (var s in secrets)
            {
                if (!string.IsNullOrEmpty(s) && s.Length > 4)
                    t = t.Replace(s, MaskLicenseKey(s));
            }

            return t;
        }

        /// <summary>Masks an e-mail address for logs: first two characters of the user part plus the domain.</summary>
        private static string MaskEmail(string email)
        {
            // A user part "abcdef" becomes "ab****", and the domain from '@' onward is kept. A
            // user part of two characters or fewer becomes "****" plus the domain, and text with
            // no '@', or starting with '@', becomes "****".
            if (string.IsNullOrEmpty(email)) return "EMPTY";
            int atIndex = email.IndexOf('@');
            if (atIndex <= 0) return "****";
            string user = email.Substring(0, atIndex);
            string domain = email.Substring(atIndex);
            if (user.Length <= 2) return $"****{domain}";
            return $"{user.Substring(0, 2)}****{domain}";
        }

        /// <summary>Extracts the activation token issued by the server, used later for deactivation.</summary>
        private static string ExtractActivationToken(JToken? activationDataToken)
        {
            // An object yields its "token" value, and an array yields the first element's "token".
            // Any other JSON type, or a missing token, yields an empty string.
            if (activationDataToken is null || activationDataToken.Type == JTokenType.Null) return string.Empty;
            if (activationDataToken.Type == JTokenType.Object)
                return (activationDataToken["token"])?.ToString() ?? string.Empty;
            if (activationDataToken.Type == JTokenType.Array)
                return activationDataToken.First?["token"]?.ToString() ?? string.Empty;
            return string.Empty;
        }

        private static string ExtractLicenseErrorText(LicenseResponse? result)
        {
            // Returns empty for a null result, null Data, or null or empty Errors. Null arrays and
            // blank messages are dropped and the rest are joined with single spaces, so
            // {"a":["Invalid"],"b":["Expired"]} gives "Invalid Expired".
            if (result?.Data?.Errors is not { Count: > 0 }) return string.Empty;
            var parts = result.Data.Errors.SelectMany(kv => kv.Value ?? Array.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToArray();
            return parts.Length == 0 ? string.Empty : string.Join(" ", parts);
        }

        private static bool IsActivationOkForClient(JToken? status)
        {
            // Among integer statuses only 2 counts as active. Any other type is converted to text,
            // trimmed and lowercased, so "Active" or " activated " pass, while a boolean true
            // becomes "true" and fails.
            if (status is null || status.Type == JTokenType.Null) return false;

            if (status.Type == JTokenType.Integer)
                return status.Value<int>() == 2;

            string statusText = status.ToString().Trim().ToLowerInvariant();

            return statusText == "active" || statusText == "activated";
        }
    }
}
