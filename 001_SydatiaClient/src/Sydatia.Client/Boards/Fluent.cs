namespace Sydatia.Client.Boards;

// Синтаксический сахар: можно записывать операцию в точку (`x.Also(...)`) вместо скобок.
internal static class Fluent
{
    public static T Also<T>(this T x, Action<T> act)
    {
        act(x);
        // Returns the same instance, so a newly built element can be set up with a lambda inside
        // the expression that adds it.
        return x;
    }
}
