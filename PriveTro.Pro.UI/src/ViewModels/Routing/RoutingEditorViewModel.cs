/*
 * Backs a node-graph editor in which input nodes feed mixer nodes that drive output nodes, and
 * keeps a live simulation of the result. A template is unpacked into the Nodes and Connections
 * collections, and BuildTemplate packs them back. Each edit stores a serialized snapshot on the
 * undo stack. Structural commands record it at once, while property and text edits are batched by
 * a 500 ms timer. A 40 ms timer rebuilds the engine's template whenever the graph is dirty and
 * then refreshes one row per output. The _loading and _restoring flags stop change tracking while
 * the graph is being rebuilt.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models.Routing;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.Core.Services.Routing;

namespace PriveTro.Pro.UI.ViewModels.Routing;

public partial class RoutingEditorViewModel : ObservableObject
{
    private readonly RoutingTemplateStore _store;
    private readonly InputProviderRegistry _registry = new();
    /// <summary>
    /// Runs the editor's graph without the store. _simDirty starts true so the first tick builds
    /// the engine template.
    /// </summary>
    private readonly RoutingEngine _simEngine;
    private readonly DispatcherTimer _simTimer;
    private bool _simDirty = true;
    /// <summary>
    /// Stays fixed through edits, undo and saves, so every snapshot and saved file carries the same
    /// id.
    /// </summary>
    private string _templateId;
    private readonly DateTime _createdAt;

    public ObservableCollection<RoutingNodeViewModel> Nodes { get; } = new();
    public ObservableCollection<RoutingConnectionViewModel> Connections { get; } = new();
    public ObservableCollection<SimOutputRowViewModel> SimOutputs { get; } = new();
    public RoutingPendingConnectionViewModel PendingConnection { get; }
    /// <summary>
    /// These derive from the stacks, so NotifyHistory must raise their change events after every
    /// push or pop.
    /// </summary>
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string SavedTemplateId { get; private set; }
    public event Action CloseRequested;

    /// <summary>
    /// The generated On...Changed hooks below route text edits into history and keep HasSelection
    /// current.
    /// </summary>
    [ObservableProperty] private RoutingNodeViewModel _selectedNode;
    [ObservableProperty] private string _templateName = "My routing profile";
    [ObservableProperty] private string _templateAuthor = "";
    [ObservableProperty] private string _templateNotes = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isSimulating = true;
    [ObservableProperty] private bool _isModified;

    /// <summary>
    /// Each entry is a whole serialized template. _baseline holds the last committed state, and
    /// that state is what gets pushed when a new change is recorded.
    /// </summary>
    private readonly System.Collections.Generic.Stack<string> _undo = new();
    private readonly System.Collections.Generic.Stack<string> _redo = new();
    private string _baseline = "";
    /// <summary>
    /// While either flag is set, node, meta and collection edits do not mark the editor modified or
    /// record history.
    /// </summary>
    private bool _loading;
    private bool _restoring;
    private DispatcherTimer _commitTimer;

    public string[] ProviderOptions { get; } = { "keyboard", "directinput" };
    public string[] InTypeOptions { get; } = { "button", "axis" };
    public string[] ModeOptions { get; } = { "momentary", "toggle", "direct" };
    public string[] DirectionOptions { get; } = { "up", "down" };
    public string[] OutTypeOptions { get; } = { "servo", "toggle" };
    /// <summary>
    /// The empty first entry means the output has no safety role.
    /// </summary>
    public string[] SafetyRoleOptions { get; } = { "", "steering-like", "throttle-like", "brake-like" };
    public bool HasSelection => SelectedNode != null;

    // Nodes that arrived without a saved position (e.g. built-in templates).
    // They get an automatic column layout in Load() once everything is added.
    private readonly System.Collections.Generic.HashSet<RoutingNodeViewModel> _needLayout = new();

    public RoutingEditorViewModel(DirectInputService di, RoutingTemplateStore store, RoutingTemplate initial)
    {
        _store = store;
        _registry.Register(new DirectInputProvider(di));
        _registry.Register(new KeyboardProvider());

        _simEngine = new RoutingEngine(_registry);
        PendingConnection = new RoutingPendingConnectionViewModel(this);
        // With no initial template, the editor gets a fresh id and a UTC creation time.
        _templateId = initial?.TemplateId ?? Guid.NewGuid().ToString();
        _createdAt = initial?.Meta?.CreatedAt ?? DateTime.UtcNow;
        // Loading happens before the collection handlers are attached, so it neither dirties the
        // simulation through them nor records history.
        if (initial != null) Load(initial);

        // Any topology change invalidates the simulation engine (tick) and
        // connector states. Position changes are handled per node, in NewNode.
        Connections.CollectionChanged += (_, _) => { _simDirty = true; RecomputeConnectorStates(); if (!_loading) IsModified = true; };
        Nodes.CollectionChanged += (_, _) => { _simDirty = true; if (!_loading) IsModified = true; };

        // Taken after loading, so the first undo returns to exactly the loaded graph.
        _baseline = SerializeCurrent();

        // Ticks start at once and keep running until Stop is called, subject to IsSimulating.
        _simTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _simTimer.Tick += SimTick;
        _simTimer.Start();
    }

    /// <summary>
    /// Text edits are batched like slider drags, so typing a name yields one history entry once
    /// typing pauses for 500 ms.
    /// </summary>
    private void MarkMetaEdited()
    {
        if (_loading || _restoring) return;
        IsModified = true;
        ScheduleCommit();
    }

    /// <summary>
    /// HasSelection is computed, so its change has to be announced by hand.
    /// </summary>
    partial void OnSelectedNodeChanged(RoutingNodeViewModel value) => OnPropertyChanged(nameof(HasSelection));
    partial void OnTemplateNameChanged(string value) => MarkMetaEdited();
    partial void OnTemplateAuthorChanged(string value) => MarkMetaEdited();
    partial void OnTemplateNotesChanged(string value) => MarkMetaEdited();

    /// <summary>
    /// The finally clears the flag and the modified state even if LoadCore throws, because setters
    /// run during loading would otherwise leave the editor flagged as modified.
    /// </summary>
    private void Load(RoutingTemplate t)
    {
        _loading = true;
        try { LoadCore(t); }
        finally { _loading = false; IsModified = false; }
    }

    /// <summary>
    /// Mixers are read last because they wire themselves to nodes already in map. The keys carry
    /// "in:" and "out:" prefixes, so an input and an output sharing an id stay separate. A mixer
    /// whose FromInputId or ToOutputId matches nothing stays unwired on that side. A blank name
    /// keeps the current TemplateName.
    /// </summary>
    private void LoadCore(RoutingTemplate t)
    {
        TemplateName = string.IsNullOrWhiteSpace(t.Meta?.Name) ? TemplateName : t.Meta.Name;
        TemplateAuthor = t.Meta?.Author ?? "";
        TemplateNotes = t.Meta?.Description ?? "";
        var map = new System.Collections.Generic.Dictionary<string, RoutingNodeViewModel>();
        foreach (var inp in t.Inputs)
        {
            var n = NewNode(RoutingNodeKind.Input, inp.Id);
            n.Title = string.IsNullOrWhiteSpace(inp.Name) ? inp.Id : inp.Name;
            n.InProviderId = string.IsNullOrWhiteSpace(inp.ProviderId) ? "keyboard" : inp.ProviderId;
            n.InType = string.IsNullOrWhiteSpace(inp.Type) ? "button" : inp.Type;
            n.InSourceKey = inp.SourceKey;
            ReadPos(n, inp.Editor, 0);
            Nodes.Add(n);
            map["in:" + inp.Id] = n;
        }
        foreach (var o in t.Outputs)
        {
            var n = NewNode(RoutingNodeKind.Output, o.Id);
            n.Title = string.IsNullOrWhiteSpace(o.Name) ? o.Id : o.Name;
            n.OutChannel = o.Channel;
            n.OutType = string.IsNullOrWhiteSpace(o.Type) ? "servo" : o.Type;
            n.OutSafetyRole = o.SafetyRole ?? "";
            n.OutUseCalibration = o.UseCalibration;
            n.OutMinUs = o.MinUs; n.OutCenterUs = o.CenterUs; n.OutMaxUs = o.MaxUs;
            ReadPos(n, o.Editor, 640);
            Nodes.Add(n);
            map["out:" + o.Id] = n;
        }
        foreach (var m in t.Mixers)
        {
            var n = NewNode(RoutingNodeKind.Mixer, m.Id);
            n.Title = "Mixer";
            n.MixMode = string.IsNullOrWhiteSpace(m.Mode) ? "momentary" : m.Mode;
            // Missing params fall back to defaults: direction up, rate 60, gain 1.
            n.MixDirection = RoutingTemplateLoader.GetString(m.Params, "direction", "up");
            n.MixRate = RoutingTemplateLoader.GetDouble(m.Params, "rate", 60.0);
            n.MixGain = RoutingTemplateLoader.GetDouble(m.Params, "gain", 1.0);
            ReadPos(n, m.Editor, 320);
            Nodes.Add(n);
            map["mix:" + m.Id] = n;
            if (map.TryGetValue("in:" + m.FromInputId, out var ip))
                Connections.Add(new RoutingConnectionViewModel(ip.Output[0], n.Input[0]));
            if (map.TryGetValue("out:" + m.ToOutputId, out var op))
                Connections.Add(new RoutingConnectionViewModel(n.Output[0], op.Input[0]));
        }
        // Nodes without a saved editor position (e.g. built-in templates)
        // would all pile up at the same coordinates - arrange them in columns.
        LayoutColumn(Nodes.Where(x => x.IsInput && _needLayout.Contains(x)), 20);
        LayoutColumn(Nodes.Where(x => x.IsMixer && _needLayout.Contains(x)), 340);
        LayoutColumn(Nodes.Where(x => x.IsOutput && _needLayout.Contains(x)), 660);
        _needLayout.Clear();
        // Summaries are refreshed only after every property is set, so each reflects the final
        // values.
        foreach (var node in Nodes) node.RefreshSummary();
        RecomputeConnectorStates();
    }

    /// <summary>
    /// Both coordinates must be present, and NaN marks a missing one. Such a node gets a per-kind
    /// placeholder at y 40 and is queued for LayoutColumn.
    /// </summary>
    private void ReadPos(RoutingNodeViewModel n, System.Collections.Generic.IDictionary<string, object> ed, double defX)
    {
        var x = RoutingTemplateLoader.GetDouble(ed, "x", double.NaN);
        var y = RoutingTemplateLoader.GetDouble(ed, "y", double.NaN);
        if (double.IsNaN(x) || double.IsNaN(y))
        {
            n.Location = new Point(defX, 40);
            _needLayout.Add(n);
        }
        else n.Location = new Point(x, y);
    }

    private static void LayoutColumn(System.Collections.Generic.IEnumerable<RoutingNodeViewModel> nodes, double x)
    {
        int i = 0;
        foreach (var n in nodes) { n.Location = new Point(x, 40 + 100 * i); i++; }
    }

    /// <summary>
    /// Inputs get only an output dot, outputs only an input dot, and mixers get one of each. Other
    /// code relies on this layout when it reads Input[0] or Output[0].
    /// </summary>
    private RoutingNodeViewModel NewNode(RoutingNodeKind kind, string id)
    {
        var n = new RoutingNodeViewModel { Kind = kind, NodeId = id };
        if (kind == RoutingNodeKind.Input)
            n.Output.Add(new RoutingConnectorViewModel { Title = "out", IsOutput = true, Owner = n });
        else if (kind == RoutingNodeKind.Output)
            n.Input.Add(new RoutingConnectorViewModel { Title = "in", IsOutput = false, Owner = n });
        else
        {
            n.Input.Add(new RoutingConnectorViewModel { Title = "in", IsOutput = false, Owner = n });
            n.Output.Add(new RoutingConnectorViewModel { Title = "out", IsOutput = true, Owner = n });
        }
        n.PropertyChanged += (_, e) =>
        {
            if (_loading || _restoring) return;
            if (e.PropertyName == nameof(RoutingNodeViewModel.Summary)) return; // computed from other props
            // A move still marks the editor modified and schedules a history entry, but it leaves
            // the engine template alone.
            if (e.PropertyName != nameof(RoutingNodeViewModel.Location)) _simDirty = true; // params feed the tick, not the layout
            IsModified = true;
            ScheduleCommit();
        };
        return n;
    }

    [RelayCommand]
    private void AddInput()
    {
        var n = NewNode(RoutingNodeKind.Input, Guid.NewGuid().ToString("N"));
        // Counts are taken before the add. With two inputs present, the new one is "Key 3", placed
        // at y 40 + 90 × 2 = 220.
        n.Title = "Key " + (Nodes.Count(x => x.IsInput) + 1);
        n.Location = new Point(20, 40 + 90 * Nodes.Count(x => x.IsInput));
        n.RefreshSummary();
        Nodes.Add(n);
        SelectedNode = n;
        CommitChange();
    }

    [RelayCommand]
    private void AddMixer()
    {
        var n = NewNode(RoutingNodeKind.Mixer, Guid.NewGuid().ToString("N"));
        n.Title = "Mixer";
        n.Location = new Point(340, 40 + 90 * Nodes.Count(x => x.IsMixer));
        n.RefreshSummary();
        Nodes.Add(n);
        SelectedNode = n;
        CommitChange();
    }

    [RelayCommand]
    private void AddOutput()
    {
        var n = NewNode(RoutingNodeKind.Output, Guid.NewGuid().ToString("N"));
        int existing = Nodes.Count(x => x.IsOutput);
        n.Title = "Servo " + (existing + 1);
        n.OutChannel = SuggestChannel();
        n.Location = new Point(660, 40 + 90 * existing);
        n.RefreshSummary();
        Nodes.Add(n);
        SelectedNode = n;
        CommitChange();
    }

    /// <summary>
    /// Picks the lowest unused channel from 3 to 16, skipping 5. If outputs already use 3 and 4,
    /// the result is 6. When all are taken it returns 3, even though 3 is in use.
    /// </summary>
    private int SuggestChannel()
    {
        var used = Nodes.Where(x => x.IsOutput).Select(x => x.OutChannel).ToHashSet();
        for (int ch = 3; ch <= 16; ch++)
        {
            if (ch == 5) continue;
            if (!used.Contains(ch)) return ch;
        }
        return 3;
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        var n = SelectedNode;
        if (n == null) return;
        // Links touching the node go first, so no connection is left pointing at a removed
        // connector.
        foreach (var c in Connections.Where(c => n.Input.Contains(c.Target) || n.Input.Contains(c.Source)
                                              || n.Output.Contains(c.Source) || n.Output.Contains(c.Target)).ToList())
            Connections.Remove(c);
        Nodes.Remove(n);
        SelectedNode = null;
        RecomputeConnectorStates();
        CommitChange();
    }

    /// <summary>
    /// Gives no history entry of its own, because each Location change goes through the node
    /// handler and is batched by ScheduleCommit.
    /// </summary>
    [RelayCommand]
    private void AutoArrange()
    {
        var mixers = Nodes.Where(n => n.IsMixer).ToList();
        var inputs = Nodes.Where(n => n.IsInput).ToList();
        var outputs = Nodes.Where(n => n.IsOutput).ToList();

        // With no mixers, inputs stack at x 40 and outputs at x 720, 96 apart, in their current
        // order.
        if (mixers.Count == 0)
        {
            PlaceColumn(inputs.Select((n, i) => (n, 40 + i * 96.0)), 40, 96);
            PlaceColumn(outputs.Select((n, i) => (n, 40 + i * 96.0)), 720, 96);
            return;
        }

        // Mixers are placed first because the output and input passes read their new Y values.
        for (int i = 0; i < mixers.Count; i++) mixers[i].Location = new Point(380, 40 + i * 120.0);

        // Outputs follow their mixer, inputs fan toward their mixers.
        PlaceColumn(outputs.Select(o =>
        {
            var toMixer = o.Input.Count > 0
                ? Connections.FirstOrDefault(c => c.Target == o.Input[0])
                : null;
            // An output follows the first mixer feeding it. An unwired output asks for y 40.
            return (o, toMixer != null ? toMixer.Source.Owner.Location.Y : 40.0);
        }), 720, 96);

        PlaceColumn(inputs.Select(inp =>
        {
            var ys = inp.Output.Count > 0
                ? Connections.Where(c => c.Source == inp.Output[0]).Select(c => c.Target.Owner.Location.Y).ToList()
                : new System.Collections.Generic.List<double>();
            // An input feeding mixers at y 40 and 160 asks for their average, 100.
            return (inp, ys.Count > 0 ? ys.Average() : 40.0);
        }), 40, 96);
    }

    /// <summary>
    /// Places items in order of desired Y, each at least minGap below the last. Desired 40, 40 and
    /// 160 with a gap of 96 give 40, 136 and 232.
    /// </summary>
    private static void PlaceColumn(System.Collections.Generic.IEnumerable<(RoutingNodeViewModel node, double desiredY)> items,
        double x, double minGap)
    {
        double floor = double.NegativeInfinity;
        foreach (var it in items.OrderBy(t => t.desiredY))
        {
            double y = Math.Max(it.desiredY, floor + minGap);
            it.node.Location = new Point(x, y);
            floor = y;
        }
    }

    /// <summary>
    /// Accepts the two dots in either order and orients them as source and destination. Any
    /// rejection only sets Status and leaves the graph unchanged.
    /// </summary>
    public void TryConnect(RoutingConnectorViewModel a, RoutingConnectorViewModel b)
    {
        RoutingConnectorViewModel src, dst;
        if (a.IsOutput && !b.IsOutput) { src = a; dst = b; }
        else if (b.IsOutput && !a.IsOutput) { src = b; dst = a; }
        else { Status = "Connect an output dot to an input dot."; return; }

        // DAW-style graph checks: Input -> Mixer -> Output, one per dot.
        bool allowed = (src.Owner.IsInput && dst.Owner.IsMixer) || (src.Owner.IsMixer && dst.Owner.IsOutput);
        if (!allowed) { Status = "Allowed wiring: Input -> Mixer -> Output."; return; }

        // A new link replaces the mixer's existing link on that side, so each mixer keeps at most
        // one incoming and one outgoing link. Input nodes may still feed several mixers, and an
        // output may be fed by several.
        if (dst.Owner.IsMixer)
            foreach (var c in Connections.Where(c => c.Target == dst).ToList()) Connections.Remove(c);
        if (src.Owner.IsMixer)
            foreach (var c in Connections.Where(c => c.Source == src).ToList()) Connections.Remove(c);

        if (Connections.Any(c => c.Source == src && c.Target == dst)) { Status = ""; return; }
        Connections.Add(new RoutingConnectionViewModel(src, dst));
        Status = "";
        CommitChange();
    }

    /// <summary>
    /// A dot counts as connected if any connection uses it at either end. Each call rescans every
    /// connection for every dot.
    /// </summary>
    private void RecomputeConnectorStates()
    {
        foreach (var n in Nodes)
        {
            foreach (var c in n.Input) c.IsConnected = Connections.Any(x => x.Source == c || x.Target == c);
            foreach (var c in n.Output) c.IsConnected = Connections.Any(x => x.Source == c || x.Target == c);
        }
    }

    /// <summary>
    /// Output and mixer rows are written in Nodes order. Each mixer records the first link on each
    /// side, or "" when it is unwired.
    /// </summary>
    public RoutingTemplate BuildTemplate()
    {
        var t = new RoutingTemplate
        {
            TemplateId = _templateId,
            Meta = new TemplateMeta
            {
                Name = TemplateName,
                Author = TemplateAuthor,
                Description = TemplateNotes,
                CreatedAt = _createdAt,
                Tags = { "user" }
            }
        };
        foreach (var n in Nodes.Where(n => n.IsInput))
            t.Inputs.Add(new RoutingInput
            {
                Id = n.NodeId, Name = n.Title, Type = n.InType, ProviderId = n.InProviderId,
                SourceKey = n.InSourceKey, Editor = Pos(n)
            });
        foreach (var n in Nodes.Where(n => n.IsOutput))
            t.Outputs.Add(new RoutingOutput
            {
                Id = n.NodeId, Name = n.Title, Type = n.OutType, Channel = n.OutChannel,
                SafetyRole = n.OutSafetyRole, UseCalibration = n.OutUseCalibration,
                MinUs = n.OutMinUs, CenterUs = n.OutCenterUs, MaxUs = n.OutMaxUs, Editor = Pos(n)
            });
        foreach (var n in Nodes.Where(n => n.IsMixer))
        {
            var fromId = Connections.FirstOrDefault(c => c.Target == n.Input[0])?.Source.Owner.NodeId ?? "";
            var toId = Connections.FirstOrDefault(c => c.Source == n.Output[0])?.Target.Owner.NodeId ?? "";
            var mixer = new RoutingMixer { Id = n.NodeId, FromInputId = fromId, ToOutputId = toId, Mode = n.MixMode, Editor = Pos(n) };
            // Only the current mode's parameters are written, so a toggle mixer gets none.
            if (n.MixMode == "momentary") { mixer.Params["direction"] = n.MixDirection; mixer.Params["rate"] = n.MixRate; }
            else if (n.MixMode == "direct") mixer.Params["gain"] = n.MixGain;
            t.Mixers.Add(mixer);
        }
        return t;
    }

    /// <summary>
    /// Coordinates are rounded, so a node at x 40.6 is saved, and restored by undo, at 41.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> Pos(RoutingNodeViewModel n)
        => new() { ["x"] = Math.Round(n.Location.X), ["y"] = Math.Round(n.Location.Y) };

    [RelayCommand]
    private void Save()
    {
        SaveProfile(TemplateName);
    }

    // Saves the current layout under the given (or existing) name. Profiles
    // are files in the store's user folder, <slug>.json, named by their template name.
    public bool SaveProfile(string name)
    {
        // The name is set first so the built template and the file name both use it.
        if (!string.IsNullOrWhiteSpace(name)) TemplateName = name;
        var t = BuildTemplate();
        var v = RoutingTemplateLoader.Validate(t);
        // Validation errors block the write and are listed one per line in Status.
        if (!v.Ok) { Status = "Cannot save:\n" + string.Join("\n", v.Errors); return false; }
        try
        {
            _store.EnsureLayout();
            // Any character other than a letter, digit, '-' or '_' becomes '-', and outer dashes
            // are trimmed. "Rally #1!" becomes "Rally--1". Two names with the same slug write to
            // the same file.
            var slug = new string((TemplateName ?? "profile")
                .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray()).Trim('-');
            if (string.IsNullOrWhiteSpace(slug)) slug = "profile";
            System.IO.File.WriteAllText(System.IO.Path.Combine(_store.UserDir, slug + ".json"),
                RoutingTemplateLoader.Serialize(t, false));
            SavedTemplateId = t.TemplateId;
            // Saving clears IsModified but leaves the undo history and baseline unchanged.
            IsModified = false;
            Status = "Saved." + (v.Warnings.Count > 0 ? " " + string.Join(" ", v.Warnings) : "");
            return true;
        }
        catch (Exception ex) { Status = "Save failed: " + ex.Message; return false; }
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    private string SerializeCurrent() => RoutingTemplateLoader.Serialize(BuildTemplate(), false);

    // Record one history entry for the change since the last baseline.
    private void CommitChange()
    {
        // Stops any pending batched commit, since this snapshot already includes its edits.
        if (_restoring || _loading) return;
        _commitTimer?.Stop();
        var cur = SerializeCurrent();
        // If nothing differs from the baseline, no entry is recorded and the redo stack survives.
        if (cur == _baseline) return;
        _undo.Push(_baseline);
        // A new change discards the redo branch.
        _redo.Clear();
        _baseline = cur;
        NotifyHistory();
    }

    // Coalesce rapid slider drags into one history entry.
    private void ScheduleCommit()
    {
        if (_restoring || _loading) return;
        // The timer is created once and restarted on each call, so only the last of a burst of
        // edits commits, 500 ms after it.
        _commitTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _commitTimer.Stop();
        _commitTimer.Tick -= OnCommitTick;
        _commitTimer.Tick += OnCommitTick;   // subscribe once, restart each time
        _commitTimer.Start();
    }

    private void OnCommitTick(object _, EventArgs __) { _commitTimer.Stop(); CommitChange(); }

    private void NotifyHistory()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    [RelayCommand]
    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state, including any edit still waiting in the batch timer, goes to redo
        // before the older snapshot is restored.
        _redo.Push(SerializeCurrent());
        var prev = _undo.Pop();
        Restore(prev);
        // Moving the baseline makes the next change compare against the restored state.
        _baseline = prev;
        NotifyHistory();
    }

    [RelayCommand]
    private void Redo()
    {
        if (_redo.Count == 0) return;
        // Mirrors Undo, with the two stacks swapped.
        _undo.Push(SerializeCurrent());
        var next = _redo.Pop();
        Restore(next);
        _baseline = next;
        NotifyHistory();
    }

    /// <summary>
    /// Restore clears the selection first, then the links, then the nodes, and rebuilds everything
    /// from the snapshot. It flags the editor as modified because the restored state may differ
    /// from the saved file.
    /// </summary>
    private void Restore(string json)
    {
        _restoring = true;
        try
        {
            _commitTimer?.Stop();
            SelectedNode = null;
            Connections.Clear();
            Nodes.Clear();
            _needLayout.Clear();
            LoadCore(RoutingTemplateLoader.Parse(json));
            _simDirty = true;
            IsModified = true;
        }
        catch (Exception ex)
        {
            Status = "Undo/redo failed: " + ex.Message;
        }
        finally { _restoring = false; }
    }

    public void Stop() => _simTimer.Stop();

    private void SimTick(object sender, EventArgs e)
    {
        // While simulation is off, the engine is not re-evaluated and the rows are not refreshed.
        if (!IsSimulating) return;
        // Everything is guarded: the tick must never throw.
        try
        {
            RoutingTemplate t;
            if (_simDirty)
            {
                // The engine gets a fresh template, and the rows are rebuilt and sorted by
                // channel, only after a topology or parameter change.
                t = BuildTemplate();
                _simEngine.SetTemplate(t);
                SimOutputs.Clear();
                foreach (var o in t.Outputs.OrderBy(o => o.Channel))
                    SimOutputs.Add(new SimOutputRowViewModel { OutputId = o.Id, Label = $"CH{o.Channel}  {o.Name}" });
                _simDirty = false;
            }
            _simEngine.Evaluate();
            // Row values are read from the engine's active template rather than the one just
            // built.
            t = _simEngine.ActiveTemplate;
            if (t == null) return;
            foreach (var row in SimOutputs)
            {
                var o = t.Outputs.FirstOrDefault(x => x.Id == row.OutputId);
                if (o == null) continue;
                // If no value exists for an output, norm keeps its type's default.
                _simEngine.LastOutputValues.TryGetValue(o.Id, out var norm);
                int pwm = RoutingEngine.ConvertToPwm(norm, o);
                // A norm of 0.5 shows as 50 percent.
                row.Percent = Math.Round(norm * 100);
                row.Pwm = pwm;
                // Calibrated outputs take their microseconds from the normalized value, and the
                // others convert them from the PWM value.
                row.Us = o.UseCalibration ? RoutingEngine.NormalizedToUs(o, norm) : RoutingEngine.CrsfToUs(pwm);
            }
        }
        catch { }
    }
}
