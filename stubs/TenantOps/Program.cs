// Stand-in for tenant-ops, the transfer coordinator (a server that commands other services is not rebuilt).
//   tenant-ops serve <profiles.json>                  answers endpoint requests from the profiles file
//   tenant-ops send <service> <command.json> [--control]  publishes a command, prints its events until it completes
//   tenant-ops profile-changed <profile>              publishes ProfileChangedMessage
// NATS_URL points at the server (nats://127.0.0.1:4222 by default).
using System.Text.Json.Nodes;
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.Nats;
using NATS.Client.Core;
using TenantOps;

var url = Environment.GetEnvironmentVariable("NATS_URL") ?? "nats://127.0.0.1:4222";
await using var connection = new NatsConnection(NatsOpts.Default with { Url = url });
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};

switch (args)
{
    case ["serve", var file]:
        var serving = await ProfileServer.StartAsync(connection, ProfileServer.Load(file), stop.Token);
        Console.WriteLine($"tenant-ops: профили из {file} обслуживаются на {TenantOpsNatsSubjects.Endpoints.Subject}");
        await serving;
        return 0;
    case ["send", var service, var file, .. var rest]:
        var command = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        var completed = await CommandSender.SendAsync(connection, service, command, rest.Contains("--control"),
            Console.WriteLine, stop.Token);
        return completed.Succeeded ? 0 : 1;
    case ["profile-changed", var profile]:
        await connection.PublishAsync(TenantOpsNatsSubjects.ProfileChanged.Subject,
            NssWire.Serialize(new ProfileChangedMessage { Profile = profile }),
            headers: NssWire.Headers<ProfileChangedMessage>());
        return 0;
    default:
        Console.Error.WriteLine("tenant-ops serve <profiles.json> | send <service> <command.json> [--control] | profile-changed <profile>");
        return 2;
}
