namespace Elladex.TenantTransfer.Freeze;

/// <summary>Заглушка блокировки: компании никогда не заблокированы, запись всегда разрешена.</summary>
internal sealed class NullTenantFreeze : ITenantFreeze
{
    /// <summary>
    /// This always returns false, so with this type nothing ever blocks writes.
    /// </summary>
    public ValueTask<bool> IsFrozenAsync(Guid companyId, CancellationToken ct = default) =>
        ValueTask.FromResult(false);

    public ValueTask<IDisposable> TryBeginWriteAsync(Guid companyId, CancellationToken ct = default) =>
        ValueTask.FromResult<IDisposable>(NoopScope.Instance);

    private sealed class NoopScope : IDisposable
    {
        /// <summary>
        /// One shared scope is enough because disposing it does nothing.
        /// </summary>
        public static readonly NoopScope Instance = new();
        public void Dispose() { }
    }
}
