/*
 * Tracks in-flight command runs per job, so that a cancel for a job can stop them and wait until
 * they are gone. Register adds a Run under the job id. Disposing the Run removes it and completes
 * its Ended task. CancelJobAsync cancels the matching runs' sources and waits on those tasks under
 * a timeout. Every access to the dictionary happens under a lock on it.
 */
namespace Elladex.TenantTransfer.Execution;

/// <summary>
/// Исполняемые команды по задачам: отмена задачи останавливает её команды.
/// </summary>
internal sealed class TransferRunRegistry
{
    /// <summary>
    /// An emptied list is removed, so a key exists only while its job has a live run.
    /// </summary>
    private readonly Dictionary<Guid, List<Run>> _runs = [];

    /// <summary>Регистрирует исполнение команды задачи; Dispose снимает его по окончании.</summary>
    public IDisposable Register(Guid jobId, int generation, CancellationTokenSource cancellation)
    {
        var run = new Run(this, jobId, generation, cancellation);
        lock (_runs)
        {
            // Several runs of one job, even of the same generation, are kept side by side.
            if (!_runs.TryGetValue(jobId, out var runs))
                _runs[jobId] = runs = [];
            runs.Add(run);
        }

        return run;
    }

    /// <summary>
    /// Отменяет исполнения задачи этого и прежних поколений; true — ни одного не осталось за
    /// отведённое время.
    /// </summary>
    public async Task<bool> CancelJobAsync(Guid jobId, int generation, TimeSpan timeout)
    {
        Run[] runs;
        lock (_runs)
            runs = _runs.TryGetValue(jobId, out var list) ? [.. list.Where(run => run.Generation <= generation)] : [];
        if (runs.Length == 0)
            return true;

        foreach (var run in runs)
            await run.Cancellation.CancelAsync();
        try
        {
            // On timeout the runs keep their cancelled tokens and end by themselves; false only
            // says they did not end in time.
            await Task.WhenAll(runs.Select(run => run.Ended.Task)).WaitAsync(timeout);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// A second Dispose is harmless: Remove then finds nothing and TrySetResult does nothing.
    /// </summary>
    private sealed class Run(TransferRunRegistry registry, Guid jobId, int generation, CancellationTokenSource cancellation) : IDisposable
    {
        public int Generation { get; } = generation;

        public CancellationTokenSource Cancellation { get; } = cancellation;

        /// <summary>
        /// Asynchronous continuations keep a waiter in CancelJobAsync from running inline inside
        /// Dispose, while the caller still holds its scope.
        /// </summary>
        public TaskCompletionSource Ended { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Dispose()
        {
            lock (registry._runs)
            {
                if (registry._runs.TryGetValue(jobId, out var runs) && runs.Remove(this) && runs.Count == 0)
                    registry._runs.Remove(jobId);
            }

            // Set after the run has left the dictionary and outside the lock.
            Ended.TrySetResult();
        }
    }
}
