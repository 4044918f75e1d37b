/*
 * Declares five chain file statuses; Readable, first and unnumbered, is the default zero value.
 */
namespace BelviDor.Recovery.Chain
{
public enum ChainFileStatus { Readable, ReadableAfterRepairs, Damaged, NeverWritten, Missing }
}
