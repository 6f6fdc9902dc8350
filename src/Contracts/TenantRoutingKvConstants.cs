using System.Text.Json;

namespace Elladex.MultiDb.Contracts;

public static class TenantRoutingKvConstants
{
    /// <summary>
    /// Web defaults: camelCase, case-insensitive names; enums as numbers.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
