using System.Collections.Generic;

namespace PriveTro.Pro.Core.Services.Routing;

/// <summary>
/// Uma entrada elegível para roteamento: fonte física + nome legível.
/// Usado para montar a lista (ex.: eixos/botões do DirectInput).
/// </summary>
public sealed class InputDescriptor
{
    public string SourceKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsButton { get; set; }
}

/// <summary>
/// Registro de fontes de entrada do RoutingEngine.
/// Novas fontes podem ser adicionadas sem reescrever o roteador.
/// O contrato aqui NÃO menciona PWM: cada provider devolve um valor normalizado.
/// </summary>
public interface IInputProvider
{
    /// <summary>Identificador (deve bater com RoutingInput.ProviderId).</summary>
    string ProviderId { get; }

    /// <summary>Enumera entradas disponíveis no momento para este provider.</summary>
    IEnumerable<InputDescriptor> Enumerate();

    /// <summary>Lê o valor normalizado 0..1 para uma chave de fonte (sourceKey).</summary>
    double Read(string sourceKey);

    /// <summary>
    /// True quando a fonte indicada é digital (botão).
    /// </summary>
    bool IsButton(string sourceKey)
    {
        // Default for providers that have only analog sources; a provider with digital keys must
        // override it.
        return false;
    }

    /// <summary>Inicia a fonte (ex.: abrir leitor).</summary>
    void Start() { }

    /// <summary>Para a fonte e libera recursos.</summary>
    void Stop() { }
}

/// <summary>Registro único de providers do roteamento.</summary>
public sealed class InputProviderRegistry
{
    /// <summary>
    /// One provider per ProviderId; registering the same id again replaces the earlier instance.
    /// </summary>
    private readonly Dictionary<string, IInputProvider> _providers = new Dictionary<string, IInputProvider>();

    public void Register(IInputProvider provider)
    {
        // A null provider is ignored instead of throwing, so registration never fails.
        if (provider == null)
        {
            return;
        }
        _providers[provider.ProviderId] = provider;
    }

    /// <summary>
    /// A null id or an unknown id returns null; RoutingEngine then reads that input as 0.0.
    /// </summary>
    public IInputProvider? Get(string providerId)
        => providerId != null && _providers.TryGetValue(providerId, out var provider) ? provider : null;

    public IEnumerable<IInputProvider> All => _providers.Values;

    /// <summary>
    /// Start and Stop run in dictionary order, and an exception from one provider ends the loop for
    /// the ones after it.
    /// </summary>
    public void StartAll()
    {
        foreach (var provider in _providers.Values)
        {
            provider.Start();
        }
    }

    public void StopAll()
    {
        foreach (var provider in _providers.Values)
        {
            provider.Stop();
        }
    }
}
