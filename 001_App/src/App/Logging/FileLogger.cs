/*
 * Writes timestamped, level-tagged lines to one log file, encrypting each line through LogCipher
 * when the logger is built with encryption on. The constructor works in order: it removes the
 * backup and any log that does not look encrypted, then creates the directory, rotates an
 * oversized file and opens an append stream. A lock serializes writes and Dispose, and writes
 * after Dispose are ignored. NullLogger is a sink that does nothing.
 */
using System;
using System.IO;
using System.Text;
using App.Configuration;
using Localization;

namespace App.Logging;

/// <summary>
/// Size-limited diagnostics log file; each line is optionally encrypted with <see cref="LogCipher"/>.
/// </summary>
public sealed class FileLogger : ILogSink, IDisposable
{
    /// <summary>
    /// The limit is 4 MiB, which is 4,194,304 bytes, and it is checked only when a logger is
    /// constructed.
    /// </summary>
    private const long MaxLogFileBytes = 4L * 1024L * 1024L;

    private readonly string _logPath;
    private readonly bool _isEncrypted;
    private readonly object _gate = new();
    private StreamWriter _writer;
    /// <summary>
    /// Being static, the mirror receives errors from every FileLogger instance.
    /// </summary>
    private static Action<string, Exception> diagnosticsMirror;

    public FileLogger(string logPath, bool isEncrypted = false)
    {
        _logPath = logPath;
        _isEncrypted = isEncrypted;
        if (isEncrypted)
            DeletePlainTextLogs();
        Directory.CreateDirectory(Path.GetDirectoryName(logPath));
        RotateIfOversized();
        // FileShare.ReadWrite lets other processes read and write the file while it is open here.
        // AutoFlush pushes each line to disk at once.
        var stream = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
    }

    public void WriteInfo(string message)
    {
        WriteLine(Messages.tF(), message);
    }

    public void WriteWarning(string message)
    {
        WriteLine(Messages.tf(), message);
    }

    public static Action<string, Exception> ErrorHandler
    {
        get => diagnosticsMirror;
        set => diagnosticsMirror = value;
    }

    public void WriteError(string message, Exception exception = null)
    {
        WriteLine(Messages.tG(), exception == null ? message : $"{message}{Environment.NewLine}{exception}");
        try
        {
            // Exceptions from the mirror are swallowed so a failing handler cannot break the code
            // that logged the error.
            ErrorHandler?.Invoke(message, exception);
        }
        catch
        {
        }
    }

    private void WriteLine(string level, string message)
    {
        lock (_gate)
        {
            // The {level,-5} format left-aligns the level in five characters so that the columns
            // line up.
            var plain =
                $"{DateTimeOffset.UtcNow.ToString(Messages.tg(), System.Globalization.CultureInfo.InvariantCulture)}{Messages.bK()}{level,-5}{Messages.bK()}{message}";
            _writer?.WriteLine(_isEncrypted ? LogCipher.Encrypt(plain) : plain);
        }
    }

    private void DeletePlainTextLogs()
    {
        try
        {
            var backupPath = _logPath + Messages.tH();
            if (File.Exists(backupPath))
                File.Delete(backupPath);

            if (!File.Exists(_logPath))
                return;

            var startsWithMaskedMarker = false;
            {
                using var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var first = stream.ReadByte();
                // A leading 239 byte is treated as the three-byte UTF-8 byte order mark that a
                // StreamWriter using Encoding.UTF8 writes, so the byte after it is tested instead.
                if (first == 239)
                {
                    stream.ReadByte();
                    stream.ReadByte();
                    first = stream.ReadByte();
                }

                // 126 is the character '~', which equals LogCipher.Prefix, and -1 means the file
                // is empty. Either case keeps the file, and anything else deletes it.
                startsWithMaskedMarker = first == 126 || first == -1;
            }

            if (!startsWithMaskedMarker)
                File.Delete(_logPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void RotateIfOversized()
    {
        try
        {
            var info = new FileInfo(_logPath);
            if (info.Exists && info.Length > MaxLogFileBytes)
            {
                // Encrypted logs are deleted rather than backed up, while plain logs overwrite any
                // earlier backup.
                if (_isEncrypted)
                    File.Delete(_logPath);
                else
                    File.Move(_logPath, _logPath + Messages.tH(), true);
            }
        }
        catch (IOException)
        {
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            // Setting the writer to null lets later WriteLine calls skip it through ?. instead of
            // writing to a disposed stream.
            _writer = null;
        }
    }
}

/// <summary>Log sink that discards all messages.</summary>
public sealed class NullLogger : ILogSink
{
    private static readonly ILogSink instance = new NullLogger();

    public static ILogSink Instance => instance;

    public void WriteInfo(string message)
    {
    }

    public void WriteWarning(string message)
    {
    }

    public void WriteError(string message, Exception exception = null)
    {
    }
}
