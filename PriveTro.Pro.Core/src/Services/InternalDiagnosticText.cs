namespace PriveTro.Pro.Core.Services
{
    /// <summary>Texts that ProfileExchange reports for a file it refuses, and its default file names.</summary>
    public static class InternalDiagnosticText
    {
        public static string ProfileExchangeInvalidOrTooLarge() => "The file is empty, invalid or too large to be a profile.";
        public static string ProfileExchangeNoPrivetroRecognized() => "No PriveTro profile was recognized in this file.";
        public static string ProfileExchangeMissingSetup() => "The profile file is missing its input or buggy setup.";
        public static string ProfileExchangeDefaultImportName() => "Imported profile";
        public static string ProfileExchangeDefaultExportName() => "PriveTro profile";
    }
}
