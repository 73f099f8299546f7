/*
 * Activates, deactivates and reloads a commercial license key against a remote HTTP endpoint, and
 * keeps the key, expiry, email, machine id, token and server signature in a JSON blob encrypted
 * with DPAPI for the current user. The constructor reloads that blob and checks it. When it
 * passes, the constructor starts a background validate call that may replace the stored expiry.
 * ActivateAsync posts the key and machine id and writes the blob only after the returned signature
 * verifies over key, device, expiry and product id. DeactivateAsync posts the stored key and token
 * and deletes the blob when the server agrees. The expiry is shared between the background refresh
 * and the UI-facing properties, and reads and writes of it go through a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriveTro.Pro.Core.Models;
using System.Security.Cryptography;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// Gère l'activation de licence commerciale via l'API WordPress.
    /// Persiste la clé (chiffrée DPAPI) dans commercial.dat.
    /// </summary>
    public class CommercialLicenseService
    {
        // API externe: endpoint de validation/activation/désactivation commerciale WordPress.
        private static readonly string DataFile = AppPaths.ResolveDataFile("commercial.dat");
        private const bool EnableActivationSignatureBypass = false;
        /// <summary>
        /// Sent with activate and validate requests and included in each canonical string passed to
        /// LicenseSigning.Verify, so a blob signed under another value would no longer match its
        /// canonical string.
        /// </summary>
        private const int ProductId = 30952;
        private const string ApiUrl = "https://licensing.example/wp-json/privetro/v1/license";
        /// <summary>
        /// One client with a 10-second timeout is shared by the validate, activate and deactivate
        /// calls; a timeout surfaces as an exception caught by the calling method's catch block.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Guards _expiresUtc through the ExpiresUtc property, since the background refresh can
        /// write it while UI code reads it.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Set from LoadStoredLicense in the constructor, set to true after a successful activation
        /// and to false after deactivation; the background refresh never changes it.
        /// </summary>
        private bool _hasLicense;
        /// <summary>
        /// Null means perpetual, both after parsing an empty expiry string and after deactivation.
        /// </summary>
        private DateTime? _expiresUtc;

        /// <summary>Date d'expiration de la licence (UTC), null = perpétuelle.</summary>
        public DateTime? ExpiresUtc
        {
            get { lock (_lock) { return _expiresUtc; } }
            private set { lock (_lock) { _expiresUtc = value; } }
        }

        /// <summary>True si une clé commerciale est présente sur cette machine.</summary>
        public bool HasLicense => _hasLicense;

        /// <summary>True si la licence commerciale existe ET n'est pas expirée.</summary>
        public bool IsCommercialActive
        {
            get
            {
                // Example: with a stored blob and an expiry one hour ahead, IsLicenseValid returns
                // true; with a null expiry it is always true.
                return _hasLicense && IsLicenseValid(ExpiresUtc, DateTime.UtcNow);
            }
        }

        /// <summary>True si une licence commerciale était détectée mais qu'elle a expiré.</summary>
        public bool IsExpired
        {
            get
            {
                // This and IsCommercialActive are exact opposites only while _hasLicense is true;
                // with no stored license both return false.
                return _hasLicense && !IsLicenseValid(ExpiresUtc, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Expose la nature du dernier échec d'activation pour l'UI:
        /// - true: la clé est déjà active sur le nombre maximal de machines
        /// - false: échec générique (clé invalide, réseau, autre erreur)
        /// </summary>
        public bool LastActivationFailureWasMaxActivations { get; private set; }

        /// <summary>True quand la clé appartient a un autre produit WooCommerce.</summary>
        public bool LastActivationFailureWasProductMismatch { get; private set; }

        /// <summary>True quand une autre clé commerciale est déjà active sur cette machine.</summary>
        public bool LastActivationFailureWasOtherKeyActive { get; private set; }

        /// <summary>
        /// Déclenché quand un rafraîchissement en arrière-plan vient de modifier
        /// ExpiresUtc. Permet à l'UI de rafraîchir le statut affiché.
        /// </summary>
        public event Action ExpiryRefreshed;

        /// <summary>
        /// Loading runs synchronously here, so the license state is known as soon as construction
        /// returns; only the server refresh is deferred.
        /// </summary>
        public CommercialLicenseService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };

            // Also sets ExpiresUtc as a side effect, and returns true for a verified but expired
            // license so the UI can show it as expired.
            _hasLicense = LoadStoredLicense();

            // Fire-and-forget: the task is not awaited, and ExpiryRefreshed, if raised, fires on a
            // thread-pool thread.
            if (_hasLicense)
                _ = System.Threading.Tasks.Task.Run(RefreshLicenseExpiryFromServerAsync);
        }

        // Normalise l'expiration en DateTime UTC (null pour perpétuelle).
        // Renvoie false si la date n'est pas lisible.
        internal static bool TryParseExpiry(string exp, out DateTime? parsedUtc)
        {
            parsedUtc = null;
            // An empty or whitespace expiry is a valid perpetual license, so this returns true
            // with parsedUtc left null.
            if (string.IsNullOrWhiteSpace(exp))
                return true;
            // A value with no offset is taken as UTC, and one with an offset is converted to UTC;
            // anything unparseable returns false with parsedUtc still null.
            if (DateTime.TryParse(exp,
                                      CultureInfo.InvariantCulture,
                                      DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                      out var dt))
            {
                parsedUtc = dt;
                return true;
            }
            return false;
        }

        // Décide si une licence avec (ExpiresUtc, now) reste active.
        //   - ExpiresUtc null = perpétuelle, toujours active.
        //   - ExpiresUtc future = active.
        //   - ExpiresUtc passée = expirée.
        internal static bool IsLicenseValid(DateTime? expiresUtc, DateTime now)
        {
            // The comparison is strict: at the exact expiry instant the license already counts as
            // expired.
            return expiresUtc == null || now < expiresUtc.Value;
        }

        // Rafraîchit ExpiresUtc depuis le serveur au démarrage, en arrière-plan.
        // La nouvelle expiration n'est écrite que si sa signature est valide.
        private async System.Threading.Tasks.Task RefreshLicenseExpiryFromServerAsync()
        {
            try
            {
                // Reuses the decrypted blob without re-verifying it; a blob with an empty token,
                // for instance one activated without activation data, makes this refresh a no-op.
                var stored = LoadStoredLicenseSecrets();
                if (stored == null || string.IsNullOrEmpty(stored.Token))
                    return;

                var requestData = new Dictionary<string, object>
                {
                    { "license_key", stored.Key },
                    { "token", stored.Token },
                    { "deviceId", stored.MachineId },
                    { "product_id", ProductId }
                };

                using var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{ApiUrl}/validate");
                request.Content = new StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(requestData),
                    Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request);
                // Any non-success status keeps the local expiry, so server outages never shorten
                // or remove a license.
                if (!response.IsSuccessStatusCode)
                {
                    LogService.LogInfo(
                        $"[COMMERCIAL] refresh ignore: HTTP {(int)response.StatusCode} - expiration locale conservee");
                    return;
                }

                var content = await response.Content.ReadAsStringAsync();
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseResponse>(content);

                var signed = result?.SignedLicense;
                // A response without a signed block leaves the stored blob untouched, even if
                // other fields report a different expiry.
                if (signed == null || string.IsNullOrEmpty(signed.Signature))
                    return;

                string freshExp = signed.Expires ?? string.Empty;
                // Ordinal string comparison against the stored text: an unchanged expiry,
                // including both empty for perpetual, causes no write and no event.
                if (string.Equals(freshExp, stored.Expires, StringComparison.Ordinal))
                    return;

                // Vérifier la signature de la nouvelle expiration avant d'écrire le fichier chiffré.
                if (!LicenseSigning.Verify(
                        LicenseSigning.BuildCanonical(stored.Key, stored.MachineId, freshExp, ProductId),
                        signed.Signature) ||
                    !TryParseExpiry(freshExp, out DateTime? prolongedExpiresUtc))
                {
                    // Reached when the signature over the stored key, stored machine id, new
                    // expiry and product id fails, or when the new expiry cannot be parsed;
                    // parsing is only tried after the signature check passes.
                    LogService.LogError(
                        "[COMMERCIAL] prolongation server rejetée: signature invalide ou expiry malformée",
                        null);
                    return;
                }

                // The new signature replaces the old one, so the next LoadStoredLicense verifies
                // against the new expiry. SaveLicense logs and swallows its own errors, so the
                // in-memory expiry below is updated even if the write failed.
                SaveLicense(stored.Key, freshExp, stored.Email,
                    stored.Token, signed.Signature, stored.MachineId);
                ExpiresUtc = prolongedExpiresUtc;

                LogService.LogInfo(
                    $"[COMMERCIAL] ExpiresUtc rafraichi depuis serveur: {stored.Expires} -> {freshExp}");

                // Notifier l'UI.
                try { ExpiryRefreshed?.Invoke(); } catch { }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and JSON errors all end here and are logged at info
                // level only, leaving the current state unchanged.
                LogService.LogInfo($"[COMMERCIAL] refresh silencieux echoue: {ex.Message}");
            }
        }

        #region Activation

        /// <summary>
        /// Returns true only after the server signature verifies, the expiry parses and the blob
        /// has been handed to SaveLicense; every other path returns false and leaves the three
        /// failure flags for the UI.
        /// </summary>
        public async Task<bool> ActivateAsync(string licenseKey)
        {
            // Strips all whitespace, so a key pasted with spaces or line breaks matches the stored
            // one.
            licenseKey = SanitizeInput(licenseKey);
            LogService.LogInfo($"[COMMERCIAL] Tentative d'activation de la clé: {MaskKey(licenseKey)}");
            // The flags are reset first so the UI reads only the cause of this attempt.
            LastActivationFailureWasMaxActivations = false;
            LastActivationFailureWasProductMismatch = false;
            LastActivationFailureWasOtherKeyActive = false;
            var currentStored = LoadStoredLicenseSecrets();
            // Blocks only when the stored key differs (case-insensitive, after sanitizing) and the
            // current license is still active; re-entering the same key, or replacing an expired
            // one, goes on to the server.
            if (currentStored != null
                && !string.Equals(SanitizeInput(currentStored.Key), licenseKey, StringComparison.OrdinalIgnoreCase)
                && IsCommercialActive)
            {
                LastActivationFailureWasOtherKeyActive = true;
                LogService.LogError(
                    $"[COMMERCIAL] Activation bloquee localement: licence Commercial deja active avec une autre cle ({MaskKey(currentStored.Key)}) sur Pro32, cle refusee: {MaskKey(licenseKey)}",
                    null);
                return false;
            }
            try
            {
                // The same id is sent to the server, used in the canonical string and saved in the
                // blob, so the local signature check on reload uses the identical value.
                string deviceId = MachineIdentity.GetStableId();
                var requestData = new Dictionary<string, object>
                {
                    { "license_key", licenseKey },
                    { "product_id", ProductId },
                    { "deviceId", deviceId }
                };

                using var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{ApiUrl}/activate");
                request.Content = new StringContent(
                    JsonConvert.SerializeObject(requestData),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.SendAsync(request);

                LogService.LogInfo($"[COMMERCIAL] HTTP {response.StatusCode}");

                // The body is read before the status check because both the 403 test and the
                // max-activations test inspect its text.
                var content = await response.Content.ReadAsStringAsync();

                // Détecter 403 "Product ID mismatch" AVANT response.IsSuccessStatusCode.
                if (response.StatusCode == HttpStatusCode.Forbidden &&
                    content.IndexOf("Product ID mismatch", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The test is a case-insensitive substring search on the raw body, so it does
                    // not depend on the exact JSON shape of the 403 error.
                    LastActivationFailureWasProductMismatch = true;
                    LogService.LogError("[COMMERCIAL] Cette licence n'est pas valide pour Pro32", null);
                    return false;
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Sets the max-activations flag from a keyword heuristic on the body; any
                    // other error text leaves it false.
                    LastActivationFailureWasMaxActivations = IsMaxActivationsFailure(content);
                    LogService.LogError(
                        $"[COMMERCIAL] Échec activation: {response.StatusCode} - {SanitizeSecretsForLog(content, licenseKey)}",
                        null);
                    return false;
                }

                var result = JsonConvert.DeserializeObject<LicenseResponse>(content);
                // Null happens for an empty body or a JSON null.
                if (result == null)
                {
                    LogService.LogError("[COMMERCIAL] Réponse serveur vide ou non-JSON valide", null);
                    return false;
                }

                // Despite its name, this holds any error message from data.errors. The
                // max-activations flag is set only if that text matches the limit wording.
                string productMismatchMessage = GetResultErrorMessage(result);
                if (!string.IsNullOrWhiteSpace(productMismatchMessage))
                {
                    LastActivationFailureWasMaxActivations = IsMaxActivationsFailure(productMismatchMessage);
                    LogService.LogError(
                        $"[COMMERCIAL] Échec activation: {SanitizeSecretsForLog(productMismatchMessage, licenseKey)}",
                        null);
                    return false;
                }

                // A top-level message blocks activation only when it reads like an activation
                // limit; other messages are ignored.
                if (!string.IsNullOrEmpty(result.Message) && IsMaxActivationsFailure(result.Message))
                {
                    LastActivationFailureWasMaxActivations = true;
                    LogService.LogError($"[COMMERCIAL] Échec activation: {result.Message}", null);
                    return false;
                }

                // Any one of the three server flags is enough, since the response may report
                // success at different levels.
                bool isActive = result.Success == true || result.Valid == true || result.Data?.Valid == true;
                var signed = result.SignedLicense;

                // Without both an active flag and a non-empty signature, no blob is written at
                // all.
                if (!isActive || signed == null || string.IsNullOrEmpty(signed.Signature))
                {
                    LogService.LogError(
                        $"[COMMERCIAL] Activation refusée: Active={isActive}, SignatureFieldPresent={signed?.Signature?.Length > 0}. Aucun fichier committed écrit.",
                        null);
                    return false;
                }

                // A missing expiry becomes an empty string, and that exact string is both verified
                // and saved, so LoadStoredLicense later rebuilds the same canonical string.
                string expiresExact = signed.Expires ?? string.Empty;

                // Vérification de la signature côté binaire : aucune réponse falsifiée
                // n'est enregistrée.
                if (!EnableActivationSignatureBypass
                    && !LicenseSigning.Verify(
                        LicenseSigning.BuildCanonical(licenseKey, deviceId, expiresExact, ProductId),
                        signed.Signature))
                {
                    LogService.LogError("[COMMERCIAL] Signature serveur invalide - activation refusée", null);
                    return false;
                }

                // Parsing runs only after the signature is accepted, so a signed but unreadable
                // expiry is still refused.
                if (!TryParseExpiry(expiresExact, out DateTime? parsedExpiryUtc))
                {
                    LogService.LogError(
                        $"[COMMERCIAL] Expiry serveur invalide: '{expiresExact}' — activation refusée",
                        null);
                    return false;
                }

                // Empty when the server sends no activation data; the saved token is then empty
                // and the startup refresh skips the server.
                string activationDataAccessToken = GetActivationToken(result.Data?.ActivationData);
                // The email prefers CustomerEmail, then Email, then empty.
                SaveLicense(licenseKey,
                    expiresExact,
                    result.CustomerEmail ?? result.Email ?? string.Empty,
                    activationDataAccessToken,
                    signed.Signature,
                    deviceId);

                // The in-memory state changes only after SaveLicense returns; a failed write is
                // logged there but not reported here.
                _hasLicense = true;
                ExpiresUtc = parsedExpiryUtc;
                LogService.LogInfo(
                    $"[COMMERCIAL] ✓ Licence activée avec succès (expires={(string.IsNullOrEmpty(expiresExact) ? "perpétuelle" : expiresExact)})");
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError($"[COMMERCIAL] Erreur lors de l'activation: {ex.Message}", ex);
            }
            // Exceptions also return false, with whatever failure flags were already set.
            return false;
        }

        #endregion

        #region Désactivation

        /// <summary>
        /// Returns true only when the server confirms deactivation, or says the device was not
        /// activated, and the local blob has been purged.
        /// </summary>
        public async Task<bool> DeactivateAsync()
        {
            StoredLicenseBlob tokens = LoadStoredLicenseSecrets();

            // A missing or unreadable blob means nothing to deactivate, and no request is sent.
            if (tokens == null || string.IsNullOrWhiteSpace(tokens.Key))
            {
                LogService.LogInfo("[COMMERCIAL] Aucune licence à désactiver");
                return false;
            }

            try
            {
                // Only the key and token are sent; a null token is sent as an empty string.
                var requestData = new Dictionary<string, object>
                {
                    { "license_key", tokens.Key },
                    { "token", tokens.Token ?? string.Empty }
                };

                using var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{ApiUrl}/deactivate");
                request.Content = new StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(requestData),
                    Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request);

                LogService.LogInfo($"[COMMERCIAL] HTTP {response.StatusCode}");
                // On HTTP failure the local blob and state are kept, so the license stays usable.
                if (!response.IsSuccessStatusCode)
                    return false;

                var content = await response.Content.ReadAsStringAsync();

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseResponse>(content);
                // Handles a null result and returns an empty string for it.
                var deactivationMessage = GetResultErrorMessage(result);
                // Server errors other than the "not activated" wording keep the local license,
                // because the server still counts the activation.
                if (!string.IsNullOrWhiteSpace(deactivationMessage) && !IsDeviceNotActivatedFailure(deactivationMessage))
                {
                    LogService.LogError(
                        $"[COMMERCIAL] Échec désactivation locale (licence conservée côté serveur): {SanitizeSecretsForLog(deactivationMessage, tokens.Key)}",
                        null);
                    return false;
                }

                // Example: data.errors holding "Device not activated" lowercases to contain "not
                // activated", so the local copy is removed even though Success is not true; a
                // response with neither success nor errors falls through to false.
                if (result?.Success == true || IsDeviceNotActivatedFailure(deactivationMessage))
                {
                    DeleteLicense();
                    _hasLicense = false;
                    ExpiresUtc = null;
                    LogService.LogInfo("[COMMERCIAL] ✓ Licence désactivée");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"[COMMERCIAL] Erreur désactivation: {ex.Message}", ex);
            }
            return false;
        }

        #endregion

        #region Stockage fichier (DPAPI)

        // Nettoie les espaces et caractères invisibles (copier-coller depuis email/WhatsApp).
        private static string SanitizeInput(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // Removes every character that char.IsWhiteSpace accepts, anywhere in the string: "AB
            // CD\n" becomes "ABCD".
            return new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        // Anonymise une clé pour journaux / messages d'erreur.
        private static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "n/a";
            // Example: "ABCDEFGH" gives "ABCD****"; keys of four characters or fewer give just
            // "****".
            return key.Length <= 4 ? "****" : key.Substring(0, 4) + "****";
        }

        /// <summary>
        /// Serialized as JSON inside the encrypted file; every field defaults to an empty string so
        /// a missing JSON property never yields null there.
        /// </summary>
        private class StoredLicenseBlob
        {
            public string Key { get; set; } = string.Empty;
            public string Expires { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public string MachineId { get; set; } = string.Empty;
            public string Token { get; set; } = string.Empty;
            public string Signature { get; set; } = string.Empty;
        }

        /// <summary>
        /// Écrit le blob (Key+Expires+Email+MachineId+Token+Signature) via un fichier temporaire,
        /// avec protection DPAPI CurrentUser sans entropie additionnelle.
        /// </summary>
        private void SaveLicense(string key,
                                 string expires,
                                 string email = null,
                                 string token = null,
                                 string signature = null,
                                 string machineId = null)
        {
            var storedData = new StoredLicenseBlob
            {
                Key = key ?? string.Empty,
                Expires = expires ?? string.Empty,
                Email = email ?? string.Empty,
                MachineId = machineId,
                Token = token ?? string.Empty,
                Signature = signature ?? string.Empty
            };
            string jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(storedData);
            var plaintext = Encoding.UTF8.GetBytes(jsonData);
            try
            {
                // CurrentUser scope means only the same Windows user account can decrypt the file;
                // for any other account Unprotect throws, and loading treats that as no license.
                var encryptedData = ProtectedData.Protect(plaintext, optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser);
                var targetPath = DataFile;
                // Writing to a side file and then moving it over the target with overwrite
                // replaces commercial.dat in one step instead of rewriting it in place.
                var tempPath = targetPath + ".tmp";
                File.WriteAllBytes(tempPath, encryptedData);
                File.Move(tempPath, targetPath, overwrite: true);
            }
            catch (Exception ex)
            {
                LogService.LogError($"[COMMERCIAL] Erreur sauvegarde licence: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Supprime la clé persistée de la machine après désactivation.
        /// </summary>
        private void DeleteLicense()
        {
            try
            {
                // Only the bare file name is passed; AppPaths resolves where it lives.
                AppPaths.PurgeDataFile(Path.GetFileName(DataFile));
            }
            catch (Exception ex)
            {
                LogService.LogError($"[COMMERCIAL] Erreur suppression licence: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Charge le blob chiffré. Blob absent ou illisible = pas de licence stockée (fail-safe).
        /// </summary>
        private StoredLicenseBlob LoadStoredLicenseSecrets()
        {
            // A missing file is the normal state with no license, and it is not logged.
            if (!File.Exists(DataFile)) return null;
            try
            {
                var encryptedData = File.ReadAllBytes(DataFile);
                var decryptedData = ProtectedData.Unprotect(encryptedData, optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser);
                string jsonData = Encoding.UTF8.GetString(decryptedData);
                // Decrypted content that is not a JSON object is treated as no license, not as an
                // error.
                if (!jsonData.TrimStart().StartsWith("{")) return null;
                var blob = Newtonsoft.Json.JsonConvert.DeserializeObject<StoredLicenseBlob>(jsonData);
                // A blob without a key counts as absent, so every caller can rely on Key being
                // non-empty.
                return blob != null && !string.IsNullOrEmpty(blob.Key) ? blob : null;
            }
            catch (Exception ex)
            {
                LogService.LogError($"[COMMERCIAL] Erreur chargement licence chiffrée: {ex.Message}", null);
                return null;
            }
        }

        /// <summary>
        /// Checks run in order: signature present, signature valid over key, machine id, expiry and
        /// product id, same machine, expiry parseable. The first failure returns false, and an
        /// expired license still returns true.
        /// </summary>
        private bool LoadStoredLicense()
        {
            var storedData = LoadStoredLicenseSecrets();
            if (storedData == null)
                return false;

            try
            {
                if (string.IsNullOrEmpty(storedData.Signature))
                {
                    LogService.LogError(
                        "[COMMERCIAL] Licence committed sans signature locale - rejetée",
                        null);
                    return false;
                }

                if (!LicenseSigning.Verify(
                        LicenseSigning.BuildCanonical(storedData.Key, storedData.MachineId, storedData.Expires, ProductId),
                        storedData.Signature))
                {
                    LogService.LogError(
                        "[COMMERCIAL] Signature locale invalide (canonical désaligné) - licence rejetée",
                        null);
                    return false;
                }

                // A blob copied from another machine verifies but fails here, so a new activation
                // is required.
                if (!MachineIdentity.Matches(storedData.MachineId, true))
                {
                    LogService.LogInfo(
                        $"[COMMERCIAL] Licence liee a une autre machine ({storedData.MachineId}) - activation requise");
                    return false;
                }

                if (!TryParseExpiry(storedData.Expires, out DateTime? parsedExpires))
                {
                    LogService.LogError(
                        $"[COMMERCIAL] Expiry malformée: '{storedData.Expires}' — licence rejetée (fail-safe)",
                        null);
                    return false;
                }
                // Set before the validity test so that IsExpired can report an expired license
                // that was otherwise verified.
                ExpiresUtc = parsedExpires;

                if (!IsLicenseValid(parsedExpires, DateTime.UtcNow))
                {
                    LogService.LogInfo(
                        $"[COMMERCIAL] Licence expirée ({storedData.Expires}) - statut affiché expiré");
                }
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError($"[COMMERCIAL] Erreur chargement licence: {ex.Message}", ex);
            }
            return false;
        }

        #endregion

        // Extrait le jeton d'activation (objet, ou premier élément d'un tableau).
        private static string GetActivationToken(JToken activationData)
        {
            // Examples: {"token":"x"} gives "x"; [{"token":"x"},{"token":"y"}] gives "x"; a plain
            // string or number gives an empty string.
            if (activationData == null || activationData.Type == JTokenType.Null)
                return string.Empty;

            if (activationData.Type == JTokenType.Object)
                return activationData["token"]?.ToString() ?? string.Empty;

            if (activationData.Type == JTokenType.Array)
                return activationData.First?["token"]?.ToString() ?? string.Empty;

            return string.Empty;
        }

        private static string GetResultErrorMessage(LicenseResponse result)
        {
            // A null result, missing data or an empty error map all yield an empty string.
            if (result?.Data?.Errors == null || result.Data.Errors.Count == 0)
                return string.Empty;

            // Flattens every error list, drops null or blank entries and joins the rest with
            // spaces: {"a":["x"],"b":[null," ","y"]} gives "x y".
            var messages = result.Data.Errors
                .SelectMany(kvp => kvp.Value ?? Array.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray();

            return messages.Length == 0 ? string.Empty : string.Join(" ", messages);
        }

        private static bool IsMaxActivationsFailure(string message)
        {
            if (string.IsNullOrEmpty(message))
                return false;

            string normalized = message.ToLowerInvariant();
            // Needs both a limit word and "activation": "Maximum activations reached" gives true,
            // "Invalid key" gives false. Matching is by substring, so "max" also matches inside
            // longer words.
            return (normalized.Contains("limite") || normalized.Contains("limit") || normalized.Contains("maximum") || normalized.Contains("max"))
                   && (normalized.Contains("activation") || normalized.Contains("activations"));
        }

        private static bool IsDeviceNotActivatedFailure(string message)
        {
            if (string.IsNullOrEmpty(message))
                return false;

            string normalized = message.ToLowerInvariant();
            // Lowercased substring match: "This device is not active" and "Licence déjà
            // désactivée" both give true.
            return normalized.Contains("not activated")
                || normalized.Contains("not active")
                || normalized.Contains("déjà désactiv");
        }

        private static string SanitizeSecretsForLog(string message, params string[] secrets)
        {
            if (string.IsNullOrEmpty(message)) return string.Empty;
            string sanitized = message;
            foreach (var secret in secrets)
            {
                // Secrets of four characters or fewer are skipped, because MaskKey would turn them
                // into "****" and hide nothing useful. The replacement is ordinal and
                // case-sensitive.
                if (string.IsNullOrEmpty(secret) || secret.Length <= 4) continue;
                sanitized = sanitized.Replace(secret, MaskKey(secret));
            }
            return sanitized;
        }

        /// <summary>
        /// Maps the server JSON. Property names are matched by Newtonsoft's default
        /// case-insensitive lookup, and the signed block is read from its own explicit key.
        /// </summary>
        public class LicenseResponse
        {
            public bool? Valid { get; set; }
            public bool? Success { get; set; }
            public string CustomerEmail { get; set; }
            public string Email { get; set; }
            public LicenseData Data { get; set; }
            public string Message { get; set; }
            [JsonProperty("privetro_license")] public LicenseService.SignedLicenseBlock SignedLicense { get; set; }
        }

        public class LicenseData
        {
            public bool? Valid { get; set; }
            /// <summary>
            /// Kept as a JToken because the server may send it as an object or as an array;
            /// GetActivationToken handles both.
            /// </summary>
            public JToken ActivationData { get; set; }
            public Dictionary<string, string[]> Errors { get; set; }
        }
    }
}
