/*
 * Reads a block device's leading sectors and GPT structures to classify its partitioning scheme,
 * list its partitions and report problems as findings of graded severity. Analyze drives the whole
 * run: it reads sector 0, evaluates the primary GPT header at LBA 1 and a backup near the end, and
 * picks a scheme. For MBR layouts it hands off to WalkMbr, which follows extended chains through
 * WalkExtended. Helpers append to one shared findings list, either directly or through the
 * AddFinding delegate. Once the partition list is built, CheckOverlaps, the per-partition
 * filesystem probe and FindUnallocated run over it in that order.
 */
using Belromex.Core.Contracts;
using DiskProbe;
using Resources.Text;

namespace Belromex.Partitioning;

/// <summary>
/// Analizador de estructura de particionado sobre un <see cref="IBlockDevice"/>.
/// Puramente de solo lectura: nunca escribe nada en la fuente.
/// </summary>
public static class PartitionAnalyzer
{
    /// <summary>Límite de eslabones a recorrer en la cadena de particiones extendidas.</summary>
    private const int MaxPartitions = 256;

    /// <summary>
    /// Analiza la estructura de particionado del dispositivo. Clasifica el esquema
    /// (GPT, GPT dañado, MBR, VBR aislado o sin estructura), evalúa cabeceras GPT con
    /// respaldo de la cabeza/cola y consistencia cruzada, recorre las particiones
    /// (primarias, lógicas MBR y GPT) y calcula el espacio no asignado.
    /// </summary>
    /// <param name="device">Dispositivo origen de solo lectura.</param>
    /// <param name="options">Opciones de análisis; <c>null</c> usa los valores por defecto.</param>
    public static PartitionAnalysis Analyze(IBlockDevice device, AnalyzerOptions? options = null)
    {
        // A null options argument falls back to a freshly constructed AnalyzerOptions, so the
        // probe limit and minimum gap size below come from its defaults.
        options ??= new AnalyzerOptions();

        int sectorSize = device.LogicalSectorSize;
        // Integer division drops any trailing partial sector: 1,000,000,000 bytes at 512 bytes per
        // sector gives 1,953,125 sectors, the last being LBA 1,953,124.
        long totalSectors = device.CapacityBytes / sectorSize;
        List<PartitionFinding> findings = new();

        // Local helper over the captured findings list; it is also passed as a delegate to
        // CrossCheckHeaders and CheckOverlaps so they write into the same list.
        void AddFinding(FindingSeverity severity, string code, string message)
            => findings.Add(new PartitionFinding(severity, code, message));

        // Sector 0 and sector 1 must both exist; a smaller device returns at once with scheme
        // None, no partitions and only this finding.
        if (totalSectors < 2)
        {
            AddFinding(FindingSeverity.Critical,
                StringTable.GetString112(),
                StringTable.GetString113());
            return new PartitionAnalysis
            {
                Scheme = PartitionScheme.None,
                TotalSectors = totalSectors,
                SectorSize = sectorSize,
                Findings = findings
            };
        }

        // --- Cabeza: MBR/PMBR y GPT primario ------------------------------------
        byte[]? head = ReadSectorsOrRecord(device, 0, 1, findings, StringTable.GetString114());
        // head is null when sector 0 could not be read, and a Critical finding has already been
        // recorded; then no MBR entries are parsed and protectiveMbr is false.
        bool mbrSignature = head is not null && MbrParser.HasSignature(head);
        MbrPartitionEntry[] headEntries = mbrSignature
            ? MbrParser.Parse(head!)
            : Array.Empty<MbrPartitionEntry>();
        bool protectiveMbr = headEntries.Any(entry => entry.IsGptProtective());

        // The primary GPT header is expected at LBA 1, and its findings go straight into the main
        // list.
        GptReadResult primaryGpt = EvaluateHeader(
            device, 1, totalSectors, StringTable.GetString115(),
            findings, out List<GptPartitionEntry>? primaryEntries);

        // --- Cola: GPT de respaldo ----------------------------------------------
        long tailLba = totalSectors - 1;
        // Tail findings are collected separately so they can be dropped if a valid relocated
        // backup is found below.
        List<PartitionFinding> backupFindings = new();
        GptReadResult backupGpt = EvaluateHeader(
            device, tailLba, totalSectors, StringTable.GetString116(),
            backupFindings, out List<GptPartitionEntry>? backupEntries);
        // Set only when the relocated header is valid; it decides below whether the tail findings
        // are kept.
        bool backupRelocated = false;

        // Si el último sector no contiene un GPT de respaldo válido, se prueba en la
        // LBA de respaldo que indica la cabecera primaria.
        if (backupGpt.HeaderInfo.State != HeaderState.Valid)
        {
            // RawHeader is returned whenever the header parsed, even if it was judged Invalid, so
            // a damaged primary can still point to the backup location.
            GptHeader? primaryHeader = primaryGpt.RawHeader;
            // The pointer must lie inside the device, be above LBA 0 and differ from the tail
            // sector already tried.
            if (primaryHeader is not null
                && primaryHeader.BackupLba > 0
                && primaryHeader.BackupLba < totalSectors
                && primaryHeader.BackupLba != tailLba)
            {
                GptReadResult relocated = EvaluateHeader(
                    device, primaryHeader.BackupLba, totalSectors,
                    StringTable.GetString116(), null, out List<GptPartitionEntry>? relocatedEntries);
                if (relocated.HeaderInfo.State == HeaderState.Valid)
                {
                    backupRelocated = true;
                    backupGpt = relocated;
                    backupEntries = relocatedEntries;
                    // The relocated position replaces the tail for the warning, which shows both
                    // the sector where the backup was found and the last sector of the device.
                    tailLba = primaryHeader.BackupLba;
                    AddFinding(FindingSeverity.Warning,
                        StringTable.GetString117(),
                        StringTable.GetString118() + FormatSector(tailLba)
                            + StringTable.GetString120() + FormatSector(totalSectors - 1)
                            + StringTable.GetString121() + StringTable.GetString122());
                }
            }
        }

        // Missing means the sector could not be read or did not parse as a GPT header; an Invalid
        // header still counts as evidence.
        bool anyGptEvidence = protectiveMbr
                              || primaryGpt.HeaderInfo.State != HeaderState.Missing
                              || backupGpt.HeaderInfo.State != HeaderState.Missing;

        if (!backupRelocated)
        {
            // When relocation failed or was not attempted, the tail sector's findings are reported
            // as usual.
            findings.AddRange(backupFindings);
        }

        // Sin ningún indicio de GPT, los hallazgos de cabeceras GPT ausentes no aportan nada.
        if (!anyGptEvidence)
        {
            // With no GPT evidence both headers are Missing, so the only header findings here are
            // read failures and unparsable sectors. Their codes share the prefix EvaluateHeader
            // builds, and only those ending in the read-failure suffix are kept.
            findings.RemoveAll(finding => finding.Code.StartsWith(StringTable.GetString193())
                                          && !finding.Code.EndsWith(StringTable.GetString194()));
        }

        // A Valid state is set only after the entry array passed its CRC and was read, so the null
        // check only guards the out value.
        bool primaryUsable = primaryGpt.HeaderInfo.State == HeaderState.Valid && primaryEntries is not null;
        bool backupUsable = backupGpt.HeaderInfo.State == HeaderState.Valid && backupEntries is not null;
        List<PartitionInfo> partitions = new();
        PartitionScheme scheme;
        string? gptSource = null;
        // These defaults serve the non-GPT cases: everything from LBA 1 to the last sector counts
        // as usable when gaps are computed.
        long firstUsable = 1;
        long lastUsable = totalSectors - 1;
        FilesystemHint wholeDiskVolume = FilesystemHint.Unknown;

        if (primaryUsable | backupUsable)
        {
            scheme = PartitionScheme.Gpt;
            // The primary copy wins when both are usable; the backup is used only when the primary
            // is not.
            GptReadResult active = primaryUsable ? primaryGpt : backupGpt;
            List<GptPartitionEntry> activeEntries = primaryUsable ? primaryEntries! : backupEntries!;
            gptSource = primaryUsable ? StringTable.GetString115() : StringTable.GetString116();
            // RawHeader is non-null here because EvaluateHeader returns Valid only after a header
            // parsed.
            firstUsable = active.RawHeader!.FirstUsableLba;
            lastUsable = active.RawHeader.LastUsableLba;

            // Exactly one of these three branches runs: primary unusable, backup unusable, or both
            // usable and compared field by field.
            if (!primaryUsable)
            {
                AddFinding(FindingSeverity.Warning, StringTable.GetString123(), StringTable.GetString124());
            }
            else if (!backupUsable)
            {
                AddFinding(FindingSeverity.Warning, StringTable.GetString125(), StringTable.GetString126());
            }
            else
            {
                CrossCheckHeaders(primaryGpt, backupGpt, AddFinding);
            }

            // A usable GPT without a protective entry in sector 0 is still treated as GPT, only
            // with a warning.
            if (!protectiveMbr)
            {
                AddFinding(FindingSeverity.Warning, StringTable.GetString127(), StringTable.GetString128());
            }

            // GPT partitions are numbered consecutively from 1 in the order activeEntries holds
            // them.
            int index = 1;
            foreach (GptPartitionEntry entry in activeEntries)
            {
                // Mask 4 selects attribute bit 2, the legacy BIOS bootable flag in the GPT
                // specification. It fills the slot the MBR walk fills from boot indicator 0x80,
                // just as the EFI system type GUID fills the slot MBR fills from type 0xEF.
                partitions.Add(new PartitionInfo(
                    index++,
                    StringTable.GetString5(),
                    entry.FirstLba,
                    entry.LastLba,
                    GptHeaderReader.PartitionTypeName(entry.TypeGuid),
                    entry.TypeGuid.ToString(),
                    entry.TypeGuid == GptHeaderReader.EfiSystemTypeGuid,
                    (entry.Attributes & 4ul) != 0ul,
                    entry.Name,
                    entry.UniqueGuid,
                    entry.Attributes,
                    false,
                    FilesystemHint.Unknown,
                    false));
            }

            foreach (PartitionInfo partition in partitions)
            {
                // An inverted range gets only this error and skips the usable-range check;
                // overlap, probe and gap logic also skip it later.
                if (partition.EndLba < partition.StartLba)
                {
                    AddFinding(FindingSeverity.Error,
                        StringTable.GetString129() + partition.Index,
                        StringTable.GetString130() + partition.Index
                            + StringTable.GetString131() + FormatSector(partition.EndLba)
                            + StringTable.GetString132() + FormatSector(partition.StartLba)
                            + StringTable.GetString133());
                }
                else if (partition.StartLba < firstUsable || partition.EndLba > lastUsable)
                {
                    AddFinding(FindingSeverity.Error,
                        StringTable.GetString134() + partition.Index,
                        StringTable.GetString130() + partition.Index
                            + StringTable.GetString135() + FormatSector(partition.StartLba)
                            + StringTable.GetString136() + FormatSector(partition.EndLba)
                            + StringTable.GetString137() + FormatSector(firstUsable)
                            + StringTable.GetString136() + FormatSector(lastUsable)
                            + StringTable.GetString133());
                }

                // This check is independent of the ones above. For a Valid header lastUsable is
                // below totalSectors, so a partition past the device end also gets the
                // out-of-usable-range error.
                if (partition.EndLba >= totalSectors)
                {
                    AddFinding(FindingSeverity.Error,
                        StringTable.GetString138() + partition.Index,
                        StringTable.GetString139() + partition.Index
                            + StringTable.GetString140() + FormatSector(totalSectors)
                            + StringTable.GetString141());
                }
            }
        }
        else if (protectiveMbr)
        {
            // El PMBR delata GPT pero no hay ninguna cabecera GPT utilizable.
            scheme = PartitionScheme.GptDamaged;
            // No partitions are listed for a damaged GPT, so the gap search reports LBA 1 through
            // the last sector as one free range when it meets the minimum size.
            AddFinding(FindingSeverity.Critical, StringTable.GetString142(), StringTable.GetString143());
        }
        else if (head is not null && FilesystemDetector.Detect(head) != FilesystemHint.Unknown)
        {
            // Volumen sin tabla de particiones: el VBR ocupa el sector 0.
            scheme = PartitionScheme.None;
            wholeDiskVolume = FilesystemDetector.Detect(head);
            AddFinding(FindingSeverity.Info,
                StringTable.GetString144(),
                StringTable.GetString145() + wholeDiskVolume + StringTable.GetString146());
        }
        else if (mbrSignature && headEntries.Any(entry => !entry.IsEmpty))
        {
            scheme = PartitionScheme.Mbr;
            WalkMbr(device, head!, headEntries, totalSectors, partitions, findings);
        }
        else
        {
            scheme = PartitionScheme.None;
            // An all-zero sector 0 gets its own finding. When head is null nothing is added here,
            // because the read failure was already recorded.
            if (head is not null && head.All(value => value == 0))
            {
                AddFinding(FindingSeverity.Critical, StringTable.GetString147(), StringTable.GetString148());
            }
            else if (head is not null)
            {
                AddFinding(FindingSeverity.Critical,
                    mbrSignature ? StringTable.GetString150() : StringTable.GetString149(),
                    mbrSignature ? StringTable.GetString152() : StringTable.GetString151());
            }
        }

        // Runs before probing, over the list as built; extended containers and inverted ranges are
        // ignored inside.
        CheckOverlaps(partitions, AddFinding);

        int probed = 0;
        // The loop replaces list items by index with updated copies, which a foreach over the list
        // could not do.
        for (int i = 0; i < partitions.Count; i++)
        {
            PartitionInfo partition = partitions[i];
            // Extended containers hold EBRs rather than a filesystem, and a start outside the
            // device or an inverted range cannot be probed meaningfully.
            if (partition.IsExtendedContainer
                || partition.StartLba < 0
                || partition.StartLba >= totalSectors
                || partition.EndLba < partition.StartLba)
            {
                continue;
            }

            // The counter rises only for partitions that pass the checks above. With
            // MaxPartitionsToProbe 8, the ninth eligible partition and later ones keep Filesystem
            // Unknown and FirstSectorReadable false, with no finding.
            if (probed++ >= options.MaxPartitionsToProbe)
            {
                continue;
            }

            byte[]? firstSector = ReadSectorsOrNull(device, partition.StartLba, 1);
            FilesystemHint filesystem = firstSector is not null
                ? FilesystemDetector.Detect(firstSector)
                : FilesystemHint.Unknown;
            // The record is replaced by a copy carrying the probe result, so later steps and the
            // returned list see it.
            partitions[i] = partition with { Filesystem = filesystem, FirstSectorReadable = firstSector is not null };

            if (firstSector is null)
            {
                AddFinding(FindingSeverity.Error,
                    StringTable.GetString153() + partition.Index,
                    StringTable.GetString154() + partition.Index
                        + StringTable.GetString135() + FormatSector(partition.StartLba)
                        + StringTable.GetString155());
            }
            else if (filesystem == FilesystemHint.Unknown && partition.ExpectsFilesystem)
            {
                // Only warns when the partition's own ExpectsFilesystem flag is set and detection
                // found nothing.
                AddFinding(FindingSeverity.Warning,
                    StringTable.GetString156() + partition.Index,
                    StringTable.GetString139() + partition.Index
                        + StringTable.GetString157() + partition.TypeName
                        + StringTable.GetString158() + StringTable.GetString159());
            }
        }

        // Integer division turns the byte threshold into sectors: 1,048,576 bytes at 512 per
        // sector gives 2048 sectors. A threshold below one sector gives 0, so every non-empty gap
        // counts.
        List<UnallocatedRange> unallocated = FindUnallocated(
            partitions, firstUsable, lastUsable, options.MinUnallocatedBytes / sectorSize);

        // A valid GPT with no entries gets only an informational note.
        if (partitions.Count == 0 && scheme == PartitionScheme.Gpt)
        {
            AddFinding(FindingSeverity.Info, StringTable.GetString160(), StringTable.GetString161());
        }

        return new PartitionAnalysis
        {
            Scheme = scheme,
            TotalSectors = totalSectors,
            SectorSize = sectorSize,
            MbrSignaturePresent = mbrSignature,
            ProtectiveMbr = protectiveMbr,
            GptPrimary = primaryGpt.HeaderInfo,
            GptBackup = backupGpt.HeaderInfo,
            GptSourceUsed = gptSource,
            Partitions = partitions,
            Unallocated = unallocated,
            Findings = findings,
            WholeDiskVolume = wholeDiskVolume
        };
    }

