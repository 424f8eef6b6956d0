/*
 * How a class name is shown: in full, shortened, or as the class only.
 */
namespace TypeReferences
{
    public enum ClassDisplayOptions
    {
        Full,
        Short,
        ClassOnly
    }
}
