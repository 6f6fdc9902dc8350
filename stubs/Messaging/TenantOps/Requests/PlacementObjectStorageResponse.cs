// Stand-in for the maker's Elladex.Messaging.TenantOps package (not served here).
namespace Elladex.Messaging.TenantOps.Requests;

public sealed class PlacementObjectStorageResponse
{
    public string Bucket { get; set; } = string.Empty;
    public string AccessKey { get; set; } = string.Empty;
    public string SecretKey { get; set; } = string.Empty;
    public string? EndPoint { get; set; }
    public int? Port { get; set; }
    public string? Region { get; set; }
    public string? Service { get; set; }
    public bool? UseHttp2 { get; set; }
    public bool? UseHttps { get; set; }
    public bool? UsePathStyle { get; set; }
    public string? PublicBaseUrl { get; set; }
}
