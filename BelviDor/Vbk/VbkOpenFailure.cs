/*
 * Reasons that opening a backup file can fail, from an empty file to truncated data.
 */
namespace BelviDor.Vbk;

public enum VbkOpenFailure
{
    EmptyFile,
    NeverWritten,
    NotRecognized,
    MetadataDestroyed,
    HeaderUninterpretable,
    DataTruncated,
}
