namespace ZalvoLio.Helper;

internal static class Program
{
    public static int Main(string[] args) => 0;
}
