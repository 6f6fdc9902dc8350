namespace Elladex.MultiDb.Config;

/// <summary>
/// Параметры object storage размещения в составе
/// <see cref="PlacementRuntimeConfig"/>.
/// </summary>
public sealed record PlacementObjectStorageOptions(
    string Bucket,
    string AccessKey,
    string SecretKey,
    string? EndPoint = null,
    int? Port = null,
    string? Region = null,
    string? Service = null,
    bool? UseHttp2 = null,
    bool? UseHttps = null,
    bool? UsePathStyle = null,
    string? PublicBaseUrl = null);
