/*
 * Sends every message that passes MinLevel to Android logcat under the tag "Torlerel.{module}",
 * then appends a timestamped line to a per-day file in a logs folder under the app's files
 * directory. The file path shares state (current date, writer, pending line count, last flush
 * tick) guarded by _writeLock. WriteToFile calls EnsureWriter inside that lock to open or roll
 * over the file, then flushes after 32 lines or 500 ms. If the folder cannot be resolved at
 * construction, file output stays off for this instance. Dispose flushes and closes the writer
 * under the same lock, and a later write reopens it because EnsureWriter sees a null writer.
 */
using System;
using System.IO;
using System.Diagnostics;

using Android.App;
using Android.Util;

using Torlerel.Platform;

namespace Torlerel.Platform.Android.Provider;

/// <summary>
/// Android 日志实现：
/// 1) ADB 控制台实时输出，便于观察；
/// 2) 按天分文件写入应用内部存储的 `files/logs/` 目录，便于线下分析；
///    目录取自 `Android.App.Application.Context.FilesDir`（应用内部存储），无需额外权限。
/// 文件写入按条数或时间间隔批量刷盘。
/// 线程安全，可从任意线程并发调用。
/// 日志 Tag 统一为 "Torlerel.{模块名}"。
/// </summary>
public sealed class AndroidLogger : ITorlerelLogger, IDisposable
{
    /// <summary>当前最小日志级别。</summary>
    public TorlerelLogLevel MinLevel { get; set; }

    // 日志目录
    private readonly string? _logDir;
    /// <summary>
    /// Guards _currentDate, _writer, _pendingWriteCount and _lastFlushTick, which are touched only
    /// inside WriteToFile (including its EnsureWriter call) and Dispose.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// Holds the yyyyMMdd date of the open file; when it differs from today's date, EnsureWriter
    /// switches to a new file.
    /// </summary>
    private string? _currentDate;
    private StreamWriter? _writer;

    // 批量刷盘调度：累计写入次数 + 上次刷盘时刻（Stopwatch.Frequency 为单位）
    private int _pendingWriteCount;
    /// <summary>
    /// Holds raw Stopwatch ticks, compared against 500 ms converted through Stopwatch.Frequency.
    /// </summary>
    private long _lastFlushTick;

    /// <summary>
    /// 构造：读取配置中的最小日志级别并初始化日志目录。
    /// </summary>
    public AndroidLogger(TorlerelAppConfig config)
    {
        MinLevel = config.FileLogMinLevel;
        // Starts the flush clock, so the first time-based flush is measured from construction.
        _lastFlushTick = Stopwatch.GetTimestamp();
        // A null result here disables file output for the whole life of the logger, while logcat
        // output continues.
        _logDir = InitLogDirectory();
    }

    private static string? InitLogDirectory()
    {
        try
        {
            // A null Context or FilesDir leaves root null, which takes the early return below.
            string? root = global::Android.App.Application.Context?.FilesDir?.AbsolutePath;
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            string logDir = Path.Combine(root, "logs");
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(logDir);
            return logDir;
        }
        catch
        {
            // Any failure while resolving or creating the folder turns off file logging instead of
            // failing construction.
            return null;
        }
    }

    public void Trace(TorlerelLogModule module, string message)
    {
        // Returning here skips both logcat and the file, so a message appears in either only when
        // it passes MinLevel.
        if (MinLevel > TorlerelLogLevel.Trace) return;
        global::Android.Util.Log.Verbose(BuildTag(module), message);
        WriteToFile(TorlerelLogLevel.Trace, module, message);
    }

    public void Debug(TorlerelLogModule module, string message)
    {
        if (MinLevel > TorlerelLogLevel.Debug) return;
        global::Android.Util.Log.Debug(BuildTag(module), message);
        WriteToFile(TorlerelLogLevel.Debug, module, message);
    }

    public void Info(TorlerelLogModule module, string message)
    {
        if (MinLevel > TorlerelLogLevel.Info) return;
        global::Android.Util.Log.Info(BuildTag(module), message);
        WriteToFile(TorlerelLogLevel.Info, module, message);
    }

    public void Warn(TorlerelLogModule module, string message)
    {
        if (MinLevel > TorlerelLogLevel.Warn) return;
        global::Android.Util.Log.Warn(BuildTag(module), message);
        WriteToFile(TorlerelLogLevel.Warn, module, message);
    }

