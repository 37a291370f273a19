/*
 * Implements ITenantFreeze as a no-op: no company is ever reported frozen, and every write is
 * granted a scope that does nothing.
 */
namespace Elladex.TenantTransfer.Freeze;

/// <summary>
/// Fallback gate: never blocks, never drains.
/// </summary>
internal sealed class NullTenantFreeze : ITenantFreeze
{
	public ValueTask<bool> IsFrozenAsync(Guid companyId, CancellationToken ct = default)
	{
		return ValueTask.FromResult(false);
	}

	public ValueTask<IDisposable> TryBeginWriteAsync(Guid companyId, CancellationToken ct = default)
	{
		return ValueTask.FromResult<IDisposable>(NoopScope.Instance);
	}

	private sealed class NoopScope : IDisposable
	{
		/// <summary>
		/// One shared instance serves every call because the scope holds no state.
		/// </summary>
		public static readonly NoopScope Instance = new();

		public void Dispose()
		{
		}
	}
}
