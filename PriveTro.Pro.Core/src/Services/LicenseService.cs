using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriveTro.Pro.Core.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Linq;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// Licensing client.
    /// Validates keys against the server, stores registration data,
    /// and exposes entitlement / stable machine ID for the rest of the app.
    /// </summary>
    public class LicenseService : ILicenseState
    {
        private readonly AppConfig _appConfig;
        private readonly ConfigService _configService;
        /// <summary>
        /// Base URL of the license API.
        /// </summary>
        private const string ApiBaseUrl = "https://cysara.com/wp-json/privetro/v1/license";

        private const int ProductId = 0;
        private const bool EnforceServerSignedActivation = false;

        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // DPAPI-backed license storage (machine scope), so the stored key / machine ID / signature
        // can only be decrypted on this machine and cannot be edited as plain text.
        private static readonly string LicenseFilePath = AppPaths.ResolveDataFile("license.dat");

        private bool _needsInitialServerRefresh;

        public bool IsProVersion { get; private set; }

        public string CurrentMachineId => MachineIdentity.GetStableId();

        /// <summary>The stored license key, or null when none is registered on this machine.</summary>
        public string CurrentLicenseKey
        {
            get
            {
                try { return LoadStoredLicense()?.Key; }
                catch { return null; }
            }
        }

        /// <summary>
        /// True when the most recent ActivateAsync failure was the server's
        /// "Maximum activation limit reached" rejection rather than any other error. Lets
        /// the UI show a specific explanation + "Deactivate on another machine" action
        /// instead of a raw server message, and lets startup decide not to retry.
        /// Reset at the start of every new activation attempt.
        /// </summary>
        public bool LastActivationFailureWasMaxActivations { get; private set; }

        public LicenseService(AppConfig appConfig, ConfigService configService)
        {
            _appConfig = appConfig;
            _configService = configService;
            // CheckLicenseStatus sets _needsInitialServerRefresh as a side effect, so it must run
            // before the check below reads that flag.
            IsProVersion = CheckLicenseStatus();

            // A stored licence without a signature is refreshed against the server.
            // Runs on a background task so the constructing thread is not blocked by the
            // network request.
            if (IsProVersion && _needsInitialServerRefresh)
            {
                // The refresh runs without being awaited and catches its own exceptions. It only
                // rewrites the stored file and never changes IsProVersion, so a newly signed
                // record takes effect at the next CheckLicenseStatus.
                _ = Task.Run(() => CheckLicenseStatusFromServer());
            }
        }

        /// <summary>
        /// Asks the server for a signed copy of an unsigned stored registration and, when its
        /// signature verifies, stores it.
        /// </summary>
        private async Task CheckLicenseStatusFromServer()
        {
            try
            {
                var stored = LoadStoredLicense();
                if (stored == null || string.IsNullOrEmpty(stored.Key))
                {
                    return;
                }

                if (!string.IsNullOrEmpty(stored.Signature))
                {
                    return;
                }

                // The status request needs the activation token. Legacy pipe records with only
                // four fields load with an empty token and stop here.
                if (string.IsNullOrEmpty(stored.Token))
                {
                    LogService.LogInfo("License refresh skipped: no activation token stored.");
                    return;
                }

                var url = $"{ApiBaseUrl}/status";
                var requestBody = new Dictionary<string, object>
                {
                    { "license_key", stored.Key },
                    { "activation_token", stored.Token },
                    { "machine_id", stored.MachineId },
                    { "product_id", ProductId }
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = CreateJsonContent(requestBody);

                var response = await _http.SendAsync(request);
                // On any non-success status the unsigned record is kept, so the local registration
                // stays in force.
                if (!response.IsSuccessStatusCode)
                {
                    LogService.LogInfo($"License refresh: server returned HTTP {(int)response.StatusCode}; keeping stored registration.");
                    return;
                }

                var content = await response.Content.ReadAsStringAsync();
                var signed = JsonConvert.DeserializeObject<LicenseResponse>(content)?.SignedLicense;
                if (signed == null || string.IsNullOrEmpty(signed.Signature))
                {
                    LogService.LogInfo("License refresh: server sent no signed license.");
                    return;
                }

                // The canonical text is rebuilt from the stored key and machine id rather than
                // from the server's block, so a signature only verifies when it covers this exact
                // registration. The last argument is 0 here and in CheckLicenseStatus, and both
                // must build the same canonical text or a stored signature stops verifying.
                if (!LicenseSigning.Verify(
                        LicenseSigning.BuildCanonical(stored.Key, stored.MachineId, signed.Expires ?? "", 0),
                        signed.Signature))
                {
                    LogService.LogError("License refresh: signature from server failed verification.", null);
                    return;
                }

                // The stored machine id is passed on so the record keeps the id the signature was
                // checked against. Leaving it to default to the current stable id would make
                // CheckLicenseStatus build a different canonical text if the two ids differ.
                StoreLicenseData(stored.Key, signed.Expires ?? "", stored.Email, stored.Token, signed.Signature, stored.MachineId);
                LogService.LogInfo("License refresh: stored server-signed license.");
            }
            catch (Exception ex)
            {
                LogService.LogError("License refresh error: " + ex.Message, null);
            }
        }

        public async Task<bool> ActivateAsync(string licenseKey)
        {
            // Remove every whitespace character from the key before it goes anywhere. A key
            // copied from a wrapped line can carry separators that would never match
            // on the server.
            licenseKey = SanitizeLicenseKey(licenseKey);
            LogService.LogInfo("License activation with key: " + MaskForLog(licenseKey));
            // This is reset before the early return below, so a refusal for a different key never
            // reports a stale activation-limit failure.
            LastActivationFailureWasMaxActivations = false;

            // A registration that is already pinned to a different key must be deactivated
            // first.
            var existingOnThisPc = LoadStoredLicense();
            // The stored key is sanitized before comparing because records written before
            // sanitizing can still hold whitespace. The comparison ignores case. Re-activating the
            // key already stored is allowed and goes to the server again.
            if (existingOnThisPc != null
                && !string.Equals(SanitizeLicenseKey(existingOnThisPc.Key), licenseKey, StringComparison.OrdinalIgnoreCase))
            {
                LogService.LogError("Activation refused: a different license key (" +
                                    MaskForLog(existingOnThisPc.Key) + ") is already registered on this machine — deactivate it first. Requested: " +
                                    MaskForLog(licenseKey), null);
                return false;
            }

            try
            {
                var url = $"{ApiBaseUrl}/activate";
                var requestBody = new Dictionary<string, object>
                {
                    { "license_key", licenseKey },
                    { "machine_id", MachineIdentity.GetStableId() }
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = CreateJsonContent(requestBody);

                LogService.LogInfo("Sending activation request for key " + MaskForLog(licenseKey));
                var response = await _http.SendAsync(request);
                LogService.LogInfo($"Activation response: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<LicenseResponse>(content);

                    if (result != null)
                    {
                        // Check for server-reported errors before any validity decision, so a
                        // rejection can never fall through into the "valid" branch below.
                        var errorMessage = ExtractErrorMessage(result);
                        if (!string.IsNullOrWhiteSpace(errorMessage))
                        {
                            // The flag is only set from the errors block here or from the message
                            // check below. Every other failure path leaves it false.
                            LastActivationFailureWasMaxActivations = IsMaxActivationsError(errorMessage);
                            LogService.LogError("Activation rejected by server: " + MaskTokenForLog(errorMessage, licenseKey), null);
                            return false;
                        }

                        // Also catch an activation-limit rejection carried only in the message.
                        if (!string.IsNullOrEmpty(result.Message) && IsMaxActivationsError(result.Message))
                        {
                            LastActivationFailureWasMaxActivations = true;
                            LogService.LogError("Activation rejected by server: " + result.Message, null);
                            return false;
                        }

                        // Any one of these four signals counts as active. Server rejections have
                        // already returned above, so they cannot reach this point.
                        bool signalsActive = result.Valid == true
                                             || result.Success == true
                                             || (result.Data?.Valid == true)
                                             || IsActiveStatusSignal(result.Data?.Status);

                        // Expiry precedence is top-level expires, then expires_at, then
                        // data.expires_at. An empty string means no expiry.
                        string expiry = result.Expires ?? result.ExpiresAt ?? result.Data?.ExpiresAt ?? "";
                        string email = result.CustomerEmail ?? result.Email ?? "";

                        LogService.LogInfo($"License response: valid={signalsActive}, expires={expiry}, email={MaskEmail(email)}");

                        if (signalsActive)
                        {
                            // The token is kept for the later status refresh and for deactivation.
                            // It is empty when activation_data has no usable token.
                            var activationToken = ExtractActivationToken(result.Data?.ActivationData);
                            string signature = "";
                            // Prefer the server-signed expiry so the stored signature matches.
                            if (result.SignedLicense != null && !string.IsNullOrEmpty(result.SignedLicense.Signature))
                            {
                                signature = result.SignedLicense.Signature;
                                // The signed expiry replaces the one from the response because
                                // CheckLicenseStatus verifies against the stored Expires value.
                                // Storing any other expiry would make the signature fail at the
                                // next start.
                                expiry = result.SignedLicense.Expires ?? expiry;
                            }
                            // No machine id is passed, so the record takes the current stable id.
                            // That is the same id sent in the request above.
                            StoreLicenseData(licenseKey, expiry, email, activationToken, signature);
                            IsProVersion = true;
                            LogService.LogInfo("License activated successfully" +
                                (signature.Length > 0 ? " (server-signed)" : " (no signature)") + ".");
                            return true;
                        }
                        else
                        {
                            LogService.LogInfo("License activation failed: " + (result.Message ?? "no message"));
                        }
                    }
                    else
                    {
                        LogService.LogError("License activation failed: empty response", null);
                    }
                }
                else
                {
                    LogService.LogError($"License activation failed: HTTP {response.StatusCode}", null);
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("License activation error: " + ex.Message, ex);
            }

            return false;
        }

        public async Task<bool> DeactivateAsync()
        {
            try
            {
                // The stored key and token identify the seat to release.
                var stored = LoadStoredLicense();
                if (stored == null || string.IsNullOrWhiteSpace(stored.Key))
                {
                    LogService.LogInfo("No stored license key — local activation cleared only.");
                    return false;
                }

                var url = $"{ApiBaseUrl}/deactivate";
                var requestBody = new Dictionary<string, object>
                {
                    { "license_key", stored.Key },
                    { "token", stored.Token ?? string.Empty }
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = CreateJsonContent(requestBody);

                LogService.LogInfo("Sending deactivation request for key " + MaskForLog(stored.Key));
                var response = await _http.SendAsync(request);
                LogService.LogInfo($"Deactivation response: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<LicenseResponse>(content);

                    // Only treat the deactivation as complete when the body actually reports
                    // success and carries no error payload — otherwise we would wipe the local
                    // license while the server-side seat was NOT released, stranding the key.
                    var errorMessage = ExtractErrorMessage(result);
                    if (!string.IsNullOrWhiteSpace(errorMessage))
                    {
                        // An "already released" reply clears the local record just like a success.
                        // Any other error keeps the local license so the key is not stranded.
                        if (IsAlreadyDeactivatedMessage(errorMessage))
                        {
                            // Idempotent: the seat is already released server-side. Treat as success.
                            LogService.LogInfo("License was already deactivated on the server: " + MaskTokenForLog(errorMessage, stored.Key) + " — clearing local license.");
                            ClearLicenseData();
                            IsProVersion = false;
                            return true;
                        }

                        LogService.LogError("Deactivation rejected by server: " + MaskTokenForLog(errorMessage, stored.Key), null);
                        return false;
                    }

                    // A 2xx body that does not report success=true leaves the local record
                    // untouched and returns false.
                    if (result?.Success == true)
                    {
                        ClearLicenseData();
                        IsProVersion = false;
                        LogService.LogInfo("License deactivated successfully.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("License deactivation error: " + ex.Message, ex);
            }

            return false;
        }

        private bool CheckLicenseStatus()
        {
            // With no file there is no registration and no refresh is flagged.
            if (!File.Exists(LicenseFilePath))
            {
                return false;
            }

            try
            {
                var storedLicense = LoadStoredLicense();
                if (storedLicense == null)
                {
                    return false;
                }

                // A signature may have been computed against the original key text while the
                // stored key differs from its sanitized form. Accept a signature made over
                // either the exact stored key or its sanitized form, and self-heal the stored
                // record to the sanitized form.
                bool signatureOk = false;
                if (!string.IsNullOrEmpty(storedLicense.Signature))
                {
                    signatureOk = LicenseSigning.Verify(
                        LicenseSigning.BuildCanonical(storedLicense.Key, storedLicense.MachineId, storedLicense.Expires, 0),
                        storedLicense.Signature);
                    // The second attempt uses the sanitized key. It is only tried when sanitizing
                    // actually changed the stored text.
                    if (!signatureOk)
                    {
                        var sanitizedKey = SanitizeLicenseKey(storedLicense.Key);
                        if (!string.Equals(sanitizedKey, storedLicense.Key, StringComparison.Ordinal)
                            && LicenseSigning.Verify(
                                LicenseSigning.BuildCanonical(sanitizedKey, storedLicense.MachineId, storedLicense.Expires, 0),
                                storedLicense.Signature))
                        {
                            signatureOk = true;
                            // Heal in place so subsequent reads keep matching.
                            StoreLicenseData(sanitizedKey, storedLicense.Expires, storedLicense.Email, storedLicense.Token, storedLicense.Signature, storedLicense.MachineId);
                            // This keeps the in-memory record in step with what was just written.
                            storedLicense.Key = sanitizedKey;
                            LogService.LogInfo("License: healed stored key to its sanitized form (whitespace stripped).");
                        }
                    }
                    if (!signatureOk)
                    {
                        LogService.LogError("License signature verification failed — registration treated as invalid.", null);
                        return false;
                    }
                }
                else
                {
                    // Migration path: registration record written by an older version that didn't sign.
                    // Will be re-validated with the server at startup.
                    _needsInitialServerRefresh = true;
                    LogService.LogInfo("License: no signature on stored record — flagging for server refresh.");
                }

                if (!MachineIdentity.Matches(storedLicense.MachineId, signatureOk))
                {
                    LogService.LogInfo($"License machine ID mismatch. Expected: {storedLicense.MachineId}");
                    return false;
                }

                // Expiration always honoured against the most recent server-supplied value.
                // For server-signed licenses this value was already part of the signed payload.
                if (!string.IsNullOrWhiteSpace(storedLicense.Expires))
                {
                    // The value is parsed with the invariant culture and treated as UTC when it
                    // has no offset. A date-only value therefore means midnight UTC at the start
                    // of that day, so the license stops at the start of the listed day rather than
                    // its end.
                    if (DateTime.TryParse(storedLicense.Expires, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out var expirationDate))
                    {
                        if (expirationDate < DateTime.UtcNow)
                        {
                            LogService.LogInfo($"License expired on {storedLicense.Expires}");
                            return false;
                        }
                    }
                    else
                    {
                        // An expiry that cannot be parsed invalidates the registration instead of
                        // being ignored.
                        LogService.LogError($"Invalid expiration format: {storedLicense.Expires}", null);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError("License validation error: " + ex.Message, ex);
            }

            return false;
        }

        private void StoreLicenseData(string licenseKey, string expires, string email, string token, string signature = "", string machineId = null)
        {
            // machineId is the machine id the signature was computed against; it falls
            // back to the local machine id when absent.
            machineId ??= MachineIdentity.GetStableId();
            // Null arguments are stored as empty strings, so loaded fields are never null for
            // records written here.
            var record = new StoredLicenseRecord
            {
                Key = licenseKey ?? string.Empty,
                Expires = expires ?? string.Empty,
                Email = email ?? string.Empty,
                MachineId = machineId,
                Token = token ?? string.Empty,
                Signature = signature ?? string.Empty
            };

            var json = JsonConvert.SerializeObject(record);
            var plaintext = Encoding.UTF8.GetBytes(json);
            try
            {
                // DPAPI machine scope: the ciphertext is tied to this machine.
                var ciphertext = ProtectedData.Protect(plaintext, null, DataProtectionScope.LocalMachine);
                // The whole file is overwritten. A failure is only logged and callers are not
                // told, so the current session keeps whatever state they set.
                File.WriteAllBytes(LicenseFilePath, ciphertext);
            }
            catch (Exception ex)
            {
                LogService.LogError("Failed to persist license (DPAPI): " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Deletes the stored registration file.
        /// </summary>
        private void ClearLicenseData()
        {
            try
            {
                AppPaths.PurgeDataFile(Path.GetFileName(LicenseFilePath));
            }
            catch (Exception ex)
            {
                LogService.LogError("Failed to delete license file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads and decrypts the stored registration record; null when absent or unreadable.
        /// </summary>
        private StoredLicenseRecord LoadStoredLicense()
        {
            if (!File.Exists(LicenseFilePath))
            {
                return null;
            }

            try
            {
                var ciphertext = File.ReadAllBytes(LicenseFilePath);
                string raw;

                try
                {
                    // Protect and Unprotect must use the same scope and the same (null) entropy,
                    // or every stored record becomes unreadable.
                    var plaintext = ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.LocalMachine);
                    raw = Encoding.UTF8.GetString(plaintext);
                }
                catch (CryptographicException ex)
                {
                    LogService.LogError("License DPAPI decryption failed: " + ex.Message, null);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(raw))
                {
                    return null;
                }

                // Records written by StoreLicenseData are JSON. Anything else is read as the
                // legacy pipe format.
                if (raw.TrimStart().StartsWith("{"))
                {
                    try
                    {
                        var json = JsonConvert.DeserializeObject<StoredLicenseRecord>(raw);
                        // A JSON record with an empty key counts as no registration.
                        if (json != null && !string.IsNullOrEmpty(json.Key))
                        {
                            return json;
                        }
                        return null;
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError("License JSON parse error: " + ex.Message, ex);
                        return null;
                    }
                }

                // Legacy pipe-delimited format.
                var parts = raw.Split('|');
                if (parts.Length < 4)
                {
                    return null;
                }

                return new StoredLicenseRecord
                {
                    Key = parts[0],
                    Expires = parts[1],
                    Email = parts[2],
                    MachineId = parts[3],
                    Token = parts.Length >= 5 ? parts[4] : string.Empty
                };
            }
            catch
            {
                return null;
            }
        }

        #region Helpers

        /// <summary>
        /// Removes every whitespace character from a license key. Keys copied across a
        /// line wrap can carry separators that break server-side matching.
        /// </summary>
        private static string SanitizeLicenseKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // For example, a key typed as "AB CD" followed by a line break and "EF" becomes
            // "ABCDEF". Null gives an empty string.
            return new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        private static string MaskForLog(string value)
        {
            if (string.IsNullOrEmpty(value)) return "(empty)";
            // For example, "ABCDEFGH" becomes "ABCD****". Values of four characters or fewer are
            // fully masked.
            if (value.Length <= 4) return "****";
            return value.Substring(0, 4) + "****";
        }

        private static StringContent CreateJsonContent(object obj)
        {
            return new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// True for the server reply to a request to drop a seat that's already been
        /// dropped, so a repeat deactivation still clears the local registration.
        /// </summary>
        private static bool IsAlreadyDeactivatedMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            var lower = message.ToLowerInvariant();
            // These are substring matches, so a phrase inside a longer server message still
            // counts.
            return lower.Contains("already deactivated")
                || lower.Contains("not activated")
                || lower.Contains("no active");
        }

        /// <summary>
        /// Replaces each given secret inside a message with its masked form before the
        /// message is logged.
        /// </summary>
        private static string MaskTokenForLog(string message, params string[] secrets)
        {
            if (string.IsNullOrEmpty(message)) return string.Empty;

            var output = message;

            if (secrets != null)
            {
                foreach (var secret in secrets)
                {
                    // Secrets of four characters or fewer are left unchanged in the message.
                    if (string.IsNullOrEmpty(secret) || secret.Length <= 4) continue;
                    output = output.Replace(secret, MaskForLog(secret));
                }
            }

            return output;
        }

        /// <summary>
        /// Masks an email local-part for logging: the first two characters of the local
        /// part followed by <c>****</c>, with the domain kept intact so support can still tell
        /// which provider a customer signed up with.
        /// </summary>
        private static string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return "(empty)";

            int at = email.IndexOf('@');
            // With no '@', or with '@' as the first character, the whole value is masked.
            if (at <= 0) return "****";

            string local = email.Substring(0, at);
            string domain = email.Substring(at);
            // For example, a local part "abcdef" becomes "ab****", and the domain is appended from
            // the '@' onwards. A local part of two characters or fewer becomes "****".
            string shown = local.Length <= 2 ? MaskForLog(local) : local.Substring(0, 2) + "****";
            return shown + domain;
        }

        private static string ExtractActivationToken(Newtonsoft.Json.Linq.JToken activationDataToken)
        {
            if (activationDataToken == null || activationDataToken.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                return string.Empty;
            }

            if (activationDataToken.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                // Object form: {"token": ...}. Array form: the token comes from the first element
                // only. Any other shape gives an empty token.
                return activationDataToken["token"]?.ToString() ?? string.Empty;
            }

            if (activationDataToken.Type == Newtonsoft.Json.Linq.JTokenType.Array)
            {
                var firstItem = activationDataToken.First;
                return firstItem?["token"]?.ToString() ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Pulls the server's failure text out of the "errors" object. Empty when there are
        /// no real errors. This is what tells the customer they hit their activation limit.
        /// </summary>
        private static string ExtractErrorMessage(LicenseResponse result)
        {
            if (result?.Data?.Errors == null || result.Data.Errors.Count == 0)
            {
                return string.Empty;
            }

            // Messages from every error code are collected, null lists are skipped, and blank
            // entries are dropped.
            var messages = result.Data.Errors
                .SelectMany(kv => kv.Value ?? Array.Empty<string>())
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .ToArray();

            // Several messages are joined with "; " in dictionary enumeration order, so the
            // keyword checks run on the combined text.
            return messages.Length > 0 ? string.Join("; ", messages) : string.Empty;
        }

        private static bool IsActiveStatusSignal(Newtonsoft.Json.Linq.JToken statusToken)
        {
            if (statusToken == null || statusToken.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                return false;
            }

            // A numeric status counts as active only when it is 2.
            if (statusToken.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
            {
                // Only an integer 2 counts as active. A string "2" falls through to the text check
                // below and is not accepted.
                return statusToken.Value<int>() == 2;
            }

            var normalized = statusToken.ToString().Trim().ToLowerInvariant();
            // Text values are trimmed and compared without regard to case.
            return normalized == "active" || normalized == "authenticated";
        }

        /// <summary>
        /// True when the server's rejection text reads as the activation-limit case.
        /// </summary>
        private static bool IsMaxActivationsError(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;

            var lower = message.ToLowerInvariant();
            // The text needs both a limit-style word and an activation or device word. For
            // example, "Maximum activation limit reached" matches, while a message that only says
            // "limit" does not. "activat" covers activate, activated and activation.
            return (lower.Contains("maximum")
                    || lower.Contains("limit")
                    || lower.Contains("already activated")
                    || lower.Contains("linked to another"))
                   && (lower.Contains("activat")
                       || lower.Contains("device"));
        }

        private class StoredLicenseRecord
        {
            /// <summary>
            /// The defaults keep fields non-null when the stored JSON omits them.
            /// </summary>
            public string Key { get; set; } = string.Empty;
            public string Expires { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public string MachineId { get; set; } = string.Empty;
            public string Token { get; set; } = string.Empty;
            public string Signature { get; set; } = string.Empty;
        }

        /// <summary>
        /// JSON shape returned by the license server: success/valid/expires/customer_email
        /// plus a `data` block carrying activation_data.
        /// </summary>
        public class LicenseResponse
        {
            public bool? Valid { get; set; }
            public bool? Success { get; set; }
            public string Expires { get; set; }
            public string ExpiresAt { get; set; }
            public string CustomerEmail { get; set; }
            public string Email { get; set; }
            public LicenseData Data { get; set; }
            public string Message { get; set; }
            public int? Code { get; set; }

            /// <summary>
            /// Server-signed license block. Null when the server doesn't send it.
            /// </summary>
            [JsonProperty(PropertyName = "privetro_license")]
            public SignedLicenseBlock SignedLicense { get; set; }
        }

        public class SignedLicenseBlock
        {
            [JsonProperty(PropertyName = "machine_id")]
            public string MachineId { get; set; }

            [JsonProperty(PropertyName = "expires")]
            public string Expires { get; set; }

            [JsonProperty(PropertyName = "product")]
            public int? Product { get; set; }

            [JsonProperty(PropertyName = "signature")]
            public string Signature { get; set; }
        }

        public class LicenseData
        {
            public bool? Valid { get; set; }
            public Newtonsoft.Json.Linq.JToken Status { get; set; }
            public string ExpiresAt { get; set; }
            public Newtonsoft.Json.Linq.JToken ActivationData { get; set; }
            // Rejection text keyed by error code, e.g.
            // {"seat_limit_exceeded":["Maximum activation limit reached"]}.
            public System.Collections.Generic.Dictionary<string, string[]> Errors { get; set; }
        }
        #endregion
    }
}
