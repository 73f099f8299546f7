using System.Collections.Generic;
using System.Text.Json;
using PriveTro.Pro.Core.Models.Routing;

namespace PriveTro.Pro.Core.Services.Routing;


/// <summary>
/// Resultado da validação de um template de roteamento.
/// Guarda os erros encontrados (vazio = válido) e avisos.
/// </summary>
public sealed class RoutingValidationResult
{
    /// <summary>Erros de estrutura ou de regra do template.</summary>
    public List<string> Errors { get; } = new List<string>();

    /// <summary>Avisos não bloqueantes (não atrapalham a aplicação do template).</summary>
    public List<string> Warnings { get; } = new List<string>();

    /// <summary>True quando não há erros bloqueantes.</summary>
    public bool Ok => Errors.Count == 0;
}
