namespace CyleVel.Service;

/// <summary>
/// Bloqueo interprocesos simple para coordinar cambios en almacenamiento compartido.
/// </summary>
internal static class StorageFileLock
{
    /// <summary>
    /// Every process that uses the data folder must lock this same file for the exclusion to hold.
    /// </summary>
    private static readonly string LockFilePath = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData),
        "GPL",
        "Data",
        "storage.lock");

    private const int RetryDelayMilliseconds = 50;

    /// <summary>
    /// Cantidad máxima de segundos a esperar para obtener el lock.
    /// </summary>
    private const int DefaultTimeoutSeconds = 10;

    /// <summary>
    /// Shared by nested acquisitions in one async flow; the file stream is released only when the
    /// count returns to zero.
    /// </summary>
    private sealed class LockContext
    {
        public LockContext(FileStream stream)
        {
            Stream = stream;
        }

        public FileStream Stream { get; }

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
            // Exchange makes Dispose idempotent: a second call on the same releaser does not
            // decrement the count again.
            LockContext? releasedContext = Interlocked.Exchange(ref context, null);

            if (releasedContext is null)
            {
                return;
            }

            // Flows that inherited the context may acquire and release it at the same time, so the
            // count changes only under the context's lock.
            lock (releasedContext)
            {
                releasedContext.ReferenceCount--;

                if (releasedContext.ReferenceCount > 0)
                {
                    return;
                }
            }

            // Clearing the flow value before closing the stream makes a later Acquire open the
            // file again instead of reusing a closed stream.
            CurrentContext.Value = null;

            releasedContext.Stream.Dispose();
        }
    }

    private static readonly AsyncLocal<LockContext?> CurrentContext = new();

    public static IDisposable Acquire(
        CancellationToken cancellationToken = default)
    {
        // Reentrant: a caller that already holds the lock in this async flow only increments the
        // count and never waits on itself. A context whose count already fell to zero was released
        // and its stream closed, so a flow that inherited it opens the file again below.
        LockContext? existingContext = CurrentContext.Value;

        if (existingContext is not null)
        {
            lock (existingContext)
            {
                if (existingContext.ReferenceCount > 0)
                {
                    existingContext.ReferenceCount++;

                    return new LockReleaser(existingContext);
                }
            }
        }

        Directory.CreateDirectory(
            Path.GetDirectoryName(LockFilePath)!);

        DateTime deadlineUtc =
            DateTime.UtcNow.AddSeconds(
                DefaultTimeoutSeconds);

        IOException? lastException = null;

        // With 50 ms pauses, up to roughly 200 attempts are made within the 10 second limit before
        // the last IOException is rethrown as the inner error.
        while (DateTime.UtcNow < deadlineUtc)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var lockContext =
                    new LockContext(new FileStream(
                        LockFilePath,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None));

                CurrentContext.Value = lockContext;

                return new LockReleaser(lockContext);
            }
            catch (IOException exception)
            {
                lastException = exception;

                // Thread.Sleep blocks the calling thread; cancellation is only checked between
                // attempts.
                Thread.Sleep(RetryDelayMilliseconds);
            }
        }

        throw new IOException(
            "No se pudo obtener acceso exclusivo a los datos del servicio.",
            lastException);
    }
}
