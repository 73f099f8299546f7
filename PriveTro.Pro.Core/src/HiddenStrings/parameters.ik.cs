// Placeholder for the program's hidden string table `parameters.ik`, which is not in this repository.
// It decodes nothing: each member returns its own name, and nothing else.
namespace parameters
{
    internal static class ik
    {
        public static string CM() => nameof(CM);
        public static string CN() => nameof(CN);
        public static string CO() => nameof(CO);
        public static string CP() => nameof(CP);
        public static string CQ() => nameof(CQ);
        public static string CR() => nameof(CR);
        public static string CS() => nameof(CS);
        public static string CT() => nameof(CT);
        public static string CU() => nameof(CU);
        public static string Cl() => nameof(Cl);
        public static string Cm() => nameof(Cm);
        public static string Cn() => nameof(Cn);
        public static string Co() => nameof(Co);
        public static string Cp() => nameof(Cp);
        public static string Cq() => nameof(Cq);
        public static string Cr() => nameof(Cr);
        public static string Cs() => nameof(Cs);
        public static string Ct() => nameof(Ct);
        public static string Cu() => nameof(Cu);
        public static string aM() => nameof(aM);
        public static string au() => nameof(au);
        public static string cc() => nameof(cc);
        public static string d() => nameof(d);
        public static string fJ() => nameof(fJ);
    }
}
