// Stand-in for the project's hidden string table: each id returns its own name, nothing more.
namespace BelviDor.Utilities;

public static class UtilitiesModule
{
    public static string Hex(int id) => $"Hex(0x{id:X2})";
}
