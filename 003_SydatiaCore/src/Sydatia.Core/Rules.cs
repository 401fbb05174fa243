namespace Sydatia.Core;

/// <summary>Правила каждой игры каталога одной строкой.</summary>
public static class Rules
{
    public static string Of(string id) => "";
}
