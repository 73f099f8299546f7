namespace PriveTro.Pro.Core.Services
{
    /// <summary>Base addresses of the licence API (the placeholder host that CommercialLicenseService uses).</summary>
    public static class ApiEndpoints
    {
        public const string PRO = "https://licensing.example/wp-json/privetro/v1";
    }
}
