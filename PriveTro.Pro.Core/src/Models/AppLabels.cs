namespace PriveTro.Pro.Core.Models
{
    /// <summary>Default labels for new profiles and axes, as ConfigService writes them when it repairs a config.</summary>
    public static class AppLabels
    {
        public static class Defaults
        {
            public static string DefaultBuggyProfileName() => "Buggy Profile 1";
            public static string DefaultInputProfileName() => "Input Profile 1";
            public static string AuxiliaryAxis1Name() => "Auxiliary 1";
            public static string AuxiliaryAxis2Name() => "Auxiliary 2";
            public static string AuxiliaryAxis3Name() => "Auxiliary 3";
            public static string AuxiliaryAxis4Name() => "Auxiliary 4";
            public static string AuxiliaryAxis5Name() => "Auxiliary 5";
            public static string AuxiliaryAxis6Name() => "Auxiliary 6";
        }
    }
}
