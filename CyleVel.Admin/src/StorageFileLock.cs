using System;
using System.IO;
using System.Threading;

namespace CyleVel.Admin;

/// <summary>
/// Cross-process exclusive lock on the shared data folder, reentrant within one async flow.
/// </summary>
internal static class StorageFileLock
{
    /// <summary>
    /// Shared by nested acquisitions in the same flow; the file stays open until the count drops to
    /// zero.
    /// </summary>
    private sealed class LockContext(FileStream stream)
    {
        public FileStream Stream { get; } = stream;
        public int ReferenceCount { get; set; } = 1;
    }

    private sealed class LockReleaser : IDisposable
    {
        private LockContext? context;

        public LockReleaser(LockContext context)
        {
            this.context = context;
        }

        public void Dispose()
        {
            // The exchange makes a second Dispose of the same releaser do nothing instead of
            // decrementing the count twice.
            LockContext? current = Interlocked.Exchange(ref context, null);

            if (current is null)
            {
                return;
            }

            // Flows that inherited the context may acquire and release it at the same time, so the
            // count changes only under the context's lock.
            lock (current)
            {
                current.ReferenceCount--;

                if (current.ReferenceCount > 0)
                {
                    return;
                }
            }

            // The slot is cleared before the stream is closed, so a later Acquire in this flow
            // opens the file again.
            CurrentContext.Value = null;
            current.Stream.Dispose();
        }
    }

    private const int RetryDelayMilliseconds = 50;
    private const int DefaultTimeoutSeconds = 10;

    private static readonly string LockFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GPL",
        "Data",
        "storage.lock");

    /// <summary>
    /// AsyncLocal makes the lock reentrant per logical call flow, not per thread, so awaits inside
    /// a held lock still count as nested.
    /// </summary>
    private static readonly AsyncLocal<LockContext?> CurrentContext = new();

    public static IDisposable Acquire(CancellationToken cancellationToken = default)
    {
        LockContext? current = CurrentContext.Value;

        // A nested Acquire reuses the open stream and only raises the count; each releaser must be
        // disposed once. A context whose count already fell to zero was released and its stream
        // closed, so a flow that inherited it opens the file again below.
        if (current is not null)
        {
            lock (current)
            {
                if (current.ReferenceCount > 0)
                {
                    current.ReferenceCount++;
                    return new LockReleaser(current);
                }
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(LockFilePath)!);

        DateTime deadline = DateTime.UtcNow.AddSeconds(DefaultTimeoutSeconds);
        IOException? lastException = null;

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // FileShare.None is the lock itself: any other process or flow that has the file
                // open makes this throw IOException, which is retried.
                FileStream stream = new(
                    LockFilePath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);

                var context = new LockContext(stream);
                CurrentContext.Value = context;
                return new LockReleaser(context);
            }
            catch (IOException exception)
            {
                lastException = exception;
                // Polls every 50 ms for up to 10 seconds, about 200 attempts, blocking the calling
                // thread between tries.
                Thread.Sleep(RetryDelayMilliseconds);
            }
        }

        // The last sharing failure is kept as the inner exception for diagnosis.
        throw new IOException(
            "No se pudo obtener acceso exclusivo a los datos de CyleVel.",
            lastException);
    }
}
