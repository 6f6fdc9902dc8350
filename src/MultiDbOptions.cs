/*
 * Holds the settings bound from the "MultiDb" configuration section: global switches and timings
 * for tenant routing and pools, plus one connection entry per placement id.
 * PlacementConnectionOptions describes one database placement, and MultiDbOptions keys those
 * entries by placement id.
 */
using Npgsql;

namespace Elladex.MultiDb;

public sealed class MultiDbOptions
{
    public const string SectionName = "MultiDb";

    /// <summary>
    /// When false, the routing watcher returns at once and never loads a snapshot.
    /// </summary>
    public bool Enabled { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    /// <summary>
    /// Name of the NATS key-value bucket that the routing watcher reads and watches.
    /// </summary>
    public string BucketName { get; set; } = "tenant_routing";
    public string DefaultPlacementId { get; set; } = "default";
    public bool RequireSnapshotReady { get; set; } = true;
    public bool AllowDefaultFallback { get; set; } = true;
    /// <summary>
    /// Wait between a failed or ended watch and the next full reload.
    /// </summary>
    public TimeSpan WatchReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan RetiredPoolGracePeriod { get; set; } = TimeSpan.FromSeconds(30);
    public int? PlacementMaximumPoolSizeCap { get; set; }
    public bool EnableDynamicConfigSync { get; set; } = true;
    public TimeSpan ConfigRequestTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan ConfigSyncRetryDelay { get; set; } = TimeSpan.FromSeconds(5);
    public bool EnableMinimumPoolWarmup { get; set; } = true;
    public Action<NpgsqlDataSourceBuilder>? ConfigureDataSource { get; set; }
    /// <summary>
    /// Ordinal comparer, so placement ids that differ only in case are separate entries. If a
    /// default connection string is registered and DefaultPlacementId has no entry here, one is
    /// added after configuration runs.
    /// </summary>
    public Dictionary<string, PlacementConnectionOptions> Placements { get; set; } =
        new(StringComparer.Ordinal);
}

public sealed class PlacementConnectionOptions
{
    public string ConnectionString { get; set; } = string.Empty;
    public string? MigrationConnectionString { get; set; }
    public int MaximumPoolSize { get; set; } = 30;
    public int MinimumPoolSize { get; set; }
    public bool EnforceNoResetOnClose { get; set; } = true;
    public bool EnableOutboxFastPath { get; set; }

    /// <summary>
    /// Для cipher-enabled placements: ключ, по которому
    /// PlacementSecretProtectorResolver создаёт AES-GCM protector. Null —
    /// placement plain (без шифрования).
    /// </summary>
    public Elladex.SecretProtection.SecretProtectionOptions? SecretProtection { get; set; }
}
