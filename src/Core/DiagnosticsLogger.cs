/*
 * Collects timestamped diagnostic lines in memory and writes them to a file only when TryExport is
 * called. Log appends under a lock and swallows its own failures. The LogOperation overloads wrap
 * work in START, END or FAILED lines with elapsed milliseconds and rethrow any failure. The buffer
 * is capped, and ClearLog empties it, resets the cap marker and deletes an older temp log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.DB;

namespace alleBex.BendId.Integration.Core
{
    internal static class DiagnosticsLogger
    {
        /// <summary>
        /// Nothing in this class writes to this path; it is only deleted by ClearLog.
        /// </summary>
        private static readonly string LegacyLogFilePath = Path.Combine(
            Path.GetTempPath(),
            "alleBex_BendIdIntegration_Diagnostics.log");

        private static readonly object SyncRoot = new object();
        private static readonly List<string> Buffer = new List<string>();

        // Protect long batch runs from unbounded memory growth.
        private const int MaximumBufferedLines = 100000;
        /// <summary>
        /// Set once the cap marker line has been written and reset only by ClearLog, so the marker
        /// appears at most once per cleared buffer.
        /// </summary>
        private static bool _truncated;

        public static void Log(string message)
        {
            try
            {
                // Uses local time with millisecond precision, which the START and END lines rely
                // on for ordering.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var fullMessage = $"[{timestamp}] {message}";

                lock (SyncRoot)
                {
                    // At the cap, one marker line is appended, so the buffer holds 100,001 lines,
                    // and every later message is silently dropped.
                    if (Buffer.Count >= MaximumBufferedLines)
                    {
                        if (!_truncated)
                        {
                            Buffer.Add($"[{timestamp}] LOG TRUNCATED: {MaximumBufferedLines} line limit reached.");
                            _truncated = true;
                        }
                        return;
                    }

                    Buffer.Add(fullMessage);
                }
            }
            catch
            {
                // Never cascade logging failures into the main add-in operations.
            }
        }

        public static void LogViewInfo(View view)
        {
            if (view == null)
            {
                Log("View: NULL");
                return;
            }

            try
            {
                var viewType = view.ViewType.ToString();
                var viewName = view.Name ?? "UNNAMED";
                var isSectionBox =
                    view is View3D view3d && view3d.IsSectionBoxActive;

                Log($"View: Type={viewType}, Name={viewName}, IsSectionBox={isSectionBox}");
            }
            catch (Exception ex)
            {
                Log($"Error logging view info: {ex.Message}");
            }
        }

        public static void LogDocumentInfo(Document document)
        {
            // A null document throws inside the try and is recorded as an error line instead of
            // escaping.
            try
            {
                var title = document.Title ?? "UNNAMED";
                var path = document.PathName ?? "NOT SAVED";
                var modified = document.IsModified ? "Modified" : "Clean";

                Log($"Document: Title={title}, Path={path}, State={modified}");
            }
            catch (Exception ex)
            {
                Log($"Error logging document info: {ex.Message}");
            }
        }

        public static void LogOperation(string operationName, Action operation)
        {
            Log($"--- START: {operationName}");
            var stopwatch = Stopwatch.StartNew();

            try
            {
                operation();
                stopwatch.Stop();
                Log($"--- END: {operationName} (completed in {stopwatch.ElapsedMilliseconds}ms)");
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Log($"--- FAILED: {operationName} (after {stopwatch.ElapsedMilliseconds}ms): {ex.GetType().Name}: {ex.Message}");
                // Rethrowing with a bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        public static T LogOperation<T>(string operationName, Func<T> operation)
        {
            Log($"--- START: {operationName}");
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var result = operation();
                stopwatch.Stop();
                Log($"--- END: {operationName} (completed in {stopwatch.ElapsedMilliseconds}ms)");
                return result;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Log($"--- FAILED: {operationName} (after {stopwatch.ElapsedMilliseconds}ms): {ex.GetType().Name}: {ex.Message}");
                throw;
            }
        }

        public static void ClearLog()
        {
            lock (SyncRoot)
            {
                Buffer.Clear();
                _truncated = false;
            }

            try
            {
                if (File.Exists(LegacyLogFilePath))
                {
                    File.Delete(LegacyLogFilePath);
                }
            }
            catch
            {
                // Ignore and overwrite on export.
            }
        }

        /// <summary>
        /// Returns false when nothing has been logged or the write fails. The buffer is copied
        /// under the lock so the file write runs without blocking loggers, and WriteAllLines
        /// replaces any existing file.
        /// </summary>
        public static bool TryExport(string destinationPath)
        {
            try
            {
                string[] snapshot;
                lock (SyncRoot)
                {
                    if (Buffer.Count == 0)
                    {
                        return false;
                    }
                    snapshot = Buffer.ToArray();
                }

                File.WriteAllLines(destinationPath, snapshot);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
