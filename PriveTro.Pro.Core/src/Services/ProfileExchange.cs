/*
 * Exports and imports a vehicle setup as a versioned JSON package. Serialize writes the active
 * input and buggy profiles, plus optional snapshots of named app options, and TryParse validates
 * and normalizes a package that is read back. Has reports which optional parts a package carries,
 * and Apply copies only the chosen parts into the active profiles and config by reflection,
 * keeping everything else and persisting nothing. The name lists decide which properties each part
 * covers, and the file-name helpers add or strip the export extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services;

/// <summary>Un paquete trae un perfil completo (controles + buggy) y, opcionalmente, las opciones de Driving y PC.</summary>
public class ProfileFile
{
    /// <summary>
    /// Defaults to the format id, so every exported package carries the marker TryParse requires.
    /// </summary>
    public string Format { get; set; } = ProfileExchange.FormatId;
    public int Version { get; set; } = 2;
    public string AppVersion { get; set; } = string.Empty;
    public DateTime ExportedUtc { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public InputProfile? Input { get; set; }
    public BuggyProfile? Buggy { get; set; }
    /// <summary>
    /// Option snapshots keyed by AppConfig property name. They are null when exported without an
    /// app config.
    /// </summary>
    public Dictionary<string, JToken>? DrivingOptions { get; set; }
    public Dictionary<string, JToken>? PcSettings { get; set; }
}

public static class ProfileExchange
{
    public const string FormatId = "privetro-profile";
    public const string Extension = ".privetro-profile.json";
    public const int MaxNotesLength = 4000;
    public const int MaxNameLength = 40;
    /// <summary>
    /// TryParse compares this to the JSON string's character count, so anything over 524,288
    /// characters is rejected.
    /// </summary>
    private const long MaxFileBytes = 512 * 1024;

    /// <summary>
    /// Vehículo = controles + volante + calibración + el lado de cada cosa que depende del carro.
    /// </summary>
    private static readonly string[] VehicleInputSubcategories =
    {
        "Canales", "Steering", nameof(InputProfile.ThrottleAxis), nameof(InputProfile.BrakeAxis),
        nameof(InputProfile.SteeringAxis), nameof(InputProfile.Buttons),
        nameof(InputProfile.MaxPowerPercentage), nameof(InputProfile.SimulatedPowerFactor)
    };

    /// <summary>
    /// Conducción pura del FFB/AUX: reutilizable entre carros.
    /// El servo aquí solo lleva los parámetros del movimiento (ángulo, velocidad, función);
    /// los botones izquierdo/derecho pertenecen al vehículo y se dejan aparte.
    /// </summary>
    private static readonly string[] DrivingInputSubcategories =
    {
        nameof(InputProfile.FfbEnabled), nameof(InputProfile.FfbBaselineForce),
        nameof(InputProfile.FfbBaselineDirection), nameof(InputProfile.FfbCenterDamper),
        nameof(InputProfile.FfbSprings), nameof(InputProfile.FfbTraction),
        nameof(InputProfile.FfbStreamFriction), nameof(InputProfile.FfbStatic),
        nameof(InputProfile.FfbClamp), nameof(InputProfile.FfbMoza),
        nameof(InputProfile.HbrEnabled), nameof(InputProfile.HbrMaxOutput),
        nameof(InputProfile.HbrCurveExponent), nameof(InputProfile.HbrInvert)
    };

    /// <summary>
    /// OutputFormat is also in PcSettingNames, so when both parts are imported the PC settings
    /// value, applied second, wins.
    /// </summary>
    public static readonly string[] DrivingOptionNames =
    {
        nameof(AppConfig.OutputFormat), nameof(AppConfig.VirtualGearboxEnabled), nameof(AppConfig.GearPowerLimitEnabled),
        nameof(AppConfig.ForceFeedbackEnabled), nameof(AppConfig.ReverseMinHalf),
        nameof(AppConfig.SimulatedSimHubEnabled), nameof(AppConfig.DebugMaxRpm),
        nameof(AppConfig.SimSurgeGain), nameof(AppConfig.SimSwayGain),
        nameof(AppConfig.WaveformPackCrawler4s), nameof(AppConfig.WaveformPackCrawler6s),
        nameof(AppConfig.WaveformPackCrawler9s), nameof(AppConfig.WaveformPackTransmission),
        nameof(AppConfig.WaveformPackElectric), nameof(AppConfig.WaveformPackWideOpen),
        nameof(AppConfig.WaveformPackDiesel)
    };

    /// <summary>Ajustes del modo PC.</summary>
    public static readonly string[] PcSettingNames =
    {
        nameof(AppConfig.OutputFormat),
        nameof(AppConfig.RemapSteeringFpsAlerts), nameof(AppConfig.FpsAlertThreshold),
        nameof(AppConfig.FpsAlertReceivers), nameof(AppConfig.EnableSignalChannelFix),
        nameof(AppConfig.RewriteSimHubCoreIni), nameof(AppConfig.MaxPowerLimitEnabled),
        nameof(AppConfig.SteeringMaxPowerLimit), nameof(AppConfig.ThrottleMaxPowerLimit),
        nameof(AppConfig.BrakeMaxPowerLimit),
        nameof(AppConfig.CameraServoSmooth), nameof(AppConfig.CameraServoStepMs),
        nameof(AppConfig.CameraServoTimeoutMs), nameof(AppConfig.CameraServoToggle),
        nameof(AppConfig.CameraServoHoldOnRealData)
    };

    /// <summary>
    /// Serializa el perfil activo. Si se pasa la configuración de la app, se incluyen también
    /// las opciones de Driving y de PC.
    /// </summary>
    public static string Serialize(InputProfile input, BuggyProfile buggy, string appVersion, DateTime nowUtc,
        AppConfig? app = null)
    {
        // Notes are clipped to 4000 characters on export, while the buggy object is written with
        // its own notes as they are.
        var model = new ProfileFile
        {
            AppVersion = appVersion ?? string.Empty,
            ExportedUtc = nowUtc,
            Name = buggy.Name ?? string.Empty,
            Notes = Clip(buggy.Notes, MaxNotesLength),
            Input = input,
            Buggy = buggy,
            DrivingOptions = app != null ? Snapshot(app, DrivingOptionNames) : null,
            PcSettings = app != null ? Snapshot(app, PcSettingNames) : null
        };
        return JsonConvert.SerializeObject(model, Formatting.Indented);
    }

    /// <returns>null si el archivo no es un paquete válido (error describe el motivo).</returns>
    public static ProfileFile? TryParse(string json, out string? error)
    {
        error = null;
        try
        {
            // Blank text and oversized text are rejected before parsing.
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxFileBytes)
            {
                error = InternalDiagnosticText.ProfileExchangeInvalidOrTooLarge();
                return null;
            }
            ProfileFile? file = JsonConvert.DeserializeObject<ProfileFile>(json);
            // The format marker must match exactly, case included.
            if (file == null || !string.Equals(file.Format, FormatId, StringComparison.Ordinal))
            {
                error = InternalDiagnosticText.ProfileExchangeNoPrivetroRecognized();
                return null;
            }
            // Both profiles are required, because Apply dereferences them without checking.
            if (file.Input == null || file.Buggy == null)
            {
                error = InternalDiagnosticText.ProfileExchangeMissingSetup();
                return null;
            }
            // Non-empty top-level notes win over the buggy's notes, and both are then set to the
            // same clipped value.
            file.Notes = Clip(string.IsNullOrEmpty(file.Notes) ? file.Buggy.Notes : file.Notes, MaxNotesLength);
            file.Buggy.Notes = file.Notes;
            return file;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>Qué partes contiene el paquete (para saber si importarlas).</summary>
    public static bool Has(ProfileFile f, ImportPart part)
        => part switch
        {
            ImportPart.DrivingOptions => f.DrivingOptions is { Count: > 0 },
            ImportPart.PcSettings => f.PcSettings is { Count: > 0 },
            _ => true
        };

    /// <summary>
    /// Reemplaza en el perfil activo las partes marcadas, conservando lo que no se importa.
    /// No persiste nada.
    /// </summary>
    public static void Apply(ProfileFile f, ICollection<ImportPart> parts,
        InputProfile targetInput, BuggyProfile targetBuggy, AppConfig app)
    {
        // Apply works on JSON round-trip copies, so the target profiles never share objects with
        // the package.
        InputProfile importedInput = Clone(f.Input!);
        BuggyProfile importedBuggy = Clone(f.Buggy!);

        // Controls copy the vehicle properties plus only the servo's left and right buttons,
        // leaving the target's servo movement as it was.
        if (parts.Contains(ImportPart.Controls))
        {
            Copy(importedInput, targetInput, VehicleInputSubcategories);
            CameraServoConfig source = importedInput.CameraServo ?? new CameraServoConfig();
            targetInput.CameraServo ??= new CameraServoConfig();
            targetInput.CameraServo.LeftButton = source.LeftButton ?? new ButtonConfig();
            targetInput.CameraServo.RightButton = source.RightButton ?? new ButtonConfig();
        }

        // This runs after Controls, so when both parts are chosen the "kept" buttons are the ones
        // just imported, and the whole servo ends up coming from the package.
        if (parts.Contains(ImportPart.DrivingFfb))
        {
            Copy(importedInput, targetInput, DrivingInputSubcategories);
            // Movimiento del servo viene del paquete; los botones siguen siendo del carro.
            ButtonConfig keepLeft = targetInput.CameraServo?.LeftButton ?? new ButtonConfig();
            ButtonConfig keepRight = targetInput.CameraServo?.RightButton ?? new ButtonConfig();
            targetInput.CameraServo = importedInput.CameraServo ?? new CameraServoConfig();
            targetInput.CameraServo.LeftButton = keepLeft;
            targetInput.CameraServo.RightButton = keepRight;
        }

        // Calibration is replaced as a whole, with a default object when the package has none.
        if (parts.Contains(ImportPart.BuggyCalibration))
            targetBuggy.BuggyCalibration = importedBuggy.BuggyCalibration ?? new BuggyCalibrationConfig();

        // Uses the package notes that TryParse already merged and clipped.
        if (parts.Contains(ImportPart.Notes))
            targetBuggy.Notes = f.Notes ?? string.Empty;

        // Options are applied property by property; a field that fails to convert is skipped
        // rather than aborting the import.
        if (parts.Contains(ImportPart.DrivingOptions) && f.DrivingOptions != null)
            ApplySnapshot(f.DrivingOptions, app, DrivingOptionNames);
        if (parts.Contains(ImportPart.PcSettings) && f.PcSettings != null)
            ApplySnapshot(f.PcSettings, app, PcSettingNames);
    }

    /// <summary>Nombre de un archivo suelto (p. ej. arrastrado): sin la extensión de exportación.</summary>
    public static string NameFromFileName(string path)
    {
        string file = Path.GetFileName(path ?? string.Empty);
        int idx = file.IndexOf(Extension, StringComparison.OrdinalIgnoreCase);
        // The extension is matched ignoring case and cut only when something comes before it, for
        // example "Trail.PRIVETRO-PROFILE.json" gives "Trail". Otherwise only the last extension
        // is dropped.
        string name = idx > 0 ? file[..idx] : Path.GetFileNameWithoutExtension(file);
        // Control characters are removed and the name is cut to 40 characters, falling back to a
        // default when nothing is left.
        name = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (name.Length > MaxNameLength) name = name[..MaxNameLength].Trim();
        return string.IsNullOrWhiteSpace(name) ? InternalDiagnosticText.ProfileExchangeDefaultImportName() : name;
    }

    /// <summary>Nombre de archivo ya saneado para Guardar/Exportar.</summary>
    public static string SuggestedFileName(string? profileName)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Characters that are invalid in file names become '_', for example "A/B" gives
        // "A_B.privetro-profile.json".
        string safe = new string((profileName ?? InternalDiagnosticText.ProfileExchangeDefaultExportName())
            .Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(safe)) safe = InternalDiagnosticText.ProfileExchangeDefaultExportName();
        return safe + Extension;
    }

    /// <summary>
    /// A deep copy through JSON, so only what Json.NET serializes survives.
    /// </summary>
    private static T Clone<T>(T v) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(v))!;

    /// <summary>Copia por reflexión las subcategorías indicadas de origen a destino.</summary>
    private static void Copy<T>(T from, T to, IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            PropertyInfo? prop = typeof(T).GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // Names that aren't a public readable and writable instance property are skipped
            // without error. The value is assigned as is, so reference-typed properties end up
            // shared with the source object.
            if (prop == null || !prop.CanRead || !prop.CanWrite) continue;
            prop.SetValue(to, prop.GetValue(from));
        }
    }

    private static Dictionary<string, JToken> Snapshot(AppConfig app, IEnumerable<string> names)
    {
        var snap = new Dictionary<string, JToken>();
        foreach (string name in names)
        {
            PropertyInfo? prop = typeof(AppConfig).GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (prop == null || !prop.CanRead) continue;
            object? value = prop.GetValue(app);
            // Null values are stored as JSON null so a later import can restore them as null.
            snap[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }
        return snap;
    }

    private static void ApplySnapshot(Dictionary<string, JToken> snap, AppConfig app, IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            // Names missing from the snapshot leave the config value unchanged.
            if (!snap.TryGetValue(name, out JToken? token) || token == null) continue;
            PropertyInfo? prop = typeof(AppConfig).GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (prop == null || !prop.CanWrite) continue;
            try
            {
                // Each token is converted to the property's declared type, and JSON null is
                // assigned as null.
                object? value = token.Type == JTokenType.Null ? null : token.ToObject(prop.PropertyType);
                prop.SetValue(app, value);
            }
            catch { /* un campo incompatible no debe tumbar el resto del paquete */ }
        }
    }

    /// <summary>
    /// Null or empty gives an empty string; longer text is cut to the first max characters.
    /// </summary>
    private static string Clip(string? s, int max)
        => string.IsNullOrEmpty(s) ? string.Empty : (s.Length > max ? s[..max] : s);
}
