// Stand-in for the project's hidden string table: each member returns its own name, nothing more.
namespace App.Text;

/// <summary>
/// The members take no arguments and share no state, so they can be called in any order or from any
/// thread, and each call gives the same text.
/// </summary>
internal static class StringTable
{
    /// <summary>
    /// Returns a string literal, so every call hands back the same interned instance; text shown
    /// through this member reads exactly "GetString022".
    /// </summary>
    public static string GetString022() => "GetString022";
    public static string GetString024() => "GetString024";
    /// <summary>
    /// The numbering jumps from 024 to 111, and only the numbers declared here can be called.
    /// </summary>
    public static string GetString111() => "GetString111";
    public static string GetString112() => "GetString112";
    public static string GetString113() => "GetString113";
    public static string GetString114() => "GetString114";
    public static string GetString115() => "GetString115";
    public static string GetString116() => "GetString116";
    public static string GetString117() => "GetString117";
    public static string GetString118() => "GetString118";
    public static string GetString119() => "GetString119";
    public static string GetString120() => "GetString120";
    public static string GetString121() => "GetString121";
    public static string GetString122() => "GetString122";
    public static string GetString123() => "GetString123";
    public static string GetString124() => "GetString124";
    public static string GetString125() => "GetString125";
    public static string GetString126() => "GetString126";
    public static string GetString127() => "GetString127";
}
