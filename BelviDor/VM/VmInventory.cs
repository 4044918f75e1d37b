/*
 * Builds one VM description per top-level folder in a restore point's full storage, from small
 * configuration files, virtual disk entries and the names of other configuration files in that
 * folder. Configuration values are read from the newest storage that holds a file of the same
 * name, so later storages override the full one. Disk sizes use the same newest-first scan, but
 * skip zero-size entries. Descriptor capacity sums the sector counts of RW extent lines and
 * converts them to bytes.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using App.Text;
using BelviDor.Recovery;
using BelviDor.Vbk;

namespace BelviDor.VM;

public static partial class VmInventory
{
    /// <summary>
    /// Captures the sector count of each RW extent line that is followed by a type token and a
    /// quoted file name.
    /// </summary>
    [GeneratedRegex(@"RW\s+(\d+)\s+\S+\s+""[^""]+""", RegexOptions.NonBacktracking)]
    static private partial Regex DescriptorExtentRegex();

    /// <summary>
    /// Within a folder, each field keeps the first non-null value found, so the order of the
    /// children decides which file wins.
    /// </summary>
    public static IReadOnlyList<VmDescription> Read(RestorePoint rp)
    {
        var vms = new List<VmDescription>();
        foreach (var folder in rp.Full.ReadDirectory().Where(static d => d.IsFolder))
        {
            string? display = null, guestOs = null, hwVersion = null;
            int? cpu = null, memory = null;
            var disks = new List<VirtualDiskInfo>();
            var configFiles = new List<string>();
            foreach (var entry in folder.Children)
            {
                var lowerName = entry.Name.ToLowerInvariant();
                if (lowerName.EndsWith(StringTable.GetString111()) && entry.IsFile)
                {
                    string vmFolder = folder.Name;
                    // Uses the newest storage's copy of this file when one exists, so changed
                    // settings are seen.
                    var (owner, latest) = ResolveLatest(rp, vmFolder, entry);
                    // Reads at most 4 MiB (4 << 20 = 4,194,304 bytes); a null result skips
                    // parsing.
                    var small = owner.ReadSmallFile(latest, 4 << 20);
                    if (small is not null)
                    {
                        var text = Encoding.UTF8.GetString(small);
                        display ??= ReadValue(text, StringTable.GetString112());
                        hwVersion ??= ReadValue(text, StringTable.GetString113());
                        guestOs  ??= ReadValue(text, StringTable.GetString114());
                        // A missing or non-numeric value leaves cpu null, so a later matching file
                        // can still supply it.
                        if (cpu is null && int.TryParse(ReadValue(text, StringTable.GetString115()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedCpu)) cpu = parsedCpu;
                        if (memory is null && int.TryParse(ReadValue(text, StringTable.GetString116()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMemory)) memory = parsedMemory;
                    }
                }
                if (lowerName == StringTable.GetString117() && entry.IsFile)
                {
                    var raw = rp.Full.ReadSmallFile(entry, 16 << 20);
                    if (raw is not null)
                    {
                        var nameMatch = Regex.Match(Encoding.UTF8.GetString(raw), StringTable.GetString118(), RegexOptions.NonBacktracking);
                        // Only fills the display name if no earlier entry set it; HTML entities in
                        // the captured name are decoded.
                        if (nameMatch.Success && display is null) display = WebUtility.HtmlDecode(nameMatch.Groups[1].Value);
                    }
                }
                if (entry.IsVirtualDisk)
                {
                    var kind = lowerName.EndsWith(StringTable.GetString022()) ? DiskKind.VmwareDescriptor : DiskKind.VmwareFlat;
                    ulong? capacity = null;
                    string? flatName = null;
                    if (kind == DiskKind.VmwareDescriptor)
                    {
                        // Swaps the descriptor suffix for the flat suffix to find the companion
                        // file in the same folder.
                        var flatCandidate = entry.Name[..^StringTable.GetString022().Length] + StringTable.GetString024();
                        var flat = folder.Children.FirstOrDefault(fr => fr.Name == flatCandidate && fr.IsFile);
                        if (flat is not null)
                        {
                            flatName = flatCandidate;
                            var small = rp.Full.ReadSmallFile(flat, 1 << 20);
                            if (small is not null) capacity = DescriptorCapacity(Encoding.UTF8.GetString(small));
                        }
                    }
                    // Takes the size from the newest storage holding a non-empty copy, falling
                    // back to the full storage's size.
                    var liveSize = LatestSize(rp, folder.Name, entry);
                    disks.Add(new VirtualDiskInfo(entry.Name, kind, liveSize, capacity, flatName, kind == DiskKind.VmwareFlat));
                    // Disk entries skip the configuration-name check below, so they are never also
                    // listed as configuration files.
                    continue;
                }
                if (!entry.IsFile) continue;
                // The file already parsed for the display name is excluded, even though it shares
                // a suffix with this list.
                if (lowerName.EndsWith(StringTable.GetString111()) || lowerName.EndsWith(StringTable.GetString119()) || lowerName.EndsWith(StringTable.GetString120()) || lowerName.EndsWith(StringTable.GetString024()) || lowerName.EndsWith(StringTable.GetString121()) || lowerName.EndsWith(StringTable.GetString122()) || (lowerName.EndsWith(StringTable.GetString123()) && !lowerName.Equals(StringTable.GetString117()))) configFiles.Add(entry.Name);
            }
            var idMatch = Regex.Match(folder.Name, StringTable.GetString124(), RegexOptions.NonBacktracking);
            var fallbackMatch = Regex.Match(folder.Name, StringTable.GetString125());
            // The id is group 1 of the first pattern, otherwise the whole match of the second,
            // otherwise null.
            vms.Add(new VmDescription(folder.Name, display ?? folder.Name, idMatch.Success ? idMatch.Groups[1].Value : (fallbackMatch.Success ? fallbackMatch.Value : null), null, guestOs, cpu, memory, disks, configFiles));
        }
        return vms;
    }

    static (VbkStorage Owner, DirEntry Entry) ResolveLatest(RestorePoint rp, string vmFolder, DirEntry current)
    {
        // Scans from the last storage down to index 1; index 0 is never checked, and with fewer
        // than two storages the loop is skipped.
        for (int i = rp.Storages.Count - 1; i >= 1; i--)
        {
            var over = DiskMap.FindEntry(rp.Storages[i], vmFolder, current.Name);
            if (over is not null && over.IsFile) return (rp.Storages[i], over);
        }
        return (rp.Full, current);
    }

    static ulong LatestSize(RestorePoint rp, string vmFolder, DirEntry current)
    {
        for (int i = rp.Storages.Count - 1; i >= 1; i--)
        {
            var over = DiskMap.FindEntry(rp.Storages[i], vmFolder, current.Name);
            // Zero-size entries are passed over, so an empty newer copy does not hide an older
            // size.
            if (over is not null && over.Size > 0) return over.Size;
        }
        return current.Size;
    }

    /// <summary>
    /// Returns null when the name lacks the descriptor suffix (ignoring case), the flat file is
    /// absent or not a file, or the read yields nothing.
    /// </summary>
    public static ulong? FullDiskSize(RestorePoint rp, string vmFolder, string diskFile)
    {
        if (!diskFile.EndsWith(StringTable.GetString022(), StringComparison.OrdinalIgnoreCase)) return null;
        var flatName = diskFile[..^StringTable.GetString022().Length] + StringTable.GetString024();
        var flat = DiskMap.FindEntry(rp.Full, vmFolder, flatName);
        if (flat is null || !flat.IsFile) return null;
        var small = rp.Full.ReadSmallFile(flat, 1 << 20);
        return small is null ? null : DescriptorCapacity(Encoding.UTF8.GetString(small));
    }

    public static ulong? DescriptorCapacity(string descriptor)
    {
        ulong total = 0;
        foreach (Match extent in DescriptorExtentRegex().Matches(descriptor))
            total += ulong.Parse(extent.Groups[1].Value, CultureInfo.InvariantCulture);
        // Two extents of 2,097,152 sectors give 4,194,304 × 512 = 2,147,483,648 bytes; no extents
        // gives null.
        return total <= 0 ? null : total * 512; // extents declare capacity in 512-byte sectors
    }

    static string? ReadValue(string text, string? key)
    {
        // The key is escaped so its characters match literally; the value is capture group 1,
        // searched line by line and ignoring case.
        var m = Regex.Match(text, StringTable.GetString126() + Regex.Escape(key!) + StringTable.GetString127(), RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.NonBacktracking);
        return m.Success ? m.Groups[1].Value : null;
    }
}
