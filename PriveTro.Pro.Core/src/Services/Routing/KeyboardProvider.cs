using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PriveTro.Pro.Core.Services.Routing;

/// <summary>
/// Provider de teclado por polling Win32 (GetAsyncKeyState).
/// sourceKey = nome da tecla normalizado: letras, dígitos, números do numpad,
/// setas, Space, Enter, Tab, Shift, Ctrl.
/// </summary>
public sealed class KeyboardProvider : IInputProvider
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Lookup ignores case, so "a", "A" and "left" all resolve to the same virtual key.
    /// </summary>
    private static readonly Dictionary<string, int> KeyMap = BuildKeyMap();

    /// <inheritdoc />
    public string ProviderId => "keyboard";

    private static Dictionary<string, int> BuildKeyMap()
    {
        var map = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        // Números do teclado numérico (NumPad 0..9)
        for (int i = 0; i <= 9; i++)
        {
            // Virtual-key codes 0x60..0x69 cover NumPad 0..9.
            map["NUM" + i] = 0x60 + i;
        }
        map["NUMMULTIPLY"] = 0x6A;
        map["NUMADD"] = 0x6B;
        map["NUMSUBTRACT"] = 0x6D;
        map["NUMDECIMAL"] = 0x6E;
        map["NUMDIVIDE"] = 0x6F;

        // Setas
        map["LEFT"] = 0x25;
        map["UP"] = 0x26;
        map["RIGHT"] = 0x27;
        map["DOWN"] = 0x28;

        // Teclas de controle
        map["SPACE"] = 0x20;
        map["ENTER"] = 0x0D;
        map["TAB"] = 0x09;
        map["LSHIFT"] = 0xA0;
        map["RSHIFT"] = 0xA1;
        map["LCTRL"] = 0xA2;
        map["RCTRL"] = 0xA3;

        // Letras
        for (char c = 'A'; c <= 'Z'; c++)
        {
            // Virtual-key codes for A..Z are the same as their uppercase ASCII values.
            map[c.ToString()] = (int)c;
        }

        // Números do teclado normal
        for (char c = '0'; c <= '9'; c++)
        {
            // The "K" prefix keeps top-row digits apart from the letter keys and from the "NUM"
            // keys; "K5" maps to code '5' (0x35).
            map['K' + c.ToString()] = (int)c;
        }

        return map;
    }

    /// <inheritdoc />
    public IEnumerable<InputDescriptor> Enumerate()
    {
        foreach (var kvp in KeyMap)
        {
            yield return new InputDescriptor
            {
                SourceKey = kvp.Key,
                DisplayName = kvp.Key,
                IsButton = true
            };
        }
    }

    /// <inheritdoc />
    public double Read(string sourceKey)
    {
        if (string.IsNullOrEmpty(sourceKey))
            return 0.0;

        if (!KeyMap.TryGetValue(sourceKey, out int vKey))
            return 0.0;

        // GetAsyncKeyState: bit mais significativo = tecla pressionada agora
        short state = GetAsyncKeyState(vKey);
        // Only the high bit is tested, meaning held right now; the low "pressed since last call"
        // bit is ignored.
        return ((state & 0x8000) != 0) ? 1.0 : 0.0;
    }

    /// <inheritdoc />
    public bool IsButton(string sourceKey) => true;

    /// <inheritdoc />
    public void Start() { }

    /// <inheritdoc />
    public void Stop() { }
}
