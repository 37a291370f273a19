/*
 * Handles a profile-change message by invalidating that profile in the transfer endpoint resolver;
 * nothing else is done, and the returned task is already complete.
 */
using Elladex.Messaging;
using Elladex.Messaging.Services;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.Nats.Models;
using Elladex.TenantTransfer.Database;

namespace Elladex.TenantTransfer.Messaging;

/// <inheritdoc cref="ProfileChangedMessage"/>
internal sealed class ProfileChangedHandler : INatsHandler<ProfileChangedMessage>
{
    private readonly ITransferEndpointResolver _resolver;

    public ProfileChangedHandler(ITransferEndpointResolver resolver) => _resolver = resolver;

    public Task HandleAsync(BaseMessage<ProfileChangedMessage> context, CancellationToken ct = default)
    {
        _resolver.Invalidate(context.Content.Profile);
        return Task.CompletedTask;
    }
}
