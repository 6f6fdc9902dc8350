using Elladex.SecretProtection;
using Elladex.Messaging.TenantOps.Requests;

namespace Elladex.MultiDb.Config;

/// <summary>
/// Полученная из tenant-ops runtime-конфигурация placement'а для сервиса:
/// строка подключения, строка подключения для миграций,
/// опциональный secret-protection и object-storage.
/// </summary>
/// <remarks>
/// Строка подключения и строка для миграций могут содержать credentials.
/// </remarks>
public sealed record PlacementRuntimeConfig(
    string PlacementId,
    string Service,
    long ConnectionVersion,
    string ConnectionString,
    string? MigrationConnectionString,
    int MaximumPoolSize,
    bool EnforceNoResetOnClose,
    bool EnableOutboxFastPath,
    SecretProtectionOptions? SecretProtection,
    PlacementObjectStorageOptions? ObjectStorage,
    int MinimumPoolSize = 0)
{
    /// <summary>
    /// Проецирует runtime-конфигурацию в форму
    /// <see cref="PlacementConnectionOptions"/>, потребляемую реестром пулов.
    /// </summary>
    /// <remarks>
    /// Нулевое или отрицательное MaximumPoolSize заменяется значением 30,
    /// отрицательное MinimumPoolSize — нулём.
    /// </remarks>
    public PlacementConnectionOptions ToConnectionOptions() =>
        new()
        {
            ConnectionString = ConnectionString,
            MigrationConnectionString = MigrationConnectionString,
            MaximumPoolSize = MaximumPoolSize > 0 ? MaximumPoolSize : 30,
            MinimumPoolSize = Math.Max(0, MinimumPoolSize),
            EnforceNoResetOnClose = EnforceNoResetOnClose,
            EnableOutboxFastPath = EnableOutboxFastPath,
            SecretProtection = SecretProtection
        };

    /// <summary>
    /// Проецирует NATS-ответ tenant-ops о runtime-конфигурации размещения
    /// в runtime-конфигурацию, потребляемую внутренне.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="response"/> равен <see langword="null"/>.
    /// </exception>
    public static PlacementRuntimeConfig FromResponse(GetPlacementRuntimeConfigResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);

        SecretProtectionOptions? secretProtection = null;
        // Secret protection is built only for a non-empty key. A null or empty key leaves it null.
        if (response.SecretProtection is { Key.Length: > 0 } sp)
        {
            secretProtection = new SecretProtectionOptions
            {
                Key = sp.Key
            };
            // A blank key id falls back to "k1".
            secretProtection.KeyId = string.IsNullOrWhiteSpace(sp.KeyId) ? "k1" : sp.KeyId;
            // Retired keys are copied into a new ordinal dictionary. Null or empty input gives an
            // empty dictionary, never null.
            secretProtection.RetiredKeys = sp.RetiredKeys is { Count: > 0 }
                ? new Dictionary<string, string>(sp.RetiredKeys, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
        }

        PlacementObjectStorageOptions? objectStorage = null;
        // Object storage is kept only when a bucket is named. The other fields pass through
        // unchecked.
        if (response.ObjectStorage is { Bucket.Length: > 0 } os)
        {
            objectStorage = new PlacementObjectStorageOptions(
                os.Bucket, os.AccessKey, os.SecretKey, os.EndPoint, os.Port,
                os.Region, os.Service, os.UseHttp2, os.UseHttps, os.UsePathStyle,
                os.PublicBaseUrl);
        }

        // Values are normalized here: version 0 or -3 becomes 1, a pool maximum of 0 becomes 30,
        // and a pool minimum of -2 becomes 0. The same pool rules in ToConnectionOptions cover
        // records built directly.
        return new PlacementRuntimeConfig(
            PlacementId: response.PlacementId,
            Service: response.Service,
            ConnectionVersion: Math.Max(1L, response.ConnectionVersion),
            ConnectionString: response.ConnectionString,
            MigrationConnectionString: response.MigrationConnectionString,
            MaximumPoolSize: response.MaximumPoolSize > 0 ? response.MaximumPoolSize : 30,
            EnforceNoResetOnClose: response.EnforceNoResetOnClose,
            EnableOutboxFastPath: response.EnableOutboxFastPath,
            SecretProtection: secretProtection,
            ObjectStorage: objectStorage,
            MinimumPoolSize: Math.Max(0, response.MinimumPoolSize));
    }
}
