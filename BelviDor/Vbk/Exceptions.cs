/*
 * Two exception types: format errors carry a VbkOpenFailure reason, while metadata errors carry
 * only a message.
 */
namespace BelviDor.Vbk;

public sealed class VbkFormatException : Exception
{
    private readonly VbkOpenFailure _failure;

    public VbkFormatException(VbkOpenFailure failure, string message) : base(message) => _failure = failure;

    public VbkOpenFailure Failure => _failure;
}

public sealed class VbkMetadataException : Exception
{
    public VbkMetadataException(string message) : base(message) { }
}
