namespace Sydatia.Core;

// русский счёт для подписей к ходам
public static class Words {
    public static string Plural(int n, string one, string few, string many) {
        int d = n % 100, e = n % 10;
        string w = d is >= 11 and <= 19 ? many : e == 1 ? one : e is >= 2 and <= 4 ? few : many;
        return n + " " + w;
    }
}
