namespace BelviDor.Core.Logging;

/// <summary>The shared application log; every job mirrors its own log lines to it.</summary>
public interface IAppLog
{
    void Write(LogChannel channel, LogLevel level, string message, Exception? exception);
}
