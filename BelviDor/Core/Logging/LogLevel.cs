namespace BelviDor.Core.Logging;

/// <summary>
/// Severity of an application log line. The names are written into settings.json, so renaming a
/// member breaks saved settings.
/// </summary>
public enum LogLevel { Info, Warning, Error }
