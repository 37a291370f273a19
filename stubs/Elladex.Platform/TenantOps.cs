// Stand-in for the Elladex.Messaging.TenantOps platform package (not to be had): the contract types with the members the library uses.
using System.Text.Json;
using Elladex.Messaging.TenantOps.Models;
using Elladex.Nats;

namespace Elladex.Messaging.TenantOps
{
    /// <summary>Темы потока TENANT_OPS.</summary>
    public static class TenantOpsJetStreamSubjects
    {
        public static readonly TimeSpan StreamMaxAge = TimeSpan.FromDays(7);

        public static readonly NssSubject Events = new("tenant_ops.events");

        public static NssSubject Commands(string service) => new("tenant_ops.commands." + service);

        public static NssSubject Control(string service) => new("tenant_ops.control." + service);
    }

    /// <summary>Темы обычного NATS, вне потока.</summary>
    public static class TenantOpsNatsSubjects
    {
        public static readonly NssSubject Endpoints = new("tenant-ops.endpoints");

        public static readonly NssSubject ProfileChanged = new("tenant-ops.profile-changed");
    }
}

namespace Elladex.Messaging.TenantOps.Models
{
    public enum TransferMode { Sync, Migrate, Purge }

    public enum ConflictPolicy { Skip, Overwrite }

    public enum PurgeSide { Source, Target }

    public enum CheckSeverity { Ok, Warning, Error }

    public sealed class TransferScope
    {
        public bool AllCompanies { get; init; }
        public IReadOnlyList<Guid> CompanyIds { get; init; } = [];
    }

    public sealed class TransferEndpointRef
    {
        public required string Profile { get; init; }
    }

    public sealed class TransferJobOptions
    {
        public ConflictPolicy ConflictPolicy { get; init; }
        public bool CopyTechMonitoring { get; init; }
        public DateTimeOffset? TechMonitoringSince { get; init; }
    }

    public sealed class TransferJobContext
    {
        public Guid JobId { get; init; }
        public int Generation { get; init; }
        public TransferMode Mode { get; init; }
        public TransferScope Scope { get; init; } = new();
        public required TransferEndpointRef Source { get; init; }
        public TransferEndpointRef? Target { get; init; }
        public TransferJobOptions Options { get; init; } = new();
    }

    public sealed class UserIdMap
    {
        public IReadOnlyDictionary<Guid, Guid> Overrides { get; init; } = new Dictionary<Guid, Guid>();
    }

    public sealed class PreflightCheck
    {
        public required string Code { get; init; }
        public CheckSeverity Severity { get; init; }
        public required string Message { get; init; }
    }

    public sealed class PreflightReport
    {
        public bool Participates { get; init; }
        public IReadOnlyList<PreflightCheck> Checks { get; init; } = [];
    }

    public sealed class StepEstimate
    {
        public required string Step { get; init; }
        public long SourceRows { get; init; }
        public long TargetExistingRows { get; init; }
    }

    public sealed class PrepareReport
    {
        public IReadOnlyList<StepEstimate> Steps { get; init; } = [];
    }

    public sealed class StepResult
    {
        public required string Step { get; init; }
        public long Inserted { get; init; }
        public long Updated { get; init; }
        public long Skipped { get; init; }
    }

    public sealed class CopyResult
    {
        public IReadOnlyList<StepResult> Steps { get; init; } = [];
        public IReadOnlyCollection<string> ManualActions { get; init; } = [];
    }

    public sealed class StepVerification
    {
        public required string Step { get; init; }
        public long SourceRows { get; init; }
        public long TargetRows { get; init; }
        public bool Matches { get; init; }
    }

    public sealed class VerifyReport
    {
        public IReadOnlyList<StepVerification> Steps { get; init; } = [];
    }
}

namespace Elladex.Messaging.TenantOps.Commands
{
    /// <summary>Команда координатора участнику.</summary>
    public abstract class TransferCommandBase
    {
        public Guid CommandId { get; init; }
        public required TransferJobContext Job { get; init; }
    }

    public sealed class PreflightCommand : TransferCommandBase;

    public sealed class PrepareCommand : TransferCommandBase;

    public sealed class CopyCommand : TransferCommandBase
    {
        public UserIdMap UserIdMap { get; init; } = new();
    }

    public sealed class VerifyCommand : TransferCommandBase;

    public sealed class PurgeCommand : TransferCommandBase
    {
        public PurgeSide Side { get; init; }
    }

    public sealed class FreezeCommand : TransferCommandBase
    {
        public string? Reason { get; init; }
    }

    public sealed class UnfreezeCommand : TransferCommandBase
    {
        public bool Force { get; init; }
    }

    public sealed class CancelCommand : TransferCommandBase;
}

namespace Elladex.Messaging.TenantOps.Events
{
    /// <summary>Событие участника координатору.</summary>
    public abstract class TransferEventBase
    {
        public Guid JobId { get; set; }
        public int Generation { get; set; }
        public string Service { get; set; } = "";
        public DateTimeOffset At { get; set; }
    }

    public sealed class CommandCompletedEvent : TransferEventBase
    {
        public Guid CommandId { get; init; }
        public bool Succeeded { get; init; }
        public JsonElement? Result { get; init; }
        public string? Error { get; init; }
    }

    public sealed class StepProgressEvent : TransferEventBase
    {
        public Guid CommandId { get; init; }
        public required string Step { get; init; }
        public long ProcessedRows { get; init; }
        public long? TotalRows { get; init; }
    }

    public sealed class HeartbeatEvent : TransferEventBase
    {
        public Guid CommandId { get; init; }
    }
}

namespace Elladex.Messaging.TenantOps.Requests
{
    public sealed class GetTransferEndpointRequest
    {
        public required string Profile { get; init; }
        public required string Service { get; init; }
    }

    public sealed class GetTransferEndpointResponse
    {
        public bool IsCurrent { get; init; }
        public string ConnectionString { get; init; } = "";
        public bool IsProduction { get; init; }
        public int CacheSeconds { get; init; }
    }

    /// <summary>Профиль подключения изменился: кешированное подключение к нему забывается.</summary>
    public sealed class ProfileChangedMessage
    {
        public required string Profile { get; init; }
    }
}
