/*
 * Append stamps each message with the local time and queues it without touching the disk. A 500 ms
 * timer and process exit both drain the queue under a lock, group messages by file name and append
 * each group to its file in one write. A file that has reached 5 MB is overwritten with a rotation
 * notice before the new batch is appended, and IO errors are ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Timers;

namespace App.Annotation;

/// <summary>
/// Buffers diagnostic writes in memory and flushes them to disk every 500 ms.
/// </summary>
public static class DiagnosticLogBuffer
{
    const long MaxLogFileSizeBytes = 5L * 1024 * 1024; // 5 MB per diagnostic file before silent rotation.

    static readonly ConcurrentQueue<(string FileName, string Message)> Pending = new();
    static readonly System.Timers.Timer FlushTimer;
    static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"ValvaLio");

    static DiagnosticLogBuffer()
    {
        FlushTimer = new System.Timers.Timer(500)
            { AutoReset = true };
        FlushTimer.Elapsed += static (_, _) => Flush();
        FlushTimer.Start();

        AppDomain.CurrentDomain.ProcessExit += static (_, _) => Flush();
    }

    public static void Append(string fileName, string message)
    {
        Pending.Enqueue((fileName, $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n"));
    }

    static readonly object FlushLock = new();

    static void Flush()
    {
        // Empty-queue check avoids taking the lock on idle ticks.
        if (Pending.IsEmpty) return;
        // Timer callbacks and the exit handler can overlap, so the lock keeps their batches from
        // interleaving in a file.
        lock (FlushLock)
        {
            FlushLocked();
        }
    }

    static void FlushLocked()
    {
        var buckets = new Dictionary<string, StringBuilder>();
        // Drains until empty, so messages queued during the drain land in this batch too.
        while (Pending.TryDequeue(out var entry))
        {
            if (!buckets.TryGetValue(entry.FileName, out var builder))
                buckets[entry.FileName] = builder = new StringBuilder();
            builder.Append(entry.Message);
        }

        try
        {
            Directory.CreateDirectory(LogDirectory);
            foreach (var (fileName, builder) in buckets)
            {
                var filePath = Path.Combine(LogDirectory, fileName);
                // Rotate once the file reaches the 5 MB cap.
                if (File.Exists(filePath))
                {
                    var fi = new FileInfo(filePath);
                    if (fi.Length >= MaxLogFileSizeBytes)
                    {
                        // Replaces the oversized file with a single notice line, then the pending
                        // batch is appended after it.
                        File.WriteAllText(filePath,
                            $"[{DateTime.Now:HH:mm:ss.fff}] --- log rotated: exceeded {MaxLogFileSizeBytes / 1024 / 1024}MB ---\n");
                    }
                }
                File.AppendAllText(filePath, builder.ToString());
            }
        }
        catch (IOException)
        {
            // Swallow diagnostic IO failures (disk full, locked file, permissions). Diagnostic logging must not take down
            // the annotation surface.
        }
    }
}
