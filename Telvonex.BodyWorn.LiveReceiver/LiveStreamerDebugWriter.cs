/*
 * Drains text lines from a pipe into size-limited log files in the configured log directory.
 * WriteToDebugFileAsync reads the pipe one line at a time until the pipe ends or the token is
 * cancelled. Through DebugFileWriter, it opens a new timestamped file when none is open or the
 * current one has reached the size limit. Before each new file is opened, CleanupOldDebugFiles
 * deletes files for the same base name whose last write is older than the age limit. Non-fatal
 * errors are logged rather than thrown, so the background task ends without faulting.
 */
#pragma warning disable CA1873 // Avoid potentially expensive logging
#pragma warning disable CA1848 // Use the LoggerMessage delegates for improved performance

using System;
using System.IO.Pipelines;
using Microsoft.Extensions.Logging;

namespace Telvonex.BodyWorn.LiveReceiver;

internal class LiveStreamerDebugWriter : ILiveStreamerDebugWriter
{
    /// <summary>
    /// Rotation threshold compared with DebugFileWriter.CurrentFileSize; the check happens before a
    /// line is written, so a file can pass this size by the length of its last line.
    /// </summary>
    private const long MaxFileSizeBytes = 1_048_576; // 1MB
    private readonly ILogger<LiveStreamerDebugWriter> logger;
    private readonly IFileService fileService;
    private readonly ITimeService timeService;
    private readonly LogConfiguration logConfiguration;
    /// <summary>
    /// Files for a base name whose last write is more than seven days before the current time are
    /// deleted each time a new file is opened.
    /// </summary>
    private readonly TimeSpan fileAgeLimit = TimeSpan.FromDays(7);

    public LiveStreamerDebugWriter(ILogger<LiveStreamerDebugWriter> logger, IFileService fileService, ITimeService timeService, LogConfiguration logConfiguration)
    {
        this.logger = logger;
        this.fileService = fileService;
        this.logConfiguration = logConfiguration;
        this.timeService = timeService;
    }

    /// <summary>
    /// Writes log lines from the pipe to a debug file, handling log rotation and cleanup.
    /// Runs in a background task until the pipe is completed or cancellation is requested.
    /// </summary>
    public async Task WriteToDebugFileAsync(Pipe pipe, string baseFileName, CancellationToken ct)
    {
        try
        {
            // Disposing the stream made from the pipe reader when the method exits also completes
            // the pipe's reader side.
            await using var readStream = pipe.Reader.AsStream();
            using var reader = new StreamReader(readStream);
            DebugFileWriter? debugFileWriter = null;

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // A null result means the pipe's writer has completed and all data was read,
                    // ending the loop normally; cancellation instead throws
                    // OperationCanceledException, which is caught below.
                    var line = await reader.ReadLineAsync(ct);
                    if (line == null)
                        break;

                    // Check if we need to rotate the current file
                    if (debugFileWriter?.CurrentFileSize >= MaxFileSizeBytes)
                    {
                        await debugFileWriter.DisposeAsync();
                        debugFileWriter = null;
                    }

                    // Create new file if needed
                    if (debugFileWriter == null)
                    {
                        // Cleanup runs only when a new file is about to be created, so old files
                        // stay until the next rotation or restart.
                        CleanupOldDebugFiles(baseFileName);
                        debugFileWriter = DebugFileWriter.Create(baseFileName, logConfiguration.LogDirectoryPath, fileService, timeService);
                    }

                    await debugFileWriter.WriteLineAsync(line);
                }
            }
            finally
            {
                // Closes the open file on every exit path, including cancellation and read errors,
                // so buffered text is written out and the handle released.
                if (debugFileWriter != null)
                    await debugFileWriter.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            logger.LogDebug("Log writer task canceled for " + baseFileName);
        }
        catch (Exception ex) when (ex.IsNotFatal())
        {
            logger.LogError(ex, "Error writing to log file for " + baseFileName);
        }
    }

    private void CleanupOldDebugFiles(string baseFileName)
    {
        try
        {
            // Find files matching this stage's pattern
            var searchPattern = $"{baseFileName}_*.log";

            // Calculate cutoff date
            var cutoffDate = timeService.UtcNow.Subtract(fileAgeLimit);

            // Get files and filter by age
            var oldFiles = fileService.EnumerateFiles(logConfiguration.LogDirectoryPath, searchPattern)
                .Where(file => fileService.GetLastWriteTimeUtc(file) < cutoffDate)
                .ToList();

            // Delete old files
            foreach (var file in oldFiles)
            {
                // Each deletion has its own catch so one failing file does not stop the rest; the
                // outer catch covers failures while listing the directory.
                try
                {
                    fileService.Delete(file);
                    logger.LogInformation("Deleted old debug file: " + System.IO.Path.GetFileName(file));
                }
                catch (Exception ex) when (ex.IsNotFatal())
                {
                    logger.LogWarning(ex, "Failed to delete old debug file: " + System.IO.Path.GetFileName(file));
                }
            }
        }
        catch (Exception ex) when (ex.IsNotFatal())
        {
            logger.LogWarning(ex, "Failed to cleanup old debug files for " + baseFileName);
        }
    }

    /// <summary>
    /// Holds the writer for one log file and a running size count that the read loop uses to decide
    /// when to rotate.
    /// </summary>
    private record DebugFileWriter(System.IO.StreamWriter Writer, ITimeService TimeService) : IDisposable, IAsyncDisposable
    {
        public long CurrentFileSize { get; set; }
        public static DebugFileWriter Create(string baseFileName, string logDirectoryPath, IFileService fileService, ITimeService timeService)
        {
            // UTC time to the second, placed in the file name so rotated files sort by creation
            // time.
            var timestamp = timeService.UtcNow.ToString("yyyyMMdd_HHmmss");
            var filePath = System.IO.Path.Combine(logDirectoryPath, $"{baseFileName}_{timestamp}.log");
            // FileShare.Read lets other processes read the log while this one writes it.
            var fileStream = fileService.Open(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
            var streamWriter = new System.IO.StreamWriter(fileStream);

            return new DebugFileWriter(streamWriter, timeService)
            {
                CurrentFileSize = 0
            };
        }

        public async Task WriteLineAsync(string line)
        {
            await Writer.WriteLineAsync(line);
            // Flushing after every line keeps the file up to date for readers at the cost of one
            // disk write per line.
            await Writer.FlushAsync(); // Ensure data is written immediately
            // Adds the line's character count plus the newline length; a 40-character line on
            // Windows, with a two-character newline, adds 42.
            CurrentFileSize += line.Length + Environment.NewLine.Length;
        }

        public void Dispose()
        {
            Writer.Dispose();
        }

        public async ValueTask DisposeAsync()
        {
            await Writer.DisposeAsync();
        }
    }
}
