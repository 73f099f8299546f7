using System;
using System.Collections.Generic;
using System.Linq;

namespace PriveTro.Pro.Core.Services.Routing;

/// <summary>
/// Adaptador do <see cref="DirectInputService"/> existente como fonte de entrada.
/// Não reimplementa o polling DirectInput: só expõe o que já funciona.
///
/// Chave de fonte:
///   "<deviceGuid>:<eixo>"                   → eixo
///   "<deviceGuid>:btn:<índice>"             → botão
///
/// Eixos e botões têm espaços de índice diferentes; daí o marcador ":btn:".
/// </summary>
public sealed class DirectInputProvider : IInputProvider
{
    /// <summary>
    /// Checked before the plain "guid:axis" split in Read, so a button key is never parsed as an
    /// axis whose id starts with "btn:".
    /// </summary>
    private const string ButtonMarker = ":btn:";
    private readonly DirectInputService _di;

    public DirectInputProvider(DirectInputService di) => _di = di;

    /// <inheritdoc />
    public string ProviderId => "directinput";

    /// <inheritdoc />
    public IEnumerable<InputDescriptor> Enumerate()
    {
        foreach (var device in _di.GetAvailableDevices())
        {
            // Devices without a Guid are skipped, because every source key is built on it.
            if (string.IsNullOrEmpty(device.Guid))
            {
                continue;
            }

            // Only axes are enumerated; button keys are still readable through Read but never
            // offered here.
            if (_di.TryReadAllAxes(device.Guid, out var axes) && axes != null)
            {
                // Eixos absolutos do dispositivo.
                foreach (var axisId in axes.Keys)
                {
                    yield return new InputDescriptor
                    {
                        SourceKey = device.Guid + ":" + axisId,
                        DisplayName = device.Name + " · " + axisId,
                        IsButton = false
                    };
                }
            }
        }
    }

    /// <inheritdoc />
    public bool IsButton(string sourceKey)
        => !string.IsNullOrEmpty(sourceKey) && sourceKey.Contains(ButtonMarker, StringComparison.Ordinal);

    /// <inheritdoc />
    public double Read(string sourceKey)
    {
        if (string.IsNullOrEmpty(sourceKey))
        {
            return 0.0;
        }

        // Marcador ":btn:" primeiro (para botões)
        var markerPos = sourceKey.IndexOf(ButtonMarker, StringComparison.Ordinal);
        if (markerPos >= 0)
        {
            // The guid is everything before the first ":btn:" and the index is everything after; a
            // non-numeric index reads as released (0.0).
            var guid = sourceKey.Substring(0, markerPos);
            var rest = sourceKey.Substring(markerPos + ButtonMarker.Length);
            if (!int.TryParse(rest, out var buttonIndex))
            {
                return 0.0;
            }

            var pressed = _di.IsButtonPressed(guid, buttonIndex);
            return pressed ? 1.0 : 0.0;
        }

        // Formato padrão para eixos: "guid:axisId".
        var firstColon = sourceKey.IndexOf(':');
        // Zero or negative rules out a key with no colon and a key with an empty guid; both read
        // as 0.0.
        if (firstColon <= 0)
        {
            return 0.0;
        }

        var guidPart = sourceKey.Substring(0, firstColon);
        var axisId = sourceKey.Substring(firstColon + 1);
        // A failed axis read yields 0.0, the same as an absent input, so a disconnected device
        // settles at the bottom of the range.
        if (!_di.TryReadAxis(guidPart, axisId, out var raw))
        {
            return 0.0;
        }

        // DirectInput entrega 0..65535; normaliza para 0..1.
        var norm = raw / 65535.0;
        // Example: raw 32767 gives about 0.49999; clamping keeps the contract's 0..1 range even if
        // raw falls outside 0..65535.
        return norm < 0 ? 0 : (norm > 1 ? 1 : norm);
    }

    /// <inheritdoc />
    public void Start() { }

    /// <inheritdoc />
    public void Stop() { }
}
