/*
 * Tracks at most one leased object id per client. Reserve refuses a client that already holds a
 * lease, and Release removes the lease only when the id matches.
 */
using System.Collections.Generic;
namespace WELVOTO.InfinityLight;
public sealed class LeaseLedger
{
    private readonly Dictionary<ulong, ulong> leases = new();
    /// <summary>
    /// Every flag must be true and the distance must be from 0 to 3.25 inclusive; a NaN distance
    /// fails.
    /// </summary>
    public bool CanRequest(ulong client, double now, bool connected, bool alive, bool sourceAvailable, bool toolSlotEmpty, double distance)
    {
        return connected && alive && sourceAvailable && toolSlotEmpty && !double.IsNaN(distance) && distance >= 0 && distance <= 3.25;
    }
    public bool Reserve(ulong client, ulong objectId)
    {
        if (leases.ContainsKey(client)) return false;
        leases.Add(client, objectId);
        return true;
    }
    public bool Owns(ulong client, ulong objectId) { return leases.TryGetValue(client, out ulong existing) && existing == objectId; }
    public bool TryGet(ulong client, out ulong objectId) { return leases.TryGetValue(client, out objectId); }
    public bool Release(ulong client, ulong objectId)
    {
        if (!Owns(client, objectId)) return false;
        leases.Remove(client);
        return true;
    }
    public void Clear() { leases.Clear(); }
}
