// Stand-in for the maker's Elladex.Messaging.TenantOps package (not served here): NATS subjects.
namespace Elladex.Messaging.TenantOps;

public static class TenantOpsNatsSubjects
{
    public static class PlacementConfigs
    {
        public const string Subject = "tenant-ops.placement-configs.get";
    }
}