    /// <summary>Recorre las cuatro entradas primarias del MBR y sigue las extendidas.</summary>
    private static void WalkMbr(
        IBlockDevice device,
        byte[] head,
        MbrPartitionEntry[] entries,
        long totalSectors,
        List<PartitionInfo> partitions,
        List<PartitionFinding> findings)
    {
        // Same shape as Analyze's AddFinding, but over the list passed in.
        void Report(FindingSeverity severity, string code, string message)
            => findings.Add(new PartitionFinding(severity, code, message));

        // Entries come from sector 0, and empty slots are skipped without a finding.
        foreach (MbrPartitionEntry entry in entries)
        {
            if (entry.IsEmpty)
            {
                continue;
            }

            // Slots are numbered 1 to 4 from the entry's own index, so numbering keeps gaps where
            // slots are empty.
            int slot = entry.GetIndex() + 1;

            if (!entry.HasValidBootIndicator())
            {
                Report(FindingSeverity.Error,
                    StringTable.GetString162() + slot,
                    StringTable.GetString163() + slot
                        + StringTable.GetString164() + entry.BootIndicator.ToString(StringTable.GetString66())
                        + StringTable.GetString165());
            }

            // A zero length gives an error and the entry is not listed; a zero type with nonzero
            // length gives a warning and is not listed either.
            if (entry.SectorCount == 0u)
            {
                Report(FindingSeverity.Error,
                    StringTable.GetString166() + slot,
                    StringTable.GetString163() + slot
                        + StringTable.GetString167() + entry.PartitionType.ToString(StringTable.GetString66())
                        + StringTable.GetString168());
            }
            else if (entry.PartitionType == 0)
            {
                Report(FindingSeverity.Warning,
                    StringTable.GetString169() + slot,
                    StringTable.GetString163() + slot + StringTable.GetString170());
            }
            else
            {
                // The cast to long comes before the addition, so two large 32-bit values cannot
                // wrap: FirstLba 4,294,967,000 with 1,000 sectors ends at 4,294,967,999.
                long endLba = (long)entry.FirstLba + entry.SectorCount - 1;

                // LBA 0 holds the MBR itself, so a partition starting there is flagged but still
                // listed.
                if (entry.FirstLba == 0u)
                {
                    Report(FindingSeverity.Error,
                        StringTable.GetString171() + slot,
                        StringTable.GetString163() + slot + StringTable.GetString172());
                }

                if (endLba >= totalSectors)
                {
                    Report(FindingSeverity.Error,
                        StringTable.GetString138() + slot,
                        StringTable.GetString163() + slot
                            + StringTable.GetString173() + FormatSector(endLba)
                            + StringTable.GetString174() + FormatSector(totalSectors)
                            + StringTable.GetString175());
                }

                // Out-of-range entries are still listed so overlap and gap checks see them; the
                // probe skips those starting past the end.
                partitions.Add(new PartitionInfo(
                    slot,
                    StringTable.GetString176(),
                    entry.FirstLba,
                    endLba,
                    MbrParser.GetTypeName(entry.PartitionType),
                    StringTable.GetString177() + entry.PartitionType.ToString(StringTable.GetString66()),
                    entry.PartitionType == 0xEF,
                    entry.BootIndicator == 0x80,
                    null,
                    null,
                    0ul,
                    entry.IsExtended(),
                    FilesystemHint.Unknown,
                    false));

                // The container is listed first with its container flag set, and its logical
                // partitions are appended after it.
                if (entry.IsExtended())
                {
                    WalkExtended(device, entry.FirstLba, totalSectors, partitions, findings);
                }
            }
        }
    }

