using System;
using System.Collections.Generic;
using System.Linq;
using PriveTro.Pro.Core.Models.Routing;

namespace PriveTro.Pro.Core.Services.Routing;

/// <summary>
/// Avalia entradas (providers) + mixers + saídas de um RoutingTemplate e devolve 16
/// canais CRSF (172-1811, neutro 992). Não toca saídas físicas: só transforma o template.
/// </summary>
public sealed class RoutingEngine
{
    private readonly InputProviderRegistry _providers;
    /// <summary>
    /// Normalized 0..1 state per output id, kept across ticks; the trigger and increment modes
    /// depend on it persisting.
    /// </summary>
    private readonly Dictionary<string, double> _outputState = new Dictionary<string, double>();
    /// <summary>Estado do "disparo" para modo gatilho por borda — chave: mixerId.</summary>
    private readonly Dictionary<string, bool> _triggerFireState = new Dictionary<string, bool>();
    /// <summary>
    /// Reset by SetTemplate so the first tick after a template change does not get a stale elapsed
    /// time.
    /// </summary>
    private DateTime _lastTickUtc = DateTime.UtcNow;
    /// <summary>Valores de entrada do último tick (lidos dos providers) — para o label de monitor.</summary>
    public IReadOnlyDictionary<string, double> LastInputValues { get; private set; } = new Dictionary<string, double>();

    /// <summary>Saída de mixer do último tick (para monitor)</summary>
    public IReadOnlyDictionary<string, double> LastMixerContributions { get; private set; } = new Dictionary<string, double>();

    /// <summary>Valores de saída normalizados do último tick (para monitor)</summary>
    public IReadOnlyDictionary<string, double> LastOutputValues { get; private set; } = new Dictionary<string, double>();

    /// <summary>Canais (1-based) ativos no template atual</summary>
    public IReadOnlyCollection<int> ActiveChannels { get; private set; } = Array.Empty<int>();

    /// <summary>Cria o motor com o registro de providers injetado.</summary>
    public RoutingEngine(InputProviderRegistry providers)
    {
        _providers = providers;
    }

    /// <summary>True quando há um template com pelo menos uma saída.</summary>
    public bool HasActiveTemplate => _template != null && _template.Outputs.Count > 0;

    /// <summary>Template atualmente aplicado (somente leitura) — usado pela UI de monitor.</summary>
    public RoutingTemplate? ActiveTemplate => _template;

    private readonly object _tick = new object();
    private RoutingTemplate? _template;
    /// <summary>Template aplicado. Guarda a lista de canais ativos.</summary>
    public void SetTemplate(RoutingTemplate? template)
    {
        lock (_tick)
        {
            _template = template;
            // Clearing the state makes a new template start from its defaults instead of
            // inheriting the old toggles and levels.
            _outputState.Clear();
            _triggerFireState.Clear();
            _lastTickUtc = DateTime.UtcNow;

            if (template == null)
            {
                ActiveChannels = Array.Empty<int>();
                return;
            }

            foreach (var output in template.Outputs)
            {
                // Every output starts at 0.0; for an "arm" output the arm path of ConvertToPwm
                // turns that into 992, the neutral value.
                _outputState[output.Id] = 0.0;
            }

            // Outputs whose channel lies outside 1..16 are left out, matching the skip in
            // Evaluate.
            ActiveChannels = template.Outputs.Select(o => o.Channel).Where(c => c >= 1 && c <= 16).Distinct().ToArray();
        }
    }

    /// <summary>Saída que usa um dado canal (1-based) — para log e diagnóstico.</summary>
    public RoutingOutput? OutputForChannel(int channel1Based)
    {
        // Read without the lock; a local copy keeps one template for the whole search.
        var tmpl = _template;
        return tmpl?.Outputs.FirstOrDefault(o => o.Channel == channel1Based);
    }

