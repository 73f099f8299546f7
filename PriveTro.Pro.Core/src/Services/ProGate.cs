namespace PriveTro.Pro.Core.Services
{
    /// <summary>What a Pro-only operation answers when the licence state is not Pro.</summary>
    public static class ProGate
    {
        public const string Msg = "This feature requires PriveTro Pro.";
    }
}
