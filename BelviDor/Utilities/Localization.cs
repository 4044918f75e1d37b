// Stand-in for the project's hidden string table: each id returns its own name, nothing more.
namespace BelviDor.Utilities;

public static class Localization
{
    public static string Txt(int id) => $"Txt(0x{id:X4})";
}
