/*
 * Exercises routing templates from disk through to channel values. RoutingTemplateStore lays out
 * its folders, lists templates, loads them by id and imports them. RoutingTemplateLoader validates
 * and serializes. RoutingEngine reads inputs through an InputProviderRegistry and returns channel
 * values on each Evaluate call. Output Channel numbers are 1-based, so Channel n is index n−1 of
 * the result. Mixers keep state between calls: ramps depend on elapsed time and toggles on input
 * edges, which is why some tests sleep or poll.
 */
using PriveTro.Pro.Core.Models.Routing;
using PriveTro.Pro.Core.Services.Routing;

namespace PriveTro.Pro.Core.Tests;

/// <summary>
/// Store, loader and engine joined as MainViewModel joins them: the store lists and loads a
/// template by id, the loader validates it and the engine turns provider inputs into channels.
/// </summary>
public class RoutingTests
{
    /// <summary>Feeds set values under the provider id a template names.</summary>
    private sealed class HeldInputs : IInputProvider
    {
        public HeldInputs(string providerId) => ProviderId = providerId;
        public Dictionary<string, double> Values { get; } = new();
        public string ProviderId { get; }
        public IEnumerable<InputDescriptor> Enumerate() => Array.Empty<InputDescriptor>();
        /// <summary>
        /// Unset keys read as 0.0 through GetValueOrDefault, so only pressed inputs need entries.
        /// </summary>
        public double Read(string sourceKey) => Values.GetValueOrDefault(sourceKey);
    }

    /// <summary>
    /// Registers the held inputs under the given provider id before the engine takes the template,
    /// so template inputs naming that provider read from them.
    /// </summary>
    private static (RoutingEngine Engine, HeldInputs Inputs) Run(RoutingTemplate template, string providerId)
    {
        var inputs = new HeldInputs(providerId);
        var registry = new InputProviderRegistry();
        registry.Register(inputs);
        var engine = new RoutingEngine(registry);
        engine.SetTemplate(template);
        return (engine, inputs);
    }

