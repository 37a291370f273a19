// Example microservice host: the generic host, the platform's NATS registration and the library with the service's participant.
using Elladex.Nats;
using Elladex.TenantTransfer;
using Elladex.TenantTransfer.Example;
using Elladex.TenantTransfer.Freeze;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddNss(builder.Configuration["Nats:Url"] ?? "nats://127.0.0.1:4222");
builder.Services.AddTenantTransfer<ExampleParticipant>(builder.Configuration);
builder.Services.AddSingleton<ITransferCacheReset, LoggingCacheReset>();
await builder.Build().RunAsync();