    /// <summary>Roda um ciclo. Sempre devolve 16 valores CRSF (neutro 992 se sem template).</summary>
    public int[] Evaluate()
    {
        var channels = new int[16];
        for (int i = 0; i < 16; i++)
        {
            channels[i] = 992;
        }

        lock (_tick)
        {
            if (_template == null)
            {
                return channels;
            }

            var now = DateTime.UtcNow;
            var elapsed = (now - _lastTickUtc).TotalSeconds;
            // A gap above 0.5 s, such as a stall, or a backwards clock counts as zero so that
            // increment outputs do not jump.
            if (elapsed < 0 || elapsed > 0.5)
            {
                elapsed = 0; // descarta dt absurdo
            }
            _lastTickUtc = now;

            // 1) Lê entradas normalizadas (0..1)
            var inputs = new Dictionary<string, double>(_template.Inputs.Count);
            foreach (var input in _template.Inputs)
            {
                var provider = _providers.Get(input.ProviderId);
                var value = provider != null ? provider.Read(input.SourceKey) : 0.0;
                inputs[input.Id] = value;
            }

            // 2) Mixers
            var mixerContribs = new Dictionary<string, double>(_template.Mixers.Count);
            var delta = new Dictionary<string, double>();
            foreach (var mixer in _template.Mixers)
            {
                // A missing input id leaves inputValue at 0.
                inputs.TryGetValue(mixer.FromInputId, out var inputValue);
                var contrib = InvokeMixer(mixer, inputValue, elapsed);
                mixerContribs[mixer.Id] = contrib;

                switch (mixer.Mode)
                {
                    case "millimetrica":
                    case "direct":
                        _outputState[mixer.ToOutputId] = Clamp01(contrib);
                        break;
                    case "trigger":
                    case "toggle":
                        // contrib is 1 only on the rising-edge tick, so each press flips the
                        // output once; if several mixers toggle the same output in one tick, they
                        // cancel out in pairs.
                        if (contrib > 0.5)
                        {
                            _outputState[mixer.ToOutputId] = _outputState.GetValueOrDefault(mixer.ToOutputId) > 0.5 ? 0.0 : 1.0;
                        }
                        break;
                    case "increment":
                    case "momentary":
                        delta.TryGetValue(mixer.ToOutputId, out var current);
                        delta[mixer.ToOutputId] = current + contrib;
                        break;
                }
            }

            // Increment contributions to one output are summed first and applied once, scaled by
            // elapsed, so opposing up and down mixers cancel out.
            foreach (var kvp in delta)
            {
                _outputState.TryGetValue(kvp.Key, out var old);
                _outputState[kvp.Key] = Clamp01(old + kvp.Value * elapsed);
            }

            // 3) Saídas ⇒ PWM CRSF (clamp 172-1811; neutro 992)
            foreach (var output in _template.Outputs)
            {
                if (output.Channel < 1 || output.Channel > 16)
                {
                    continue;
                }

                // Outputs with no state read 0.0, the bottom of the range, not the 992 neutral.
                var norm = _outputState.TryGetValue(output.Id, out var n) ? n : 0.0;
                channels[output.Channel - 1] = ConvertToPwm(norm, output);
            }

            LastInputValues = inputs;
            LastMixerContributions = mixerContribs;
            // Copied so that monitor readers never see the live dictionary being changed.
            LastOutputValues = new Dictionary<string, double>(_outputState);
        }

        return channels;
    }

