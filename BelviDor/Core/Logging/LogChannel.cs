namespace BelviDor.Core.Logging;

/// <summary>The area of the application a log line comes from.</summary>
public enum LogChannel { App, System, Analysis, Files, Recovery }
