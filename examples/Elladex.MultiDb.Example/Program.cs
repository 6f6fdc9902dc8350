/*
 * Builds a generic host that wires a NATS connection, the request/reply client and the
 * multi-database library with its outbox and queue bridges, then seeds the routing bucket from
 * routing.json and starts a tenant-ops stub that serves the placement configs from that same file.
 * After the host starts, every registered placement is migrated with ExampleMigrationHandler, and
 * the program waits at most 10 seconds for the resolver to be ready. Each command-line argument
 * that parses as a GUID is treated as a company: its write placement is resolved, polled until its
 * schema is Ready, gets one inserted row, and one line is printed with the database name, the row
 * count and, where the placement has a protector, a protect/unprotect round trip.
 */
using System.Text.Json;
using Elladex.Messaging.TenantOps;
using Elladex.Messaging.TenantOps.Requests;
using Elladex.MultiDb;
using Elladex.MultiDb.Config;
using Elladex.MultiDb.Example;
using Elladex.MultiDb.Migrations;
using Elladex.MultiDb.Pools;
using Elladex.MultiDb.Routing;
using Elladex.MultiDb.Security;
using Elladex.Nats;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NATS.Client.Core;
using NATS.Client.KeyValueStore;
using NATS.Net;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddSingleton<INatsConnection>(_ => new NatsConnection(new NatsOpts { Url = builder.Configuration["Nats:Url"]! }));
builder.Services.AddSingleton<INssClient, NssClient>();
builder.Services.AddElladexMultiDb(builder.Configuration, builder.Configuration.GetConnectionString("Default"));
builder.Services.AddPlacementMigrationHandler<ExampleMigrationHandler>();
builder.Services.AddElladexMultiDbOutboxBridge();
builder.Services.AddElladexMultiDbQueueBridge();
builder.Services.AddSingleton<IPlacementRuntimeConfigListener, PrintingConfigListener>();
using var host = builder.Build();

// Play tenant-ops: the routing goes into the bucket, the placement configs to the tenant-ops stand-in.
var nats = host.Services.GetRequiredService<INatsConnection>();
var options = host.Services.GetRequiredService<IOptions<MultiDbOptions>>().Value;
using var routing = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "routing.json")));
// The bucket name comes from the library's own MultiDbOptions, so the entries land in the bucket
// the resolver is configured for.
var bucket = await nats.CreateKeyValueStoreContext().CreateOrUpdateStoreAsync(new NatsKVConfig(options.BucketName));
// Each JSON element is re-serialized as it stands, so the property names in routing.json must
// already be the camelCase names that TenantRoutingKvConstants.JsonOptions reads.
await bucket.PutAsync("meta.snapshot", JsonSerializer.SerializeToUtf8Bytes(routing.RootElement.GetProperty("meta")));
foreach (var placement in routing.RootElement.GetProperty("placements").EnumerateArray())
    await bucket.PutAsync($"placements.{placement.GetProperty("placementId").GetString()}", JsonSerializer.SerializeToUtf8Bytes(placement));
foreach (var company in routing.RootElement.GetProperty("companies").EnumerateArray())
    await bucket.PutAsync($"companies.{company.GetProperty("companyId").GetString()}", JsonSerializer.SerializeToUtf8Bytes(company));
// Web defaults bind the camelCase names in routing.json to the response's PascalCase properties.
var configs = routing.RootElement.GetProperty("placementConfigs")
    .Deserialize<List<GetPlacementRuntimeConfigResponse>>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
// Started before the host, so the stub already answers on the config subject when the hosted
// services begin.
await using var tenantOps = await TenantOpsServerStub.StartAsync(nats, configs);

await host.StartAsync();
var handler = host.Services.GetRequiredService<IPlacementMigrationHandler>();
// Each registered placement gets the CREATE TABLE and is marked Ready on success; a failure comes
// back in the result list, which is not inspected here, so it shows up later as a placement that
// is not Ready.
await host.Services.GetRequiredService<IPlacementMigrationRunner>().MigrateAllAsync(handler.MigrateAsync);
var resolver = host.Services.GetRequiredService<ITenantPlacementResolver>();
// WaitAsync throws a TimeoutException after 10 seconds, which ends the program before any argument
// is handled.
await resolver.WaitForReadyAsync().WaitAsync(TimeSpan.FromSeconds(10));

var accessor = host.Services.GetRequiredService<IMultiDbTenantAccessor>();
var registry = host.Services.GetRequiredService<ITenantDataSourceRegistry>();
var protectors = host.Services.GetRequiredService<IPlacementSecretProtectorResolver>();
foreach (var arg in args)
{
    if (!Guid.TryParse(arg, out var companyId))
    {
        Console.WriteLine($"{arg}: not a GUID");
        continue;
    }

    // The scope is disposed at the end of each iteration, including on continue, so one company's
    // scope never carries over to the next.
    using var scope = accessor.BeginCompanyScope(companyId);
    // With forWrite a route that is not Active throws TenantRouteBlockedException, which is not
    // caught here.
    var resolution = resolver.Resolve(companyId, forWrite: true);
    // Polls at most 50 times with 100 ms pauses, about 5 seconds, for the placement's schema to
    // become Ready.
    for (var i = 0; i < 50 && registry.GetReadiness(resolution.PlacementId) != PlacementSchemaReadiness.Ready; i++)
        await Task.Delay(100);
    // Checked again because the loop also ends when its 50 tries run out.
    if (registry.GetReadiness(resolution.PlacementId) != PlacementSchemaReadiness.Ready)
    {
        Console.WriteLine($"{companyId}: placement {resolution.PlacementId} is not Ready");
        continue;
    }

    var dataSource = registry.GetDataSource(resolution.PlacementId);
    await using (var insert = dataSource.CreateCommand("INSERT INTO example_rows (company_id) VALUES ($1)"))
    {
        // Binds the unnamed parameter to the positional placeholder $1.
        insert.Parameters.AddWithValue(companyId);
        await insert.ExecuteNonQueryAsync();
    }

    // current_database() shows which database the placement's pool reaches; count(*) counts every
    // row in the table, including those of other companies on the same placement.
    await using var query = dataSource.CreateCommand("SELECT current_database(), count(*) FROM example_rows");
    await using var reader = await query.ExecuteReaderAsync();
    // An aggregate without GROUP BY always returns exactly one row, so the result of ReadAsync is
    // not checked.
    await reader.ReadAsync();
    var line = $"{companyId}: placement={resolution.PlacementId} state={resolution.State} database={reader.GetString(0)} rows={reader.GetInt64(1)}";
    try
    {
        var protector = protectors.Resolve(resolution.PlacementId);
        // The round trip prints the original text only if the protector can read back its own
        // output.
        line += $" secret={protector.Unprotect(protector.Protect("example-secret"))}";
    }
    catch (Elladex.MultiDb.Exceptions.TenantPlacementUnavailableException)
    {
        // A plain placement has no protector.
    }

    Console.WriteLine(line);
}

await host.StopAsync();