    /// <summary>Sigue la cadena de EBR de una partición extendida.</summary>
    private static void WalkExtended(
        IBlockDevice device,
        long extendedStart,
        long totalSectors,
        List<PartitionInfo> partitions,
        List<PartitionFinding> findings)
    {
        // Records every EBR sector visited, so a chain that points back to an earlier EBR ends
        // with an error instead of looping.
        HashSet<long> visited = new();
        long ebrLba = extendedStart;
        // Logical partitions are numbered from 5, after the four primary slots.
        int index = 5;

        // MaxPartitions bounds the walk even when every link is new and in range.
        for (int link = 0; link < MaxPartitions; link++)
        {
            if (ebrLba >= totalSectors || !visited.Add(ebrLba))
            {
                findings.Add(new PartitionFinding(FindingSeverity.Error,
                    StringTable.GetString178(),
                    StringTable.GetString179() + FormatSector(ebrLba)
                        + StringTable.GetString180()
                        + (ebrLba >= totalSectors ? StringTable.GetString182() : StringTable.GetString181())
                        + StringTable.GetString183()));
                return;
            }

            // An unreadable EBR, or one without the MBR signature, ends the chain with one error;
            // partitions found earlier stay listed.
            byte[]? ebr = ReadSectorsOrNull(device, ebrLba, 1);
            if (ebr is null || !MbrParser.HasSignature(ebr))
            {
                findings.Add(new PartitionFinding(FindingSeverity.Error,
                    StringTable.GetString184(),
                    StringTable.GetString185() + FormatSector(ebrLba) + StringTable.GetString186()));
                return;
            }

            MbrPartitionEntry[] ebrEntries = MbrParser.Parse(ebr);
            // Only the first two entries of an EBR are used: the first describes the logical
            // partition, the second links to the next EBR.
            MbrPartitionEntry logical = ebrEntries[0];
            if (!logical.IsEmpty && logical.SectorCount > 0u)
            {
                // The logical start is relative to its own EBR: an EBR at 1000 with FirstLba 63
                // gives start 1063, and 2048 sectors give end 3110.
                long start = ebrLba + logical.FirstLba;
                long end = start + logical.SectorCount - 1;

                if (end >= totalSectors)
                {
                    findings.Add(new PartitionFinding(FindingSeverity.Error,
                        StringTable.GetString138() + index,
                        StringTable.GetString187() + index + StringTable.GetString188()));
                }

                // The logical partition is listed even when it runs past the device end, so
                // overlap checks still see it.
                partitions.Add(new PartitionInfo(
                    index++,
                    StringTable.GetString189(),
                    start,
                    end,
                    MbrParser.GetTypeName(logical.PartitionType),
                    StringTable.GetString177() + logical.PartitionType.ToString(StringTable.GetString66()),
                    false,
                    logical.BootIndicator == 0x80,
                    null,
                    null,
                    0ul,
                    false,
                    FilesystemHint.Unknown,
                    false));
            }

            MbrPartitionEntry next = ebrEntries[1];
            if (next.IsEmpty || !next.IsExtended())
            {
                return;
            }

            // The next EBR's offset is relative to the extended partition's start, not to the
            // current EBR: start 1000 with FirstLba 500 puts the next EBR at 1500.
            ebrLba = extendedStart + next.FirstLba;
        }

        // Reached only when all MaxPartitions links were followed without the chain ending.
        findings.Add(new PartitionFinding(FindingSeverity.Warning,
            StringTable.GetString190(),
            StringTable.GetString191() + MaxPartitions + StringTable.GetString192()));
    }

