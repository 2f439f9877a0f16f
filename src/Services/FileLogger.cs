/*
 * Buffers timestamped log lines in a concurrent queue and appends them to a log file beside the
 * application. A timer does the appending every two seconds. Callers on any thread only enqueue,
 * while the write, the size-based rotation and the final flush in Dispose share one lock.
 * CleanupLogFiles deletes the live file and its rotated copies, ignoring failures.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Dubbing_Studio.Services
{
    public class FileLogger : ILogger, IDisposable
    {
        private readonly string _logFilePath;
        private readonly ConcurrentQueue<string> _logQueue = new();
        private readonly Timer _flushTimer;
        private readonly object _lock = new();
        private bool _disposed;
        /// <summary>
        /// The size is checked before each append, so a file can exceed this by up to one flushed
        /// batch before it is rotated.
        /// </summary>
        private const int MaxLogFileSize = 5 * 1024 * 1024; // 5MB
        /// <summary>
        /// This counts the live file plus its rotated copies: Launcher.log, .1 and .2.
        /// </summary>
        private const int MaxLogFiles = 3;

        public FileLogger()
        {
            // Set up log directory
            var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dubbing Studio Files");
            Directory.CreateDirectory(logDir);
            _logFilePath = Path.Combine(logDir, "Launcher.log");

            // Start background flush timer (every 2 seconds)
            _flushTimer = new Timer(FlushLogs, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }

        public void LogInfo(string message)
        {
            Log("INFO", message);
        }

        public void LogWarning(string message)
        {
            Log("WARN", message);
        }

        public void LogError(string message)
        {
            Log("ERROR", message);
        }

        public void LogDebug(string message)
        {
            Log("DEBUG", message);
        }

        private void Log(string level, string message)
        {
            // Entries arriving after Dispose are dropped rather than queued where no timer would
            // flush them.
            if (_disposed)
                return;

            // Timestamps are UTC with millisecond precision.
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var logEntry = $"[{timestamp}] [{level}] {message}";
            _logQueue.Enqueue(logEntry);
        }

        private void FlushLogs(object? state)
        {
            var logsToWrite = new System.Collections.Generic.List<string>();
            // Draining the queue before taking the lock keeps the lock short; entries enqueued
            // during the write wait for the next tick.
            while (_logQueue.TryDequeue(out var logEntry))
            {
                logsToWrite.Add(logEntry);
            }

            if (logsToWrite.Count == 0)
                return;

            try
            {
                // The timer callback and Dispose can flush at the same moment, and the lock keeps
                // their rotation and append from interleaving.
                lock (_lock)
                {
                    RotateLogIfNeeded();
                    File.AppendAllLines(_logFilePath, logsToWrite, System.Text.Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                // Fallback to console if file logging fails
                Console.WriteLine($"Failed to write to log file: {ex.Message}");
            }
        }

        /// <summary>
        /// With MaxLogFiles at 3, the loop runs for i = 2 and then i = 1. In that order .2 is
        /// deleted, .1 becomes .2, and the live file becomes .1, so the next append creates a new
        /// Launcher.log.
        /// </summary>
        private void RotateLogIfNeeded()
        {
            if (!File.Exists(_logFilePath))
                return;

            var fileInfo = new FileInfo(_logFilePath);
            if (fileInfo.Length < MaxLogFileSize)
                return;

            // Rotate logs: Launcher.log -> Launcher.log.1 -> Launcher.log.2
            for (int i = MaxLogFiles - 1; i >= 1; i--)
            {
                var oldPath = $"{_logFilePath}.{i}";
                var newPath = $"{_logFilePath}.{i + 1}";
                if (File.Exists(oldPath))
                {
                    if (i == MaxLogFiles - 1)
                    {
                        File.Delete(oldPath);
                    }
                    else
                    {
                        File.Move(oldPath, newPath);
                    }
                }
            }

            File.Move(_logFilePath, $"{_logFilePath}.1");
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Setting the flag first stops new entries, and the last FlushLogs writes whatever is
            // still queued.
            _disposed = true;
            _flushTimer?.Dispose();
            FlushLogs(null);
        }

        public void CleanupLogFiles()
        {
            try
            {
                var baseDir = Path.GetDirectoryName(_logFilePath)!;
                var logFiles = Directory.GetFiles(baseDir, "Launcher.log*");
                
                foreach (var logFile in logFiles)
                {
                    try
                    {
                        File.Delete(logFile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
