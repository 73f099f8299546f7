using System.Collections.Generic;

namespace PriveTro.Pro.Core.Services.Routing
{
    /// <summary>
    /// ProviderId pairs with the provider_id field in mapping templates, such as "keyboard".
    /// </summary>
    public interface IInputProvider
    {
        string ProviderId { get; }
        IEnumerable<InputDescriptor> Enumerate();
        /// <summary>
        /// Buttons also come back as a double, so callers use IsButton to tell how to treat the
        /// value.
        /// </summary>
        double Read(string sourceKey);
        bool IsButton(string sourceKey);
        void Start();
        void Stop();
    }
}