    /// <summary>
    /// Lee y valida una cabecera GPT y, si es coherente, su tabla de entradas.
    /// Los hallazgos se añaden a <paramref name="findings"/> cuando no es <c>null</c>.
    /// </summary>
    private static GptReadResult EvaluateHeader(
        IBlockDevice device,
        long headerLba,
        long totalSectors,
        string label,
        List<PartitionFinding>? findings,
        out List<GptPartitionEntry>? entries)
    {
        // findings is null for the relocated probe, and the null-conditional then makes each
        // report a no-op.
        void Report(FindingSeverity severity, string code, string message)
            => findings?.Add(new PartitionFinding(severity, code, message));

        // Builds a result with only state and LBA filled and no RawHeader, for sectors that cannot
        // be read or parsed.
        GptReadResult Empty(HeaderState state)
            => new(new GptHeaderInfo(state, headerLba, null, null, null, null, null, null, null, null, null, null), null);

        // entries stays null unless the header and its entry array pass every check.
        entries = null;
        byte[]? sector = ReadSectorsOrNull(device, headerLba, 1);
        if (sector is null)
        {
            Report(FindingSeverity.Error,
                StringTable.GetString193() + label + StringTable.GetString194(),
                StringTable.GetString195() + label
                    + StringTable.GetString196() + FormatSector(headerLba)
                    + StringTable.GetString155());
            return Empty(HeaderState.Missing);
        }

        // A sector that does not parse is Missing rather than Invalid, so on its own it does not
        // count as GPT evidence.
        GptHeader? header = GptHeaderReader.ParseHeader(sector);
        if (header is null)
        {
            Report(FindingSeverity.Warning,
                StringTable.GetString193() + label + StringTable.GetString197(),
                StringTable.GetString198() + FormatSector(headerLba)
                    + StringTable.GetString199() + label
                    + StringTable.GetString200());
            return Empty(HeaderState.Missing);
        }

        // Every header check runs and adds its reason, so one finding can list several problems.
        List<string> problems = new();

        if (!header.HeaderCrcValid)
        {
            problems.Add(StringTable.GetString201());
        }

        // The declared header size must be at least the reader's minimum and fit in one logical
        // sector.
        if (header.HeaderSize < GptHeaderReader.HeaderSize || header.HeaderSize > device.LogicalSectorSize)
        {
            problems.Add(StringTable.GetString202() + header.HeaderSize);
        }

        // A header must record the LBA it was read from; for example, a primary header found at
        // the tail sector fails here.
        if (header.CurrentLba != headerLba)
        {
            problems.Add(StringTable.GetString203() + FormatSector(header.CurrentLba)
                         + StringTable.GetString204() + FormatSector(headerLba));
        }

        if (!GptHeaderReader.HasValidLayout(header))
        {
            problems.Add(StringTable.GetString205() + header.NumberOfPartitionEntries
                         + StringTable.GetString206() + header.SizeOfPartitionEntry
                         + StringTable.GetString207());
        }

        // LBAs 0 and 1 hold the MBR and the primary header, so the usable area cannot start before
        // 2, and it must end inside the device.
        if (header.FirstUsableLba > header.LastUsableLba
            || header.LastUsableLba >= totalSectors
            || header.FirstUsableLba < 2)
        {
            problems.Add(StringTable.GetString208());
        }

        // Stays null when the entry array was never checked, which tells "not checked" apart from
        // a failed CRC.
        bool? entriesCrcValid = null;
        // The entry array is read only when the header itself passed every check.
        if (problems.Count == 0)
        {
            long tableBytes = (long)header.NumberOfPartitionEntries * header.SizeOfPartitionEntry;
            // Rounds up to whole sectors: 128 entries of 128 bytes are 16,384 bytes, which is 32
            // sectors of 512 or 4 of 4096; 100 such entries at 4096 also give 4.
            int tableSectors = (int)((tableBytes + device.LogicalSectorSize - 1) / device.LogicalSectorSize);

            // The table must start after the primary header and fit entirely inside the device.
            if (header.PartitionEntryLba < 2 || header.PartitionEntryLba + tableSectors > totalSectors)
            {
                problems.Add(StringTable.GetString209() + FormatSector(header.PartitionEntryLba)
                             + StringTable.GetString210());
            }
            else
            {
                byte[]? table = ReadSectorsOrNull(device, header.PartitionEntryLba, tableSectors);
                if (table is null)
                {
                    problems.Add(StringTable.GetString211());
                }
                else
                {
                    // The read covers whole sectors, so the span is cut to the exact table length
                    // before the CRC check and entry parsing.
                    Span<byte> tableSpan = table.AsSpan(0, (int)tableBytes);
                    entriesCrcValid = GptHeaderReader.ValidatesEntryArray(header, tableSpan);
                    if (entriesCrcValid.GetValueOrDefault())
                    {
                        entries = GptHeaderReader.ReadEntries(header, tableSpan);
                    }
                    else
                    {
                        problems.Add(StringTable.GetString212());
                    }
                }
            }
        }

        // The info keeps the header's fields even when Invalid, so the report can show what a
        // damaged header claimed.
        GptHeaderInfo info = new(
            problems.Count == 0 ? HeaderState.Valid : HeaderState.Invalid,
            headerLba,
            header.CurrentLba,
            header.BackupLba,
            header.FirstUsableLba,
            header.LastUsableLba,
            header.DiskGuid,
            header.PartitionEntryLba,
            header.NumberOfPartitionEntries,
            header.SizeOfPartitionEntry,
            header.HeaderCrcValid,
            entriesCrcValid);

        if (problems.Count > 0)
        {
            // All collected reasons are joined into a single Error finding.
            Report(FindingSeverity.Error,
                StringTable.GetString193() + label + StringTable.GetString213(),
                StringTable.GetString195() + label
                    + StringTable.GetString214() + string.Join(StringTable.GetString215(), problems)
                    + StringTable.GetString183());
        }

        // RawHeader is returned even for an Invalid header; Analyze uses its BackupLba for
        // relocation.
        return new GptReadResult(info, header);
    }

