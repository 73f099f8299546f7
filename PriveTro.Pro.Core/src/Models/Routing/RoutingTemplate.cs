/*
 * Plain data classes describe a routing template: inputs, outputs, mixers that connect them
 * through id strings, and groups that inputs and outputs name through their Group string. The
 * classes hold no logic and do no checks. Every string defaults to empty and every collection to a
 * new empty instance, so a freshly built template never has null members.
 */
using System;
using System.Collections.Generic;

namespace PriveTro.Pro.Core.Models.Routing;

public class RoutingTemplate
{
    /// <summary>
    /// Identifies the template format and defaults to "1.0", the version RoutingTemplateLoader supports.
    /// </summary>
    public string SchemaVersion { get; set; } = "1.0";
    public string TemplateId { get; set; } = string.Empty;
    public TemplateMeta Meta { get; set; } = new();
    public List<RoutingGroup> Groups { get; set; } = new();
    public List<RoutingInput> Inputs { get; set; } = new();
    public List<RoutingOutput> Outputs { get; set; } = new();
    public List<RoutingMixer> Mixers { get; set; } = new();
}

public class TemplateMeta
{
    public string Name { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    /// <summary>
    /// Each new instance is stamped with the current UTC time unless the value is overwritten
    /// afterwards.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class RoutingGroup
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

public class RoutingInput
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;

    // Source addressing
    public string ProviderId { get; set; } = string.Empty;
    public string SourceKey { get; set; } = string.Empty;

    public string Group { get; set; } = string.Empty; // Template group ID

    /// <summary>
    /// Values are typed as object, so whatever is stored here carries no static type.
    /// </summary>
    public Dictionary<string, object> Editor { get; set; } = new();
}

public class RoutingOutput
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public int Channel { get; set; }
    public string Group { get; set; } = string.Empty;
    public string SafetyRole { get; set; } = string.Empty;
    public bool UseCalibration { get; set; } = false;
    /// <summary>
    /// The defaults of 1000, 1500 and 2000 put CenterUs exactly midway between MinUs and MaxUs, but
    /// nothing here requires MinUs &lt;= CenterUs &lt;= MaxUs.
    /// </summary>
    public int MinUs { get; set; } = 1000;
    public int CenterUs { get; set; } = 1500;
    public int MaxUs { get; set; } = 2000;

    public Dictionary<string, object> Editor { get; set; } = new();
}

public class RoutingMixer
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// These hold plain id strings, and nothing in these classes checks that they match an existing
    /// input or output.
    /// </summary>
    public string FromInputId { get; set; } = string.Empty;
    public string ToOutputId { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public Dictionary<string, object> Params { get; set; } = new();

    public Dictionary<string, object> Editor { get; set; } = new();
}
