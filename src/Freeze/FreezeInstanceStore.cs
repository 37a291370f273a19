/*
 * Tracks which service instances are alive and which have acknowledged a freeze job's generation,
 * all in PostgreSQL tables. Each instance calls HeartbeatAsync to stay registered and RemoveAsync
 * to leave. After draining a batch it calls AcknowledgeAsync, and the waiting side polls
 * PendingAsync for live peers still lacking a clean ack. Every method opens its own connection, so
 * calls share nothing but the tables.
 */
using System.Data.Common;
using Npgsql;

namespace Elladex.TenantTransfer.Freeze;

/// <summary>
/// Freeze drain accounting: instance registry plus per-generation acknowledgement table.
/// </summary>
internal sealed class FreezeInstanceStore(TenantTransferOptions options)
{
	/// <summary>
	/// Upserts this instance's row, refreshing heartbeat_at and host on conflict, then purges
	/// instances silent for over ten times InstanceTtl. Their acks are deleted first, because the
	/// last statement removes the instance ids that the subquery relies on.
	/// </summary>
	internal async Task HeartbeatAsync(Guid instanceId, string host, CancellationToken ct)
	{
		await using NpgsqlConnection connection = new(options.ConnectionString);
		await connection.OpenAsync(ct);

		await using NpgsqlCommand command = new(
			"""
			INSERT INTO tenant_transfer_instances (instance_id, host) VALUES (@id, @host)
			ON CONFLICT (instance_id) DO UPDATE SET heartbeat_at = clock_timestamp(), host = EXCLUDED.host;
			DELETE FROM tenant_transfer_freeze_ack WHERE instance_id IN
			    (SELECT instance_id FROM tenant_transfer_instances WHERE heartbeat_at < clock_timestamp() - @retention);
			DELETE FROM tenant_transfer_instances WHERE heartbeat_at < clock_timestamp() - @retention;
			""", connection);
		command.Parameters.AddWithValue("id", instanceId);
		command.Parameters.AddWithValue("host", host);
		command.Parameters.AddWithValue("retention", options.InstanceTtl * 10d);
		await command.ExecuteNonQueryAsync(ct);
	}

	internal async Task RemoveAsync(Guid instanceId, CancellationToken ct)
	{
		await using NpgsqlConnection connection = new(options.ConnectionString);
		await connection.OpenAsync(ct);

		await using NpgsqlCommand command = new("DELETE FROM tenant_transfer_instances WHERE instance_id = @id", connection);
		command.Parameters.AddWithValue("id", instanceId);
		await command.ExecuteNonQueryAsync(ct);
	}

	internal async Task<bool> HasAckAsync(Guid jobId, int generation, Guid instanceId, CancellationToken ct)
	{
		await using NpgsqlConnection connection = new(options.ConnectionString);
		await connection.OpenAsync(ct);

		// EXISTS always yields exactly one boolean row, so the scalar read below is never null.
		await using NpgsqlCommand command = new("SELECT EXISTS (SELECT 1 FROM tenant_transfer_freeze_ack WHERE job_id = @job AND generation = @generation AND instance_id = @id)", connection);
		AddKey(command, jobId, generation, instanceId);
		return (bool)(await command.ExecuteScalarAsync(ct))!;
	}

	/// <summary>
	/// Records that this instance has finished draining the generation's batch. The ack is
	/// written only if, under the table lock, the current freeze rows of that job and
	/// generation are exactly the given rows.
	/// </summary>
	internal async Task AcknowledgeAsync(TenantFreeze.FreezeRow[] rows, Guid instanceId, string? error, CancellationToken ct)
	{
		// The rows array must be non-empty; its first element supplies the job id and generation
		// for both the check and the ack key.
		TenantFreeze.FreezeRow first = rows[0];
		await using NpgsqlConnection connection = new(options.ConnectionString);
		await connection.OpenAsync(ct);

		await using NpgsqlTransaction transaction = await connection.BeginTransactionAsync(ct);

		// SHARE mode blocks inserts, updates and deletes on the freeze table until commit, so the
		// rows read next cannot change before the ack is written.
		await using NpgsqlCommand gate = new("LOCK TABLE tenant_transfer_freeze IN SHARE MODE", connection, transaction);
		await gate.ExecuteNonQueryAsync(ct);

		IReadOnlyList<TenantFreeze.FreezeRow> current = await TenantFreeze.ReadRowsAsync(connection, transaction, ct);
		// The check compares rows in order using FreezeRow equality. The ack is skipped if the
		// job's generation moved on, a row was added or removed, or ReadRowsAsync returns the rows
		// in a different order.
		bool sameGeneration = current
			.Where(row => row.JobId == first.JobId && row.Generation == first.Generation)
			.SequenceEqual(rows);

		if (sameGeneration)
		{
			// A repeated ack for the same job, generation and instance keeps the first row and its
			// error.
			await using NpgsqlCommand command = new(
				"""
				INSERT INTO tenant_transfer_freeze_ack (job_id, generation, instance_id, error)
				VALUES (@job, @generation, @id, @error) ON CONFLICT DO NOTHING
				""", connection, transaction);
			AddKey(command, first.JobId, first.Generation, instanceId);
			// The explicit Text type lets a null error be sent as DBNull.
			command.Parameters.AddWithValue("error", NpgsqlTypes.NpgsqlDbType.Text, error is null ? DBNull.Value : error);
			await command.ExecuteNonQueryAsync(ct);
		}

		// Commits even when no ack was written, which releases the table lock.
		await transaction.CommitAsync(ct);
	}

	/// <summary>
	/// Live instances other than us that have not acknowledged the generation, or that
	/// acknowledged it with an error.
	/// </summary>
	internal async Task<List<PendingInstance>> PendingAsync(Guid jobId, int generation, Guid ownInstanceId, CancellationToken ct)
	{
		await using NpgsqlConnection connection = new(options.ConnectionString);
		await connection.OpenAsync(ct);

		// An instance counts as live only if its heartbeat falls within one InstanceTtl. An ack
		// carrying an error keeps the instance pending. A missing ack gives a null Error.
		await using NpgsqlCommand command = new(
			"""
			SELECT i.instance_id, i.host, a.error
			FROM tenant_transfer_instances i
			LEFT JOIN tenant_transfer_freeze_ack a
			    ON a.instance_id = i.instance_id AND a.job_id = @job AND a.generation = @generation
			WHERE i.instance_id <> @id AND i.heartbeat_at > clock_timestamp() - @ttl
			    AND (a.instance_id IS NULL OR a.error IS NOT NULL)
			ORDER BY i.instance_id
			""", connection);
		AddKey(command, jobId, generation, ownInstanceId);
		command.Parameters.AddWithValue("ttl", options.InstanceTtl);

		List<PendingInstance> pending = new();
		await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(ct);
		while (await reader.ReadAsync(ct))
		{
			pending.Add(new PendingInstance(reader.GetGuid(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
		}

		return pending;
	}

	private static void AddKey(NpgsqlCommand command, Guid jobId, int generation, Guid instanceId)
	{
		command.Parameters.AddWithValue("job", jobId);
		command.Parameters.AddWithValue("generation", generation);
		command.Parameters.AddWithValue("id", instanceId);
	}

	internal sealed record PendingInstance(Guid Id, string Host, string? Error);
}