    /// <summary>Compara las cabeceras GPT primaria y de respaldo.</summary>
    private static void CrossCheckHeaders(
        GptReadResult primary,
        GptReadResult backup,
        Action<FindingSeverity, string, string> addFinding)
    {
        // Called only when both headers are Valid, so RawHeader is non-null for both.
        List<string> mismatches = new();
        GptHeader primaryHeader = primary.RawHeader!;
        GptHeader backupHeader = backup.RawHeader!;

        if (primaryHeader.DiskGuid != backupHeader.DiskGuid)
        {
            mismatches.Add(StringTable.GetString216());
        }

        if (primaryHeader.FirstUsableLba != backupHeader.FirstUsableLba
            || primaryHeader.LastUsableLba != backupHeader.LastUsableLba)
        {
            mismatches.Add(StringTable.GetString217());
        }

        // Each array already matched its own stored CRC, so unequal stored values mean the two
        // arrays do not hold the same bytes.
        if (primaryHeader.PartitionEntryArrayCrc32 != backupHeader.PartitionEntryArrayCrc32)
        {
            mismatches.Add(StringTable.GetString218());
        }

        // All mismatches are reported together as one warning.
        if (mismatches.Count > 0)
        {
            addFinding(FindingSeverity.Warning,
                StringTable.GetString219(),
                StringTable.GetString220() + string.Join(StringTable.GetString221(), mismatches)
                    + StringTable.GetString222());
        }
    }

