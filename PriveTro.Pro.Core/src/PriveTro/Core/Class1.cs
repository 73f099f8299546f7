namespace PriveTro.Core
{
    /// <summary>
    /// Empty type with no members in the PriveTro.Core namespace.
    /// </summary>
    public class Class1
    {
    }
}