    /// <summary>Aplica o mixer de acordo com seu modo.</summary>
    private double InvokeMixer(RoutingMixer mixer, double input, double elapsed)
    {
        switch (mixer.Mode)
        {
            case "millimetrica":
            case "direct":
            {
                var scale = RoutingTemplateLoader.GetDouble(mixer.Params, "scale", RoutingTemplateLoader.GetDouble(mixer.Params, "gain", 1.0));
                var offset = RoutingTemplateLoader.GetDouble(mixer.Params, "offset", 0.0);
                var curve = RoutingTemplateLoader.GetDouble(mixer.Params, "curve", 0.0);
                var raw = input * scale + offset;
                return Shape01(raw, curve);
            }
            case "trigger":
            case "toggle":
            {
                // The held state is stored on every tick so that the next tick can detect a new
                // press.
                var isHeld = input > 0.5;
                _triggerFireState.TryGetValue(mixer.Id, out var wasFired);
                _triggerFireState[mixer.Id] = isHeld;
                return (isHeld && !wasFired) ? 1.0 : 0.0;
            }
            case "increment":
            case "momentary":
            {
                if (input < 0.5)
                {
                    return 0.0;
                }
                // Per-second rate in percent, so the default 50 is 0.5 per second, the full range
                // in 2 s.
                var stepPerSecond = RoutingTemplateLoader.GetDouble(mixer.Params, "stepPerSecond", RoutingTemplateLoader.GetDouble(mixer.Params, "rate", 50.0)) / 100.0;
                var direction = RoutingTemplateLoader.GetString(mixer.Params, "direction", "up");
                return direction == "down" ? -stepPerSecond : stepPerSecond;
            }
            default:
                return 0.0;
        }
    }

    /// <summary>
    /// Referência neutra e calibração de saída (normalizado → CRSF por output). Valor clampado 172-1811.
    /// SafetyRole "arm": faixa 992-1811 (0 ⇒ neutro 992).
    /// UseCalibration: se ativado, mapeia normalized para µs usando points MIN/CENTER/MAX das saídas.
    /// </summary>
    public static int ConvertToPwm(double normalized, RoutingOutput output)
    {
        var v = Clamp01(normalized);
        if (output.UseCalibration)
        {
            var us = NormalizedToUs(output, v);
            return UsToCrsf(us);
        }
        if (output.SafetyRole == "arm")
        {
            // Example: 0 maps to 992 and 1 maps to 1811 (992 + 819), so an arm output never goes
            // below neutral.
            return (int)Math.Round(992 + v * 819.0);
        }
        // Example: 0.5 maps to 172 + 819.5, which rounds to 992.
        return (int)Math.Round(172 + (v * (1811 - 172)));
    }

    /// <summary>Converte normalizado (0..1) em µs usando MIN_us/CENTER_us/MAX_us calibrados da saída.</summary>
    public static int NormalizedToUs(RoutingOutput o, double normalized)
    {
        var v = Clamp01(normalized);
        if (v <= 0.5)
        {
            // Piecewise linear mapping, so 0.5 always lands exactly on CenterUs even when the
            // center is off middle.
            return (int)Math.Round(o.MinUs + (v / 0.5) * (o.CenterUs - o.MinUs));
        }
        return (int)Math.Round(o.CenterUs + ((v - 0.5) / 0.5) * (o.MaxUs - o.CenterUs));
    }

    /// <summary>Converte µs para CRSF (172-1811, neutro 992 = 1500µs).</summary>
    public static int UsToCrsf(int us)
    {
        // 988..2012 µs is stretched linearly over 172..1811; example: 1500 µs gives 991.5, which
        // rounds to 992.
        var pwm = 172.0 + ((us - 988) / (2012.0 - 988)) * (1811 - 172);
        return (int)Math.Round(Math.Clamp(pwm, 172, 1811));
    }

    /// <summary>Converte CRSF (172-1811) para µs.</summary>
    public static int CrsfToUs(int pwm)
    {
        var us = 988 + ((Math.Clamp(pwm, 172, 1811) - 172) / 1639.0) * (2012 - 988);
        return (int)Math.Round(us);
    }

    private static double Shape01(double t, double curve)
    {
        t = Clamp01(t);
        // A near-zero curve returns t unchanged, so the cubic step is skipped.
        if (Math.Abs(curve) < 0.000001) return t;
        var centered = (t * 2) - 1;
        var c = Math.Clamp(curve, -1, 1);
        // This blends linear and cubic on -1..1; the endpoints 0 and 1 and the midpoint 0.5 stay
        // fixed for any curve.
        return Clamp01(((1 - Math.Abs(c)) * centered + (Math.Abs(c) * centered * centered * centered) + 1) / 2);
    }

    private static double Clamp01(double value) => value < 0 ? 0 : (value > 1 ? 1 : value);
}
