/*
 * Enumerates placement route states, each pinned to an explicit integer value.
 */
using System.Text.Json.Serialization;

namespace Elladex.MultiDb.Contracts;

public enum PlacementRouteState
{
    Active = 0,
    Draining = 1,
    Migrating = 2,
    Disabled = 3
}
