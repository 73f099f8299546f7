using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriveTro.Pro.Core.Services.Routing
{
    /// <summary>
    /// Built-in mapping templates shipped with PriveTro.
    /// </summary>
    public static class BuiltinTemplates
    {
        /// <summary>
        /// 4 hydraulic corners on the numpad, layered on top of the normal
        /// steering/throttle (which stay on the wheel and pedals). Holding two
        /// corners together moves them in parallel (Pancake, See-Saw, ...).
        /// </summary>
        public const string LowriderCornersJson = """
        {
          "schema_version": "1.0",
          "template_id": "5a9d2f10-7c3b-4e2a-9b00-100lowrider1",
          "meta": {
            "name": "Lowrider 4-corner hydraulics",
            "author": "CysaRa",
            "description": "4 hydraulic corners on the numpad, layered on top of the normal steering (CH1) and throttle (CH2) which stay on your wheel and pedals. Numpad 7/4 = front-left up/down, 9/6 = front-right up/down, 1 and / = rear-left up/down, 3 and * = rear-right up/down. Hold to move, tap for fine control, press two corners together to move them in parallel (Pancake, See-Saw, ...).",
            "tags": ["lowrider", "rc", "hydraulic", "overlay", "official"],
            "created_at": "2026-06-18T00:00:00Z"
          },
          "groups": [
            { "id": "g_hyd", "label": "Hydraulics" }
          ],
          "inputs": [
            { "id": "in_flu", "name": "Front-left up (Num 7)",    "type": "button", "provider_id": "keyboard", "source_key": "NUM7",  "group": "g_hyd" },
            { "id": "in_fld", "name": "Front-left down (Num 4)",  "type": "button", "provider_id": "keyboard", "source_key": "NUM4",  "group": "g_hyd" },
            { "id": "in_fru", "name": "Front-right up (Num 9)",   "type": "button", "provider_id": "keyboard", "source_key": "NUM9",  "group": "g_hyd" },
            { "id": "in_frd", "name": "Front-right down (Num 6)", "type": "button", "provider_id": "keyboard", "source_key": "NUM6",  "group": "g_hyd" },
            { "id": "in_rlu", "name": "Rear-left up (Num 1)",     "type": "button", "provider_id": "keyboard", "source_key": "NUM1",  "group": "g_hyd" },
            { "id": "in_rld", "name": "Rear-left down (Num /)",   "type": "button", "provider_id": "keyboard", "source_key": "NUMDIVIDE", "group": "g_hyd" },
            { "id": "in_rru", "name": "Rear-right up (Num 3)",    "type": "button", "provider_id": "keyboard", "source_key": "NUM3",  "group": "g_hyd" },
            { "id": "in_rrd", "name": "Rear-right down (Num *)",  "type": "button", "provider_id": "keyboard", "source_key": "NUMMULTIPLY", "group": "g_hyd" }
          ],
          "outputs": [
            { "id": "out_fl", "name": "Front-left hydraulic",  "type": "servo", "channel": 4, "group": "g_hyd" },
            { "id": "out_fr", "name": "Front-right hydraulic", "type": "servo", "channel": 6, "group": "g_hyd" },
            { "id": "out_rl", "name": "Rear-left hydraulic",   "type": "servo", "channel": 7, "group": "g_hyd" },
            { "id": "out_rr", "name": "Rear-right hydraulic",  "type": "servo", "channel": 8, "group": "g_hyd" }
          ],
          "mixers": [
            { "id": "m_flu", "from_input_id": "in_flu", "to_output_id": "out_fl", "mode": "momentary", "params": { "direction": "up",   "rate": 60 } },
            { "id": "m_fld", "from_input_id": "in_fld", "to_output_id": "out_fl", "mode": "momentary", "params": { "direction": "down", "rate": 60 } },
            { "id": "m_fru", "from_input_id": "in_fru", "to_output_id": "out_fr", "mode": "momentary", "params": { "direction": "up",   "rate": 60 } },
            { "id": "m_frd", "from_input_id": "in_frd", "to_output_id": "out_fr", "mode": "momentary", "params": { "direction": "down", "rate": 60 } },
            { "id": "m_rlu", "from_input_id": "in_rlu", "to_output_id": "out_rl", "mode": "momentary", "params": { "direction": "up",   "rate": 60 } },
            { "id": "m_rld", "from_input_id": "in_rld", "to_output_id": "out_rl", "mode": "momentary", "params": { "direction": "down", "rate": 60 } },
            { "id": "m_rru", "from_input_id": "in_rru", "to_output_id": "out_rr", "mode": "momentary", "params": { "direction": "up",   "rate": 60 } },
            { "id": "m_rrd", "from_input_id": "in_rrd", "to_output_id": "out_rr", "mode": "momentary", "params": { "direction": "down", "rate": 60 } }
          ]
        }
        """;
    }
}