    /// <summary>Detecta particiones superpuestas.</summary>
    private static void CheckOverlaps(
        List<PartitionInfo> partitions,
        Action<FindingSeverity, string, string> addFinding)
    {
        // Sorted by start, with extended containers and inverted ranges left out.
        List<PartitionInfo> ordered = partitions
            .Where(partition => !partition.IsExtendedContainer && !(partition.EndLba < partition.StartLba))
            .OrderBy(partition => partition.StartLba)
            .ToList();

        for (int i = 1; i < ordered.Count; i++)
        {
            // Of all earlier partitions, the one reaching furthest is compared, so a long
            // partition is caught even with shorter ones between. For A 100..1000, B 200..300 and
            // C 400..500, B is reported against A, then C against A.
            PartitionInfo previous = ordered.Take(i).OrderByDescending(partition => partition.EndLba).First();
            PartitionInfo current = ordered[i];
            if (current.StartLba <= previous.EndLba)
            {
                addFinding(FindingSeverity.Error,
                    StringTable.GetString223() + previous.Index + StringTable.GetString136() + current.Index,
                    StringTable.GetString224() + previous.Index
                        + StringTable.GetString135() + FormatSector(previous.StartLba)
                        + StringTable.GetString136() + FormatSector(previous.EndLba)
                        + StringTable.GetString225() + current.Index
                        + StringTable.GetString135() + FormatSector(current.StartLba)
                        + StringTable.GetString136() + FormatSector(current.EndLba)
                        + StringTable.GetString226());
            }
        }
    }