    [Fact]
    public void SeededLowriderLoadsAndHoldingFrontLeftUpRaisesChannel4()
    {
        var store = new RoutingTemplateStore();
        // EnsureLayout runs first so the store's folders and seeded templates exist before List
        // and LoadById.
        store.EnsureLayout();
        var info = store.List().Single(i => i.Id == RoutingTemplateStore.LowriderTemplateId);
        Assert.True(info.Valid);
        var (template, result) = store.LoadById(RoutingTemplateStore.LowriderTemplateId);
        Assert.True(result.Ok, string.Join("\n", result.Errors));

        // Every key the template names is one the keyboard provider reads.
        var keys = new KeyboardProvider().Enumerate().Select(d => d.SourceKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Assert.All(template!.Inputs, i => Assert.Contains(i.SourceKey, keys));

        var (engine, inputs) = Run(template, "keyboard");
        var frontLeftUp = template.Inputs.Single(i => i.Id == "in_flu").SourceKey;
        inputs.Values[frontLeftUp] = 1.0;
        int ch4;
        // The channel ramps over time instead of jumping, so CH4 is polled every 50 ms for up to 5
        // s until it rises above 992.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        do
        {
            Thread.Sleep(50);
            ch4 = engine.Evaluate()[3];
        } while (ch4 <= 992 && DateTime.UtcNow < deadline);
        Assert.True(ch4 > 992, $"CH4 stayed at {ch4}");

        inputs.Values[frontLeftUp] = 0.0;
        // After release the value holds: two reads 100 ms apart must match and stay above 992.
        var released = engine.Evaluate()[3];
        Thread.Sleep(100);
        Assert.Equal(released, engine.Evaluate()[3]);
        Assert.True(released > 992);
    }

    [Fact]
    public void EditorSavedTemplateValidatesLoadsAndEvaluates()
    {
        // Shaped as RoutingEditorViewModel.BuildTemplate writes it, schema version left at its default.
        var t = new RoutingTemplate { TemplateId = Guid.NewGuid().ToString(), Meta = { Name = "Editor profile" } };
        t.Inputs.Add(new RoutingInput { Id = "in_a", Type = "button", ProviderId = "keyboard", SourceKey = "A" });
        t.Inputs.Add(new RoutingInput { Id = "in_b", Type = "button", ProviderId = "keyboard", SourceKey = "B" });
        t.Inputs.Add(new RoutingInput { Id = "in_x", Type = "axis", ProviderId = "keyboard", SourceKey = "X" });
        t.Outputs.Add(new RoutingOutput { Id = "out_servo", Type = "servo", Channel = 3 });
        t.Outputs.Add(new RoutingOutput { Id = "out_toggle", Type = "toggle", Channel = 4 });
        t.Outputs.Add(new RoutingOutput { Id = "out_direct", Type = "servo", Channel = 6 });
        t.Mixers.Add(new RoutingMixer { Id = "m_mom", FromInputId = "in_a", ToOutputId = "out_servo", Mode = "momentary", Params = { ["direction"] = "up", ["rate"] = 2000.0 } });
        t.Mixers.Add(new RoutingMixer { Id = "m_tog", FromInputId = "in_b", ToOutputId = "out_toggle", Mode = "toggle" });
        t.Mixers.Add(new RoutingMixer { Id = "m_dir", FromInputId = "in_x", ToOutputId = "out_direct", Mode = "direct", Params = { ["gain"] = 0.5 } });

        var validation = RoutingTemplateLoader.Validate(t);
        Assert.True(validation.Ok, string.Join("\n", validation.Errors));

        var store = new RoutingTemplateStore();
        store.EnsureLayout();
        // The file name is not the template id, so LoadById has to find this file through the
        // TemplateId stored inside it.
        var path = Path.Combine(store.UserDir, "Editor-profile.json");
        File.WriteAllText(path, RoutingTemplateLoader.Serialize(t, false));
        try
        {
            var (loaded, result) = store.LoadById(t.TemplateId);
            Assert.True(result.Ok, string.Join("\n", result.Errors));

            var (engine, inputs) = Run(loaded!, "keyboard");
            inputs.Values["X"] = 1.0;
            inputs.Values["B"] = 1.0;
            inputs.Values["A"] = 1.0;
            // The 100 ms lets the momentary ramp reach its top. The first Evaluate also sees B's
            // rising edge.
            Thread.Sleep(100);
            var ch = engine.Evaluate();
            Assert.Equal(1811, ch[2]);  // momentary: held at rate 2000 it tops out in 50 ms (the default 50 would be near 254)
            Assert.Equal(992, ch[5]);   // direct: full input at gain 0.5 is the middle
            Assert.Equal(1811, ch[3]);  // toggle: first press turns it on
            // Releasing B leaves the toggle on; only the next rising edge flips it back to 172.
            inputs.Values["B"] = 0.0;
            Assert.Equal(1811, engine.Evaluate()[3]);
            inputs.Values["B"] = 1.0;
            Assert.Equal(172, engine.Evaluate()[3]);   // second press turns it off
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ArmOutputStartsAtNeutral()
    {
        var t = new RoutingTemplate { TemplateId = "arm", Meta = { Name = "Arm" } };
        t.Inputs.Add(new RoutingInput { Id = "in_arm", Type = "button", ProviderId = "keyboard", SourceKey = "A" });
        t.Outputs.Add(new RoutingOutput { Id = "out_arm", Type = "toggle", Channel = 5, SafetyRole = "arm" });
        t.Mixers.Add(new RoutingMixer { Id = "m_arm", FromInputId = "in_arm", ToOutputId = "out_arm", Mode = "toggle" });

        var (engine, inputs) = Run(t, "keyboard");
        // An arm output starts at 992, unlike the plain toggle above, whose off state is 172.
        Assert.Equal(992, engine.Evaluate()[4]);   // disarmed before any input
        inputs.Values["A"] = 1.0;
        Assert.Equal(1811, engine.Evaluate()[4]);  // first press arms
    }

    [Fact]
    public void ProportionalMixerWithNegativeCurveKeepsItsEndpoints()
    {
        var t = new RoutingTemplate { TemplateId = "curve", Meta = { Name = "Curve" } };
        t.Inputs.Add(new RoutingInput { Id = "in_x", Type = "axis", ProviderId = "keyboard", SourceKey = "X" });
        t.Outputs.Add(new RoutingOutput { Id = "out", Type = "servo", Channel = 1 });
        t.Mixers.Add(new RoutingMixer { Id = "m", FromInputId = "in_x", ToOutputId = "out", Mode = "millimetrica", Params = { ["curve"] = -1.0 } });

        var (engine, inputs) = Run(t, "keyboard");
        // With curve -1, input 0 still maps to 172 and full input to 1811; the curve must not move
        // either endpoint.
        Assert.Equal(172, engine.Evaluate()[0]);
        inputs.Values["X"] = 1.0;
        Assert.Equal(1811, engine.Evaluate()[0]);
    }

    [Fact]
    public void InvalidTemplateIsRefusedWithItsMessages()
    {
        var t = new RoutingTemplate { TemplateId = "bad", Meta = { Name = "Bad" } };
        // The template has three faults: an input without a Type, channel 17, and the unknown mode
        // 'spin'. The assertions check the messages for the last two.
        t.Inputs.Add(new RoutingInput { Id = "in", ProviderId = "keyboard", SourceKey = "A" });
        t.Outputs.Add(new RoutingOutput { Id = "out", Type = "servo", Channel = 17 });
        t.Mixers.Add(new RoutingMixer { Id = "m", FromInputId = "in", ToOutputId = "out", Mode = "spin" });
        var source = Path.Combine(TestDataFolder.Root, "bad-template.json");
        File.WriteAllText(source, RoutingTemplateLoader.Serialize(t, false));

        var store = new RoutingTemplateStore();
        // A refused import returns null info together with the validation errors, and nothing
        // named after the template appears in CommunityDir.
        var (info, result) = store.Import(source);

        Assert.Null(info);
        Assert.Contains(result.Errors, e => e.Contains("channel 17"));
        Assert.Contains(result.Errors, e => e.Contains("'spin'"));
        Assert.DoesNotContain(Directory.EnumerateFiles(store.CommunityDir), f => f.Contains("Bad"));
    }
}
