using System;
using System.Security.Cryptography;
using BelviDor.Vbk;

namespace Archive
{
    internal static partial class SalvageReader
    {
        /// <summary>
        /// Second salvage pass, run once the recovered blocks can be read: realigns the volume in
        /// the first group and backfills the copies it needs (boot sector, partition table, backup
        /// boot sector) as synthesized blocks linked into that group. Reports into the messages of
        /// <paramref name="archive"/>.
        /// </summary>
        public static void LinkBackfillCopies(ArchiveManifest archive, Func<long, byte[]> read)
        {
            RebuildMftLayout(archive, read);
        }

        /// <summary>
        /// Replaces block <paramref name="slot"/> of the volume with synthesized bytes. The bytes are
        /// kept in the carved-block map under a negative key (-1 is the placeholder's, so keys count
        /// down from -2), which the storage serves instead of reading the file, and a catalog entry with
        /// that key as its offset is added for the volume to point at.
        /// </summary>
        private static void WriteBlock(long slot, byte[] block, ref BootWriter context)
        {
            long key = -2L - context.WrittenCount++;
            byte[] digest = MD5.HashData(block);
            context.Output.GetCarvedBlocks()[key] = block;
            int index = context.Output.GetBlocks().Count;
            context.Output.GetBlocks().Add(new StoreBlock(key, (uint)block.Length, digest, VbkConst.CompPlain, (uint)block.Length, (uint)block.Length, false));
            context.Volume.Blocks[slot] = new BlockRef(false, (ulong)index, digest);
        }
    }
}
