// Stand-in for the maker's Elladex.Messaging.TenantOps package (not served here).
namespace Elladex.Messaging.TenantOps.Requests;

public sealed class GetPlacementRuntimeConfigResponse
{
    public string PlacementId { get; set; } = string.Empty;
    public string Service { get; set; } = string.Empty;
    public long ConnectionVersion { get; set; }
    public string ConnectionString { get; set; } = string.Empty;
    public string? MigrationConnectionString { get; set; }
    public int MaximumPoolSize { get; set; }
    public int MinimumPoolSize { get; set; }
    public bool EnforceNoResetOnClose { get; set; }
    public bool EnableOutboxFastPath { get; set; }
    public PlacementSecretProtectionResponse? SecretProtection { get; set; }
    public PlacementObjectStorageResponse? ObjectStorage { get; set; }
}
