// Placeholder for the program's hidden string table `ha.ik`, which is not in this repository.
// It decodes nothing: each member returns its own name, and nothing else.
namespace ha
{
    internal static class ik
    {
        public static string d() => nameof(d);
        public static string dZ() => nameof(dZ);
        public static string eO() => nameof(eO);
        public static string eP() => nameof(eP);
        public static string eQ() => nameof(eQ);
        public static string eR() => nameof(eR);
        public static string eS() => nameof(eS);
        public static string eT() => nameof(eT);
        public static string eU() => nameof(eU);
        public static string eo() => nameof(eo);
        public static string ep() => nameof(ep);
        public static string eq() => nameof(eq);
        public static string er() => nameof(er);
        public static string es() => nameof(es);
        public static string et() => nameof(et);
        public static string eu() => nameof(eu);
    }
}