    /// <summary>Calcula los huecos no asignados dentro del rango utilizable.</summary>
    private static List<UnallocatedRange> FindUnallocated(
        List<PartitionInfo> partitions,
        long firstUsable,
        long lastUsable,
        long minSectors)
    {
        List<UnallocatedRange> ranges = new();
        // cursor is the first sector not yet covered by a partition.
        long cursor = firstUsable;

        foreach (PartitionInfo partition in partitions
                     .Where(partition => !partition.IsExtendedContainer && !(partition.EndLba < partition.StartLba))
                     .OrderBy(partition => partition.StartLba))
        {
            // A gap is recorded only if it is non-empty and at least minSectors long.
            if (partition.StartLba > cursor && partition.StartLba - cursor >= minSectors)
            {
                // The gap end is clipped to lastUsable when a partition starts beyond the usable
                // area.
                ranges.Add(new UnallocatedRange(cursor, Math.Min(partition.StartLba - 1, lastUsable)));
            }

            // Max keeps the cursor from moving back when a partition lies inside an earlier one.
            cursor = Math.Max(cursor, partition.EndLba + 1);
        }

        // Example: firstUsable 34, partitions 2048..4095 and 4096..8191, and lastUsable 10,000
        // give gaps 34..2047 and 8192..10,000 with minSectors 1. With minSectors 2048 there are
        // none, since the gaps are 2014 and 1809 sectors.
        if (lastUsable >= cursor && lastUsable - cursor + 1 >= minSectors)
        {
            ranges.Add(new UnallocatedRange(cursor, lastUsable));
        }

        return ranges;
    }

