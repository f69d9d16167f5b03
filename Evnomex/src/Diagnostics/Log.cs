namespace Evnomex.Diagnostics;

public interface ILog
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception error);
}

/// <summary>Drops every message; for callers that are given no log.</summary>
public sealed class NullLog : ILog
{
    public static readonly NullLog Instance = new();
    public void Debug(string message) { }
    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message, Exception error) { }
}

/// <summary>
/// Appends one timestamped line per message to a file under the hub's data folder. A log that
/// cannot be written never fails the caller; past 1 MiB at start the file moves to "path.1".
/// </summary>
public sealed class FileLog : ILog
{
    private readonly string path; private readonly Lock gate = new();
    public FileLog(string path) { this.path = path; Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); try { if (new FileInfo(path).Length > 1 << 20) File.Move(path, path + ".1", true); } catch (IOException) { } }
    public void Debug(string message) => Write("DEBUG", message);
    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message, Exception error) => Write("ERROR", message + ": " + error);
    private void Write(string level, string message) { lock (gate) { try { File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {level} {message}{Environment.NewLine}"); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } } }
}
