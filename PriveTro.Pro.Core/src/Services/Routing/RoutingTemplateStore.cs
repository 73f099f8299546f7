/*
 * Reads routing templates from JSON, checks them for semantic errors, and keeps them in three
 * folders: builtin, user and community. RoutingTemplateLoader turns text into a RoutingTemplate
 * and back with shared snake_case settings, validates ids, channels, types, modes and mixer links,
 * and reads loose values from Editor dictionaries. RoutingTemplateStore builds on it. It creates
 * the folders and seeds the builtin file, lists every parsable file as a RoutingTemplateInfo,
 * reloads one template by id, imports a file into community after it validates, and exports with
 * Editor data removed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using SharpDX.DirectInput;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using PriveTro.Pro.Core.Models.Routing;
namespace PriveTro.Pro.Core.Services.Routing
{
    // Deserializa JSON de plantilla (con Editor) -> RoutingTemplate tipado.

    public static class RoutingTemplateLoader
    {
        public const string SupportedSchemaVersion = "1.0";

        /// <summary>Canales que la plantilla NO puede invadir.</summary>
        public static readonly int[] ProtectedChannels = { 1, 2, 5 };

        /// <summary>
        /// A new settings object is built for every call. Snake_case naming maps a property such as
        /// SchemaVersion to schema_version, but names given explicitly are kept and dictionary
        /// keys, including Editor keys, are left as written. With NullValueHandling.Ignore, nulls
        /// in the input do not overwrite property defaults and null properties are not written out.
        /// </summary>
        private static JsonSerializerSettings Settings()
        {
            return new Newtonsoft.Json.JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
                {
                    NamingStrategy = new Newtonsoft.Json.Serialization.SnakeCaseNamingStrategy(
                      processDictionaryKeys: false,
                      overrideSpecifiedNames: false)
                },
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore,
                DateParseHandling = Newtonsoft.Json.DateParseHandling.DateTime,
                Formatting = Newtonsoft.Json.Formatting.Indented
            };
        }

        public static RoutingTemplate Parse(string json)
        {
            // Blank input is rejected here, before Newtonsoft sees it.
            if (string.IsNullOrWhiteSpace(json))
                throw new System.ArgumentException("JSON vacío");
            var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<RoutingTemplate>(json, Settings());
            // The JSON literal null deserializes to null and is reported as a format error instead
            // of being returned.
            if (parsed == null)
                throw new System.FormatException("JSON no produce una plantilla válida");
            return parsed;
        }

        public static string Serialize(RoutingTemplate template, bool stripEditor)
        {
            if (stripEditor)
            {
                // Round-tripping through JSON yields a separate copy, so clearing Editor below
                // does not touch the caller's template.
                var clean = Parse(Newtonsoft.Json.JsonConvert.SerializeObject(template, Settings()));
                // Editor is replaced with an empty dictionary rather than null, so it is written
                // as an empty object instead of being dropped.
                foreach (var i in clean.Inputs) i.Editor = new Dictionary<string, object>();
                foreach (var o in clean.Outputs) o.Editor = new Dictionary<string, object>();
                foreach (var m in clean.Mixers) m.Editor = new Dictionary<string, object>();
                return Newtonsoft.Json.JsonConvert.SerializeObject(clean, Settings());
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(template, Settings());
        }

        // ---- Validación -------------------------------------------------------
        /// <summary>Validación semántica de la plantilla.</summary>
        public static RoutingValidationResult Validate(RoutingTemplate t)
        {
            // Problems are collected rather than thrown, so one call reports every error and
            // warning at once.
            var r = new RoutingValidationResult();
            if (t == null) { r.Errors.Add("Plantilla nula"); return r; }

            if (t.SchemaVersion != SupportedSchemaVersion)
                r.Errors.Add($"schema_version '{t.SchemaVersion}' no soportado (esperado {SupportedSchemaVersion})");

            CheckUniqueIds(t.Inputs.Select(x => x.Id), "inputs", r);
            CheckUniqueIds(t.Outputs.Select(x => x.Id), "outputs", r);
            CheckUniqueIds(t.Mixers.Select(x => x.Id), "mixers", r);

            var inIds = new HashSet<string>(t.Inputs.Select(i => i.Id));
            var outIds = new HashSet<string>(t.Outputs.Select(o => o.Id));
            // Only in-range channels are recorded, so a duplicate is reported only among channels
            // 1..16. Example: outputs on channels 3, 3 and 17 give one duplicate error for 3 and
            // one range error for 17.
            var usedChannels = new HashSet<int>();
            foreach (var o in t.Outputs)
            {
                if (o.Channel < 1 || o.Channel > 16)
                    r.Errors.Add($"Output {o.Id}: channel {o.Channel} fuera de rango 1..16");
                else if (!usedChannels.Add(o.Channel))
                    r.Errors.Add($"Canal {o.Channel} asignado a mas de un output");
                // A protected channel yields only a warning, which leaves the template usable here
                // and defers refusal to deploy time.
                if (ProtectedChannels.Contains(o.Channel))
                    r.Warnings.Add($"Output {o.Id} usa canal {o.Channel} (protegido) — se rechazara en Deploy a menos que force");
                // Output types are compared ignoring case, so "Servo" passes.
                if (!new[] { "servo", "toggle", "mogger" }.Contains(o.Type, StringComparer.OrdinalIgnoreCase))
                    r.Errors.Add($"Output {o.Id}: type '{o.Type}' no es servo/toggle/mogger");
            }
            foreach (var m in t.Mixers)
            {
                // The editor's modes, the engine's older names for them, and the modes accepted before.
                if (!new[] { "momentary", "toggle", "direct", "increment", "trigger", "millimetrica", "CLAMP", "MOGGER", "DUAL_AXIS" }.Contains(m.Mode))
                    r.Errors.Add($"Mixer {m.Id}: modo '{m.Mode}' desconocido");
                // Links are checked against the id sets built above. A mixer pointing at a missing
                // input or output gets its own error, even when the ids are duplicated.
                if (!inIds.Contains(m.FromInputId)) r.Errors.Add($"Mixer {m.Id}: from_input '{m.FromInputId}' no existe");
                if (!outIds.Contains(m.ToOutputId)) r.Errors.Add($"Mixer {m.Id}: to_output '{m.ToOutputId}' no existe");
            }
            // An empty output list is allowed and only warned about.
            if (t.Outputs.Count == 0) r.Warnings.Add("Plantilla sin outputs — no hará nada en vuelo");
            return r;
        }

        /// <summary>
        /// Records a blank id once and skips it, so several blank ids never also count as
        /// duplicates. Example: ids "a", "a", "" give one duplicate error for 'a' and one empty-id
        /// error.
        /// </summary>
        private static void CheckUniqueIds(IEnumerable<string> ids, string kind, RoutingValidationResult r)
        {
            var seen = new HashSet<string>();
            foreach (var s in ids)
            {
                if (string.IsNullOrWhiteSpace(s)) { r.Errors.Add($"{kind} con id vacío"); continue; }
                if (!seen.Add(s)) r.Errors.Add($"{kind}: id '{s}' duplicado");
            }
        }

        // ---- Extractores de valores de Editor ---------------------------------
        /// <summary>Lee double desde Editor (compatible JTokens).</summary>
        public static double GetDouble(IDictionary<string, object> p, string key, double def)
        {
            // Returns the default when the dictionary, the key or its value is missing.
            if (p == null || !p.TryGetValue(key, out var v) || v == null) return def;
            try
            {
                // Values held as JValue are unwrapped to their raw value before conversion.
                if (v is JValue jv) v = jv.Value;
                if (v == null) return def;
                // Invariant culture makes the string "0.25" read as 0.25 on any machine; a value
                // that cannot convert falls into the catch and returns the default.
                return System.Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return def; }
        }

        public static string GetString(IDictionary<string, object> p, string key, string def)
        {
            if (p == null || !p.TryGetValue(key, out var v) || v == null) return def;
            try
            {
                if (v is JValue jv) v = jv.Value;
                // The default is used only when conversion gives null; any other value, numbers
                // included, comes back as its invariant text.
                return System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? def;
            }
            catch { return def; }
        }
    }

    // Listado/lectura/importación de plantillas. Layout por carpeta:
    //   LowriderTemplates/<source>/<file>.json   (source = builtin|user|community)

    public sealed class RoutingTemplateInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Author { get; set; } = "";
        public string Description { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string Source { get; set; } = "";
        public bool Valid { get; set; }

        /// <summary>
        /// Label combining name and source folder, for example "Lowrider [builtin]".
        /// </summary>
        public string Display => $"{Name} [{Source}]";
    }

    public sealed class RoutingTemplateStore
    {
        public const string LowriderTemplateId = "5a9d2f10-7c3b-4e2a-9b00-100lowrider1";

        /// <summary>Directorio junto al ejecutable (plantillas embebidas del sistema).</summary>
        private readonly string _builtinDir = Path.Combine(AppContext.BaseDirectory, "LowriderTemplates", "builtin");
        /// <summary>
        /// User and community templates live under the data directory, apart from the builtin ones
        /// beside the executable.
        /// </summary>
        private readonly string _userDir = Path.Combine(AppPaths.DataDir, "LowriderTemplates", "user");
        private readonly string _communityDir = Path.Combine(AppPaths.DataDir, "LowriderTemplates", "community");

        public string BuiltinDir => _builtinDir;
        public string UserDir => _userDir;
        public string CommunityDir => _communityDir;

        /// <summary>Asegura estructura de carpetas; crea seed lowrider si falta.</summary>
        public void EnsureLayout()
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so this can run
                // before every listing.
                Directory.CreateDirectory(_builtinDir);
                Directory.CreateDirectory(_userDir);
                Directory.CreateDirectory(_communityDir);

                var lowriderPath = Path.Combine(_builtinDir, "lowrider-v1.json");
                if (!File.Exists(lowriderPath))
                {
                    // Writes the seed only when none exists, so an existing builtin
                    // file is never overwritten.
                    File.WriteAllText(lowriderPath, BuiltinTemplates.LowriderCornersJson);
                }
            }
            catch (System.Exception ex) { LogService.LogError("RoutingTemplateStore.EnsureLayout", ex); }
        }

        /// <summary>
        /// Folders are scanned in builtin, user, community order, and that order decides which file
        /// wins when ids repeat.
        /// </summary>
        public List<RoutingTemplateInfo> List()
        {
            EnsureLayout();
            var list = new List<RoutingTemplateInfo>();
            Collect(_builtinDir, "builtin", list);
            Collect(_userDir, "user", list);
            Collect(_communityDir, "community", list);
            return list;
        }

        private static void Collect(string dir, string source, List<RoutingTemplateInfo> outList)
        {
            // A folder that could not be created is skipped instead of failing the whole listing.
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
            {
                try
                {
                    // Templates that fail validation are still listed, with Valid false; only
                    // files that cannot be read or parsed are logged and left out.
                    var tpl = RoutingTemplateLoader.Parse(File.ReadAllText(f));
                    var v = RoutingTemplateLoader.Validate(tpl);
                    outList.Add(new RoutingTemplateInfo
                    {
                        Id = tpl.TemplateId,
                        Name = string.IsNullOrWhiteSpace(tpl.Meta?.Name) ? Path.GetFileNameWithoutExtension(f) : tpl.Meta.Name,
                        Author = tpl.Meta?.Author ?? ""
                        ,
                        Description = tpl.Meta?.Description ?? ""
                        ,
                        FilePath = f,
                        Source = source,
                        Valid = v.Ok
                    });
                }
                catch (Exception ex) { LogService.LogError($"RoutingTemplateStore.Collect '{f}'", ex); }
            }
        }

        public (RoutingTemplate? Template, RoutingValidationResult Result) LoadById(string templateId)
        {
            // Takes the first listed match, so a builtin template hides a user or community one
            // with the same id. The file is read again, and a read or parse failure returns a null
            // template with the error instead of throwing.
            foreach (var info in List())
            {
                if (info.Id != templateId) continue;
                try
                {
                    var tpl = RoutingTemplateLoader.Parse(File.ReadAllText(info.FilePath));
                    var val = RoutingTemplateLoader.Validate(tpl);
                    return (tpl, val);
                }
                catch (Exception ex)
                {
                    LogService.LogError($"LoadById '{templateId}'", ex);
                    var fail = new RoutingValidationResult();
                    fail.Errors.Add("Error leyendo plantilla: " + ex.Message);
                    return (null, fail);
                }
            }
            // No listed file carried this id.
            var miss = new RoutingValidationResult();
            miss.Errors.Add($"No existe plantilla con id '{templateId}'");
            return (null, miss);
        }

        /// <summary>Importa un fichero JSON, lo valida y lo copia a community/.</summary>
        public (RoutingTemplateInfo? Info, RoutingValidationResult Result) Import(string sourcePath)
        {
            var err = new RoutingValidationResult();
            try
            {
                var tpl = RoutingTemplateLoader.Parse(File.ReadAllText(sourcePath));
                var v = RoutingTemplateLoader.Validate(tpl);
                // An invalid template is never copied; the caller gets its validation result with
                // a null info.
                if (!v.Ok) return (null, v);

                EnsureLayout();
                // The meta name becomes the file name, or "untitled" when it is blank.
                var safeName = SlugSafe(string.IsNullOrWhiteSpace(tpl.Meta?.Name) ? "untitled" : tpl.Meta.Name);
                var dest = Path.Combine(_communityDir, safeName + ".json");
                int n = 1;
                while (File.Exists(dest)) dest = Path.Combine(_communityDir, $"{safeName}-{n++}.json");
                // The source file is copied byte for byte, so its Editor data is kept, unlike
                // Export.
                File.Copy(sourcePath, dest);
                return (new RoutingTemplateInfo
                {
                    Id = tpl.TemplateId,
                    Name = tpl.Meta?.Name ?? safeName,
                    FilePath = dest,
                    Source = "community",
                    Valid = true
                }, v);
            }
            catch (Exception ex)
            {
                // Read, parse and copy failures are returned as an error result rather than
                // thrown.
                err.Errors.Add("Import falló: " + ex.Message);
                return (null, err);
            }
        }

        public void Export(RoutingTemplate template, string destPath)
        {
            // Editor data is stripped. File-system exceptions are not caught here and reach the
            // caller.
            File.WriteAllText(destPath, RoutingTemplateLoader.Serialize(template, stripEditor: true));
        }

        private static string SlugSafe(string s)
        {
            // Any character other than a letter, digit, '-' or '_' becomes '-', and dashes at
            // either end are trimmed. Example: "My Car!" becomes "My-Car-" and then "My-Car".
            var clean = new string(s.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '-').ToArray());
            return string.IsNullOrWhiteSpace(clean) ? "untitled" : clean.Trim('-');
        }
    }
}
