/*
 * Creates ExpressLRS bind phrases and pushes the matching UID to a receiver over its HTTP
 * interface. A phrase is a random word plus a number, and its UID is the first 6 bytes of its MD5
 * hash. ApplyAsync polls the module's getuid endpoint for up to 20 seconds and rewrites the uid
 * and ssid fields in the JSON it returns. It posts that JSON to setuid and, on success, requests a
 * restart. Every outcome comes back as a success flag plus a text log instead of an exception.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// ExpressLRS WiFi bind-phrase pairing with a receiver's web interface.
    /// </summary>
    public class ElrsPairingService
    {
        /// <summary>
        /// 26 words; GeneratePhrase picks one of them uniformly.
        /// </summary>
        private static readonly string[] PhrasePool =
        {
            "alpha", "bravo", "charlie", "delta", "echo", "foxtrot", "golf", "hotel", "india",
            "juliet", "kilo", "lima", "mike", "november", "oscar", "papa", "quebec", "romeo",
            "sierra", "tango", "uniform", "victor", "whiskey", "xray", "yankee", "zulu"
        };

        /// <summary>
        /// The upper bound is exclusive, so the suffix runs from 100 to 9999 with no separator,
        /// e.g. "kilo4821". That gives 26 × 9900 = 257,400 possible phrases.
        /// </summary>
        public string GeneratePhrase() => PhrasePool[RandomNumberGenerator.GetInt32(PhrasePool.Length)] + RandomNumberGenerator.GetInt32(100, 10000);

        /// <summary>UID: MD5(phrase), first 6 bytes.</summary>
        public byte[] ComputeUid(string phrase)
        {
            using var md5 = MD5.Create();
            // A null phrase is hashed as the empty string. MD5 yields 16 bytes, and only the first
            // 6 are kept.
            return md5.ComputeHash(Encoding.UTF8.GetBytes(phrase ?? string.Empty)).Take(6).ToArray();
        }

        /// <summary>
        /// Bytes are written in decimal and comma-joined, so {1, 2, 255} becomes "1,2,255".
        /// </summary>
        public string UidString(byte[] uid) => string.Join(",", uid.Select(b => b.ToString()));

        /// <summary>
        /// Apply a bind phrase to a live ELRS WiFi module. Retries for up to 20 s until the
        /// module answers. Returns (success, log).
        /// </summary>
        public async Task<(bool Ok, string Log)> ApplyAsync(string phrase, string baseUrl = "http://10.0.0.1")
        {
            var log = new StringBuilder();
            try
            {
                var uid = ComputeUid(phrase);
                log.AppendLine($"Phrase: '{phrase}'  ->  UID: [{UidString(uid)}]");

                var root = baseUrl.TrimEnd('/');
                // The 10 s client timeout bounds the setuid and restart calls, while each getuid
                // probe has its own 4 s token.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

                string? reply = null, lastReason = string.Empty;
                var deadline = DateTime.UtcNow.AddSeconds(20);
                // The deadline is only checked before each attempt. If every probe times out,
                // attempts start at about 0, 6, 12 and 18 s (4 s probe plus 2 s pause), so four
                // attempts are made.
                for (int attempt = 1; reply == null && DateTime.UtcNow < deadline; attempt++)
                {
                    try
                    {
                        using var probe = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                        var g = await http.GetAsync($"{root}/elrs/getuid", probe.Token);
                        if (g.IsSuccessStatusCode)
                        {
                            // A body that is not a JSON object throws here and counts as a failed
                            // attempt. Other fields from the module are kept, and uid is replaced
                            // with plain integers rather than a byte array.
                            var obj = JObject.Parse(await g.Content.ReadAsStringAsync());
                            obj["uid"] = new JArray(uid.Select(b => (int)b));
                            obj["ssid"] = true;
                            reply = obj.ToString(Formatting.None);
                            log.AppendLine($"Module up on attempt {attempt}.");
                            // Breaking out also skips the 2 s pause that would otherwise follow.
                            break;
                        }
                        lastReason = $"getuid -> HTTP {(int)g.StatusCode}";
                    }
                    catch (Exception ex) { lastReason = ex.Message; }

                    // The pause runs after both HTTP errors and exceptions.
                    await Task.Delay(2000);
                }
                if (reply == null)
                {
                    log.AppendLine($"No response from {root}/elrs/getuid ({lastReason})");
                    log.AppendLine($"Check you are joined to PriveTro_RX_AP, that {root} is reachable, and that the power bank actually powered the module (it will not come up off a host laptop's 5V rail).");
                    return (false, log.ToString());
                }

                using var content = new StringContent(reply, Encoding.UTF8, "application/json");
                // No per-request token is used here, so only the client timeout applies. Failures
                // fall through to the outer catch.
                var p = await http.PostAsync($"{root}/elrs/setuid", content);
                log.AppendLine($"/elrs/setuid -> HTTP {(int)p.StatusCode}");
                if (p.IsSuccessStatusCode)
                {
                    // Both the restart response and any error are ignored, and success is reported
                    // either way.
                    try { await http.GetAsync($"{root}/elrs/restart"); } catch { /* reboot kills the socket; harmless */ }
                    log.AppendLine("BOUND.  UID needs a reboot to take; it just got one.");
                    return (true, log.ToString());
                }
                // A 409 Conflict gets its own hint; every other non-success status gets the
                // generic rejection message.
                if (p.StatusCode == System.Net.HttpStatusCode.Conflict)
                    log.AppendLine("Rejected: module is already bound from a VERY recent boot (~10s settle window). Power-cycle the bank and retry.");
                else
                    log.AppendLine("Rejected by module. Confirm /elrs (not /elrs_rx or /elres) is the script set in use.");
                return (false, log.ToString());
            }
            catch (Exception ex)
            {
                // Log lines written before the failure are kept ahead of this message.
                log.AppendLine($"Bind request to {baseUrl} failed ({ex.Message})");
                log.AppendLine("Check that the module is powered and that you are joined to its WiFi.");
                return (false, log.ToString());
            }
        }
    }
}
