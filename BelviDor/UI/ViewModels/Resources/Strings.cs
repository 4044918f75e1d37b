/*
 * Each property returns a string equal to its own name, so whatever binds to one shows that
 * identifier and not a readable sentence. The members are plain static properties with no shared
 * state.
 */
namespace BelviDor.UI.ViewModels.Resources;

/// <summary>Hidden texts of the VM page; each member returns its own name.</summary>
public static class Strings
{
    /// <summary>
    /// The property name and the returned text must stay identical; renaming one without the other
    /// breaks the rule the summary states.
    /// </summary>
    public static string W70A2EB134BC5C55F_ => "W70A2EB134BC5C55F_";
    public static string W70A2EB134BC5C560_ => "W70A2EB134BC5C560_";
    public static string W70A2EB134BC5C561_ => "W70A2EB134BC5C561_";
    public static string W70A2EB134BC5C563_ => "W70A2EB134BC5C563_";
    public static string W70A2EB134BC5C564_ => "W70A2EB134BC5C564_";
    public static string W70A2EB134BC5C565_ => "W70A2EB134BC5C565_";
    public static string W70A2EB134BC5C566_ => "W70A2EB134BC5C566_";
    public static string W70A2EB134BC5C567_ => "W70A2EB134BC5C567_";
    public static string W70A2EB134BC5C568_ => "W70A2EB134BC5C568_";
    public static string W70A2EB134BC5C569_ => "W70A2EB134BC5C569_";
    public static string W70A2EB134BC5C56A_ => "W70A2EB134BC5C56A_";
    public static string W70A2EB134BC5C56B_ => "W70A2EB134BC5C56B_";
    public static string W70A2EB134BC5C56C_ => "W70A2EB134BC5C56C_";
    public static string W70A2EB134BC5C56D_ => "W70A2EB134BC5C56D_";
    public static string W70A2EB134BC5C56E_ => "W70A2EB134BC5C56E_";
    public static string W70A2EB134BC5C56F_ => "W70A2EB134BC5C56F_";
    public static string W70A2EB134BC5C570_ => "W70A2EB134BC5C570_";
    public static string W70A2EB134BC5C572_ => "W70A2EB134BC5C572_";
    public static string W70A2EB134BC5C573_ => "W70A2EB134BC5C573_";
    public static string W70A2EB134BC5C577_ => "W70A2EB134BC5C577_";
    /// <summary>
    /// The only member with a different leading part; it keeps the same rule that the name and the
    /// text match.
    /// </summary>
    public static string WE2942680B3F7546D_ => "WE2942680B3F7546D_";
}
