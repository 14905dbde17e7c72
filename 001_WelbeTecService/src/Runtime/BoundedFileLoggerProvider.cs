using System.Text.Json;

namespace WelbeTec.Service.Runtime;

/// <summary>
/// Writes the service's log as JSON lines to service-*.jsonl files in one folder: one object a
/// line, at most MaximumFileBytes a file and MaximumFiles files, the oldest deleted first. Logging
/// never fails the service: a write that cannot be made is dropped.
/// </summary>
internal sealed class BoundedFileLoggerProvider(string directory) : ILoggerProvider
{
    internal const long MaximumFileBytes = 1024 * 1024;
    internal const int MaximumFiles = 16;
    private const int MaximumMessageChars = 2048;
    private readonly object _gate = new();
    private string? _currentPath;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private void Write(string category, LogLevel level, EventId eventId, string message, Exception? exception)
    {
        byte[] line = JsonSerializer.SerializeToUtf8Bytes(new
        {
            timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            level = level.ToString(),
            category,
            eventId = eventId.Id,
            message = message.Length > MaximumMessageChars ? message[..MaximumMessageChars] : message,
            // Only the exception's type is kept, so no path, secret or user data reaches the log.
            exception = exception?.GetType().Name,
        });
        lock (_gate)
        {
            try
            {
                if (!Directory.Exists(directory)) return;
                if (_currentPath is null || !File.Exists(_currentPath) || new FileInfo(_currentPath).Length + line.Length + 1 > MaximumFileBytes)
                {
                    _currentPath = Path.Combine(directory, $"service-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}.jsonl");
                    Prune();
                }
                using FileStream stream = new(_currentPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                stream.Write(line);
                stream.WriteByte((byte)'\n');
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Keeps room for the file about to be created: the newest MaximumFiles - 1 stay.
    /// </summary>
    private void Prune()
    {
        foreach (string stale in Directory.EnumerateFiles(directory, "service-*.jsonl")
                     .OrderByDescending(File.GetLastWriteTimeUtc)
                     .ThenByDescending(path => path, StringComparer.Ordinal)
                     .Skip(MaximumFiles - 1))
        {
            File.Delete(stale);
        }
    }

    private sealed class FileLogger(BoundedFileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) provider.Write(category, logLevel, eventId, formatter(state, exception), exception);
        }
    }
}