    /// <summary>
    /// Only IOException, ArgumentOutOfRangeException and UnauthorizedAccessException become null;
    /// any other exception reaches the caller.
    /// </summary>
    private static byte[]? ReadSectorsOrNull(IBlockDevice device, long lba, int count)
    {
        try
        {
            return device.ReadSectors(lba, count);
        }
        catch (Exception ex) when (ex is IOException
                                       or ArgumentOutOfRangeException
                                       or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Behaves like ReadSectorsOrNull, but a failed read also adds a Critical finding labelled with
    /// what; only the sector 0 read uses it.
    /// </summary>
    private static byte[]? ReadSectorsOrRecord(
        IBlockDevice device,
        long lba,
        int count,
        List<PartitionFinding> findings,
        string what)
    {
        byte[]? data = ReadSectorsOrNull(device, lba, count);
        if (data is null)
        {
            findings.Add(new PartitionFinding(FindingSeverity.Critical,
                StringTable.GetString227(),
                what + StringTable.GetString228()));
        }

        return data;
    }

    /// <summary>
    /// The numeric format comes from the string table, so every sector number in messages shares
    /// one layout.
    /// </summary>
    private static string FormatSector(long value) => value.ToString(StringTable.GetString119());

    /// <summary>
    /// RawHeader is null when the sector was unreadable or unparsable, while HeaderInfo is present
    /// in every result.
    /// </summary>
    private sealed record GptReadResult(GptHeaderInfo HeaderInfo, GptHeader? RawHeader);
}