    public void Error(TorlerelLogModule module, string message, Exception? ex = null)
    {
        if (MinLevel > TorlerelLogLevel.Error) return;
        // The exception's ToString is placed on a new line, so one file entry can span several
        // physical lines.
        string text = ex is not null ? $"{message}\n{ex}" : message;
        global::Android.Util.Log.Error(BuildTag(module), text);
        WriteToFile(TorlerelLogLevel.Error, module, text);
    }

    /// <summary>Android Logcat 过滤 Tag（使用 "Torlerel.{模块名}" 便于在 ADB 中按 "Torlerel" 过滤）。</summary>
    private static string BuildTag(TorlerelLogModule module) => $"Torlerel.{module}";

    /// <summary>文件日志是否启用。</summary>
    private bool IsFileEnabled => _logDir is not null;

    /// <summary>写入一行带时间戳的日志（短 lock，按条数或时间阈值刷盘）。</summary>
    private void WriteToFile(TorlerelLogLevel level, TorlerelLogModule module, string message)
    {
        // Checked outside the lock because _logDir never changes after construction.
        if (!IsFileEnabled) return;
        try
        {
            lock (_writeLock)
            {
                EnsureWriter();
                if (_writer is null) return;
                // Produces a line such as "[09:05:01.250][T7][WARN][<module>] text", using local
                // time and the managed thread id.
                _writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}][T{Environment.CurrentManagedThreadId}][{LevelTag(level)}][{module}] {message}");
                _pendingWriteCount++;

                // 刷盘调度：累计 32 条或距上次刷盘达到 500ms 时立即 Flush
                long nowTick = Stopwatch.GetTimestamp();
                bool countTriggered = _pendingWriteCount >= 32;
                // With a Frequency of 10,000,000 ticks per second, the threshold is 5,000,000
                // ticks; multiplying before dividing keeps precision. Both triggers are checked
                // only when a line is written, so buffered lines stay unwritten until the next
                // write or Dispose.
                bool timeTriggered = nowTick - _lastFlushTick >= 500L * Stopwatch.Frequency / 1000L;
                if (countTriggered || timeTriggered)
                {
                    _writer.Flush();
                    _pendingWriteCount = 0;
                    _lastFlushTick = nowTick;
                }
            }
        }
        catch
        {
            // 日志自身异常不应影响主业务
        }
    }

    /// <summary>确保写文件流已打开且日期未切换（调用方负责持有 <see cref="_writeLock"/>）。</summary>
    private void EnsureWriter()
    {
        // Uses local time, so the switch to a new file happens on the first write after local
        // midnight.
        string today = DateTime.Now.ToString("yyyyMMdd");
        if (_currentDate == today && _writer is not null) return;

        // 切换前同步落盘：避免前一天的缓冲内容在换天时丢失
        try
        {
            // Failures while closing the old writer are ignored, so opening the new file is still
            // attempted.
            _writer?.Flush();
            _writer?.Dispose();
        }
        catch { }

        _currentDate = today;
        // _logDir is non-null here because WriteToFile returns early when it is null. Append mode
        // lets a restarted process continue the same day's file.
        _writer = new StreamWriter(Path.Combine(_logDir!, $"Torlerel_{today}.log"), append: true)
        {
            AutoFlush = false
        };
        // Resets the flush schedule for the new file.
        _pendingWriteCount = 0;
        _lastFlushTick = Stopwatch.GetTimestamp();
    }

    private static string LevelTag(TorlerelLogLevel level) => level switch
    {
        TorlerelLogLevel.Trace => "TRACE",
        TorlerelLogLevel.Debug => "DEBUG",
        TorlerelLogLevel.Info => "INFO",
        TorlerelLogLevel.Warn => "WARN",
        TorlerelLogLevel.Error => "ERROR",
        _ => "????"
    };

    /// <summary>进程退出前同步落盘，避免正在写入的条目丢失。</summary>
    public void Dispose()
    {
        try
        {
            lock (_writeLock)
            {
                _writer?.Flush();
                _writer?.Dispose();
                // Clearing the field means a write after Dispose goes through EnsureWriter, which
                // opens the file again.
                _writer = null;
            }
        }
        catch { }
    }
}
