/*
 * Runs a server-checked exchange that puts a temporary virtual item in a player's tool slot.
 * Activating the source flashlight sends a request, and the server checks it with LeaseLedger,
 * spawns and records the item and sends a grant. The client then forces the grab through
 * PendingGrab and the transpiled BeginGrabObject. Drops, release messages and the server's
 * per-frame sweep all end in Revoke, which broadcasts a clear and then despawns the item. The
 * Harmony patches hook activation, slot choice, drops, grab validation, saving and terminal
 * keywords into this flow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WELVOTO.InfinityLight;
public sealed class Service : MonoBehaviour
{
    /// <summary>
    /// Each message carries exactly one ulong object id: Send writes eight bytes, and every handler
    /// drops a payload of any other length.
    /// </summary>
    private const string RequestMessage = "welvoto.infinity.request.v1";
    private const string GrantMessage = "welvoto.infinity.grant.v1";
    private const string ReleaseMessage = "welvoto.infinity.release.v1";
    private const string ClearMessage = "welvoto.infinity.clear.v1";
    /// <summary>
    /// Server-side lease state: ledger maps client to object and objects maps object back to
    /// client. Revoke keeps the two in step, and Unhook empties both.
    /// </summary>
    private readonly LeaseLedger ledger = new();
    private readonly Dictionary<ulong, ulong> objects = new();
    private static Service instance;
    private NetworkManager network;
    /// <summary>
    /// Non-null only while ReceiveGrant's reflective BeginGrabObject call runs; PrepareGrant reads
    /// it from inside that call.
    /// </summary>
    internal static GrabbableObject PendingGrab;
    /// <summary>
    /// Creates at most one service object, kept across scene loads; later calls return at once
    /// while the instance is alive.
    /// </summary>
    public static void Ensure()
    {
        if (instance != null) return;
        GameObject host = new("WELVOTO_InfinityLight_Service");
        DontDestroyOnLoad(host);
        instance = host.AddComponent<Service>();
    }
    private void Update()
    {
        // Handlers are bound to whichever NetworkManager is listening. When none is, all lease
        // state is dropped so that a new session starts empty.
        NetworkManager actual = NetworkManager.Singleton;
        if (actual == null || !actual.IsListening || actual.CustomMessagingManager == null)
        {
            if (network != null) Unhook();
            network = null;
            return;
        }
        // A different manager instance means a new session, so the old handlers and state are
        // discarded before handlers are registered on the new one.
        if (actual != network)
        {
            Unhook();
            network = actual;
            if (network != null)
            {
                network.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage, OnRequest);
                network.CustomMessagingManager.RegisterNamedMessageHandler(GrantMessage, OnGrant);
                network.CustomMessagingManager.RegisterNamedMessageHandler(ReleaseMessage, OnRelease);
                network.CustomMessagingManager.RegisterNamedMessageHandler(ClearMessage, OnClear);
            }
        }
        // Only the server sweeps leases. It revokes any lease whose holder is no longer a
        // controlled, living player or whose object is no longer spawned; it iterates over a
        // snapshot because Revoke removes entries.
        if (network == null || !network.IsListening || !network.IsServer) return;
        foreach (KeyValuePair<ulong, ulong> entry in objects.ToArray())
        {
            PlayerControllerB player = Player(entry.Value);
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || !network.SpawnManager.SpawnedObjects.ContainsKey(entry.Key)) Revoke(entry.Key);
        }
    }
    private void Unhook()
    {
        if (network != null && network.CustomMessagingManager != null)
            foreach (string message in new[] { RequestMessage, GrantMessage, ReleaseMessage, ClearMessage })
                network.CustomMessagingManager.UnregisterNamedMessageHandler(message);
        ledger.Clear(); objects.Clear(); PendingGrab = null;
    }
    private void OnDestroy() { Unhook(); if (instance == this) instance = null; }
    /// <summary>
    /// Resolves a network client id to its controlled player script, or null when no round is
    /// loaded or no controlled player matches.
    /// </summary>
    private PlayerControllerB Player(ulong client)
    {
        return StartOfRound.Instance == null ? null : StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == client && p.isPlayerControlled);
    }
    static void Send(string message, ulong recipient, ulong objectId)
    {
        using FastBufferWriter writer = new(sizeof(ulong), Allocator.Temp);
        writer.WriteValueSafe(objectId);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(message, recipient, writer);
    }
    /// <summary>
    /// Client side of activation: nothing is sent when not connected or when the local player is
    /// missing or dead, and a full tool slot shows a tip instead.
    /// </summary>
    public static void Request(GrabbableObject source)
    {
        Ensure();
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
        PlayerControllerB player = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        if (player == null || player.isPlayerDead) return;
        if (player.ItemOnlySlot != null) { FullToolSlot(player); return; }
        Send(RequestMessage, NetworkManager.ServerClientId, source.NetworkObjectId);
    }
    static void FullToolSlot(PlayerControllerB player)
    {
        GrabbableObject item = player == null ? null : player.ItemOnlySlot;
        string held = item != null && item.itemProperties != null ? item.itemProperties.itemName : "其他物品";
        if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip("工具栏已满", "工具栏已有“" + held + "”。请先腾出工具栏，再领取无尽手电筒。", false, false, "LC_Tip1");
    }
    /// <summary>
    /// Server handler: the source must be a spawned object with a non-virtual LightMarker, and the
    /// sender must map to a controlled player.
    /// </summary>
    private void OnRequest(ulong sender, FastBufferReader reader)
    {
        if (!network.IsServer || !Content.Ready || reader.Length - reader.Position != sizeof(ulong)) return;
        reader.ReadValueSafe(out ulong objectId);
        if (!network.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject source)) return;
        GrabbableObject original = source.GetComponent<GrabbableObject>();
        LightMarker originalMarker = source.GetComponent<LightMarker>();
        PlayerControllerB player = Player(sender);
        if (original == null || originalMarker == null || originalMarker.IsVirtual || player == null) return;
        // The source counts as available when nobody holds it or the sender does; LeaseLedger then
        // checks connection, life, an empty tool slot and distance.
        if (!ledger.CanRequest(sender, Time.realtimeSinceStartup,
                network.ConnectedClientsIds.Contains(sender), !player.isPlayerDead,
                !original.isHeld || original.playerHeldBy == player, player.ItemOnlySlot == null,
                Vector3.Distance(player.transform.position, original.transform.position))) return;
        // With an existing lease, the request is ignored if that object is still spawned, never
        // held and under 8 s old. For example, an item born at 100.0 and requested again at 105.0
        // is ignored, while at 109.0 it is revoked and replaced.
        if (ledger.TryGet(sender, out ulong stale))
        {
            if (network.SpawnManager.SpawnedObjects.TryGetValue(stale, out NetworkObject previous))
            {
                LightMarker marker = previous.GetComponent<LightMarker>();
                if (marker != null && !marker.EverHeld && Time.realtimeSinceStartup - marker.Born < 8f) return;
            }
            Revoke(stale);
        }
        // Spawned one unit above the player. IntendedOwner is set before Spawn so that
        // ValidateVirtualOwner can refuse grabs by anyone else.
        GameObject obj = Object.Instantiate(Content.VirtualItem.spawnPrefab, player.transform.position + Vector3.up, Quaternion.identity);
        NetworkObject networked = obj.GetComponent<NetworkObject>();
        obj.GetComponent<LightMarker>().IntendedOwner = sender;
        networked.Spawn();
        // If the ledger still holds a lease for this client, the new object is despawned and no
        // grant is sent.
        if (!ledger.Reserve(sender, networked.NetworkObjectId)) { networked.Despawn(true); return; }
        objects.Add(networked.NetworkObjectId, sender);
        Send(GrantMessage, sender, networked.NetworkObjectId);
    }
    private void OnGrant(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId || reader.Length - reader.Position != sizeof(ulong)) return;
        reader.ReadValueSafe(out ulong objectId);
        StartCoroutine(ReceiveGrant(objectId));
    }
    /// <summary>
    /// Client side of a grant: waits up to 8 s of real time for the object to appear locally,
    /// polling once per frame, and gives up silently on timeout.
    /// </summary>
    private IEnumerator ReceiveGrant(ulong id)
    {
        float until = Time.realtimeSinceStartup + 8f;
        NetworkObject networked;
        while (!network.SpawnManager.SpawnedObjects.TryGetValue(id, out networked))
        {
            if (Time.realtimeSinceStartup > until) yield break;
            yield return null;
        }
        GrabbableObject item = networked.GetComponent<GrabbableObject>();
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        // If the item cannot be taken, the server is told to release it; OnRelease accepts this
        // because the lease belongs to this client.
        if (item == null || player == null || player.ItemOnlySlot != null || player.isPlayerDead)
        {
            if (player != null && !player.isPlayerDead && player.ItemOnlySlot != null) FullToolSlot(player);
            Send(ReleaseMessage, NetworkManager.ServerClientId, id);
            yield break;
        }
        // PendingGrab makes the transpiled BeginGrabObject set this item as
        // currentlyGrabbingObject and jump past its own assignment. The finally block clears it
        // even if the reflective call throws.
        PendingGrab = item;
        try { AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject").Invoke(player, null); }
        finally { PendingGrab = null; }
        // Waits up to another 8 s for the item to sit in ItemOnlySlot, be owned here and finish
        // the grab animation. Death, a destroyed item or a timeout ends the coroutine without a
        // release.
        until = Time.realtimeSinceStartup + 8f;
        while (player.ItemOnlySlot != item || !item.IsOwner || player.isGrabbingObjectAnimation)
        {
            if (item == null || player.isPlayerDead || Time.realtimeSinceStartup > until) yield break;
            yield return null;
        }
        // Waits one extra frame, then switches the item on only if it is not already in use.
        yield return null;
        if (!item.isBeingUsed) item.UseItemOnClient();
    }
    /// <summary>
    /// Returning true makes BeginGrabObject branch past its own currentlyGrabbingObject store. This
    /// happens only for the local owner while a grant is pending.
    /// </summary>
    public static bool PrepareGrant(PlayerControllerB player)
    {
        if (PendingGrab == null || !player.IsOwner) return false;
        AccessTools.Field(typeof(PlayerControllerB), "currentlyGrabbingObject").SetValue(player, PendingGrab);
        return true;
    }
    /// <summary>
    /// Releasing makes this run once per item; only the server or the item's owner goes on to
    /// release it.
    /// </summary>
    public static void Dropped(GrabbableObject item)
    {
        LightMarker marker = item.GetComponent<LightMarker>();
        if (marker == null || !marker.IsVirtual || marker.Releasing) return;
        marker.Releasing = true;
        marker.Silence();
        if (instance != null && (NetworkManager.Singleton.IsServer || item.IsOwner)) instance.StartCoroutine(instance.ReleaseAfterNativeDrop(item.NetworkObjectId));
    }
    /// <summary>
    /// Waits one frame so the discard already in progress finishes first. The server revokes
    /// directly, while a client asks the server.
    /// </summary>
    IEnumerator ReleaseAfterNativeDrop(ulong id)
    {
        yield return null;
        if (network == null || !network.IsListening) yield break;
        if (network.IsServer) Revoke(id);
        else Send(ReleaseMessage, NetworkManager.ServerClientId, id);
    }
    /// <summary>
    /// Only the client holding the lease for this id can revoke it; other senders are ignored.
    /// </summary>
    private void OnRelease(ulong sender, FastBufferReader reader)
    {
        if (!network.IsServer || reader.Length - reader.Position != sizeof(ulong)) return;
        reader.ReadValueSafe(out ulong id);
        if (ledger.Owns(sender, id)) Revoke(id);
    }
    /// <summary>
    /// Server only. A second call for the same id finds no entry and does nothing, so drops,
    /// releases and the sweep can each call it without repeating the work.
    /// </summary>
    public static void Revoke(ulong id)
    {
        if (instance == null || instance.network == null || !instance.network.IsServer) return;
        if (!instance.objects.TryGetValue(id, out ulong recipient)) return;
        instance.objects.Remove(id);
        instance.ledger.Release(recipient, id);
        // Every connected client is told to detach the item, and the despawn follows after a 0.15
        // s real-time delay.
        foreach (ulong client in instance.network.ConnectedClientsIds) Send(ClearMessage, client, id);
        instance.StartCoroutine(instance.Despawn(id));
    }
    IEnumerator Despawn(ulong id)
    {
        yield return new WaitForSecondsRealtime(.15f);
        // Despawns only if this is still the server and the object is still spawned, since it may
        // already be gone by then.
        if (network != null && network.IsServer && network.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject networked)) networked.Despawn(true);
    }
    /// <summary>
    /// Client handler for clears from the server: marks the virtual item as releasing and, locally,
    /// removes it from every player's tool slot and hands.
    /// </summary>
    private void OnClear(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId || reader.Length - reader.Position != sizeof(ulong)) return;
        reader.ReadValueSafe(out ulong id);
        if (!network.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject networked)) return;
        GrabbableObject item = networked.GetComponent<GrabbableObject>();
        LightMarker marker = networked.GetComponent<LightMarker>();
        if (item == null || marker == null || !marker.IsVirtual) return;
        marker.Releasing = true;
        marker.Silence();
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null) continue;
            if (player.ItemOnlySlot == item) { player.ItemOnlySlot = null; player.helmetLight.enabled = false; }
            if (player.currentlyHeldObjectServer == item)
            {
                player.currentlyHeldObjectServer = null;
                player.isHoldingObject = false;
                player.twoHanded = false;
                player.helmetLight.enabled = false;
                // Only the owning player switches, through the private SwitchToItemSlot, to slot 0
                // with a null second argument.
                if (player.IsOwner) AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot").Invoke(player, new object[] { 0, null });
            }
        }
    }
}

[HarmonyPatch]
public static class Patches
{
    /// <summary>
    /// Given the lowest priority so that it runs after other postfixes on the same terminal text.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "TextPostProcess"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void ShopPurchaseHint(ref string __result) { __result = InteractionHints.ShopText(__result); }

    /// <summary>
    /// Adds infinity and infinityflashlight as copies of the source item's keyword, which is found
    /// by its lowercased name with spaces removed, e.g. Big Lamp matches biglamp. An alias that
    /// already exists is skipped.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "Awake"), HarmonyPostfix]
    static void EnglishShopAliases(Terminal __instance)
    {
        if (!Content.Ready || __instance.terminalNodes == null) return;
        List<TerminalKeyword> keywords = __instance.terminalNodes.allKeywords.ToList();
        TerminalKeyword original = keywords.FirstOrDefault(k => k != null && k.word == Content.SourceItem.itemName.ToLowerInvariant().Replace(" ", ""));
        if (original == null) return;
        foreach (string name in new[] { "infinity", "infinityflashlight" })
        {
            if (keywords.Any(k => k != null && k.word == name)) continue;
            TerminalKeyword alias = Object.Instantiate(original);
            alias.name = "WELVOTO_" + name;
            alias.word = name;
            // Each keyword that links to the original noun gets a matching link to the alias with
            // the same result, so commands using the alias resolve like the original.
            foreach (TerminalKeyword keyword in keywords.ToArray())
            {
                if (keyword == null || keyword.compatibleNouns == null) continue;
                List<CompatibleNoun> links = keyword.compatibleNouns.ToList();
                foreach (CompatibleNoun link in keyword.compatibleNouns)
                    if (link.noun == original) links.Add(new CompatibleNoun(alias, link.result));
                keyword.compatibleNouns = links.ToArray();
            }
            keywords.Add(alias);
        }
        __instance.terminalNodes.allKeywords = keywords.ToArray();
    }

    public static GrabbableObject[] PersistentOnly(GrabbableObject[] items)
    {
        return items.Where(item => item != null && item.itemProperties != Content.VirtualItem).ToArray();
    }
    /// <summary>
    /// Inserts a PersistentOnly call after each generic FindObjectsByType or FindObjectsOfType call
    /// for GrabbableObject, which filters the array on the stack. If no such call is found, it
    /// throws so that patching fails.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveItemsInShip)), HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> ExcludeVirtualFromSave(IEnumerable<CodeInstruction> source)
    {
        bool found = false;
        foreach (CodeInstruction instruction in source)
        {
            yield return instruction;
            if (instruction.operand is not MethodInfo method) continue;
            if ((method.Name == nameof(Object.FindObjectsByType) || method.Name == nameof(Object.FindObjectsOfType)) && method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(GrabbableObject))
            {
                found = true;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Patches), nameof(PersistentOnly)));
            }
        }
        if (!found) throw new MissingMethodException("SaveItemsInShip enumeration changed; cannot guarantee ephemeral item exclusion.");
    }

    /// <summary>
    /// On the server, a grab of a virtual item by anyone other than its IntendedOwner is answered
    /// with a failed GrabObjectClientRpc, and the original method is skipped.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectServerRpc"), HarmonyPrefix]
    static bool ValidateVirtualOwner(PlayerControllerB __instance, [HarmonyArgument(0)] NetworkObjectReference grabbedObject)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsServer) return true;
        if (!grabbedObject.TryGet(out NetworkObject networked, network)) return true;
        LightMarker marker = networked.GetComponent<LightMarker>();
        if (marker == null || !marker.IsVirtual || marker.IntendedOwner == __instance.actualClientId) return true;
        AccessTools.Method(typeof(PlayerControllerB), "GrabObjectClientRpc").Invoke(__instance, new object[] { false, grabbedObject });
        return false;
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Start"), HarmonyPrefix]
    static void Register() { Service.Ensure(); }
    [HarmonyPatch(typeof(StartOfRound), "Awake"), HarmonyPrefix]
    static void RegisterSceneItems(StartOfRound __instance)
    {
        // A setup failure is logged and swallowed so that the scene's own Awake still runs; the
        // service is ensured either way.
        try { Content.Register(__instance.allItemsList.itemsList); }
        catch (Exception error) { Plugin.Log.LogError("Infinity item setup failed; preserving vanilla scene initialization. " + error); }
        Service.Ensure();
    }

    /// <summary>
    /// Prepends a PrepareGrant call. When it returns true, control jumps to the instruction after
    /// the first store to currentlyGrabbingObject. Throws if that store is missing or is the last
    /// instruction.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> GrantGrab(IEnumerable<CodeInstruction> source, ILGenerator generator)
    {
        List<CodeInstruction> code = source.ToList();
        int index = code.FindIndex(i => i.opcode == OpCodes.Stfld && i.operand is FieldInfo field && field.Name == "currentlyGrabbingObject");
        if (index < 0 || index + 1 >= code.Count) throw new MissingFieldException("BeginGrabObject shape changed");
        Label granted = generator.DefineLabel();
        code[index + 1].labels.Add(granted);
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Service), nameof(Service.PrepareGrant)));
        yield return new CodeInstruction(OpCodes.Brtrue, granted);
        foreach (CodeInstruction instruction in code) yield return instruction;
    }

    /// <summary>
    /// Virtual items get 50 when ItemOnlySlot is empty and -1 when it is taken; other items use the
    /// original method.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.FirstEmptyItemSlot)), HarmonyPrefix]
    static bool ToolSlot(PlayerControllerB __instance, [HarmonyArgument(0)] GrabbableObject itemToGrab, ref int __result)
    {
        if (itemToGrab == null || itemToGrab.itemProperties != Content.VirtualItem) return true;
        __result = __instance.ItemOnlySlot == null ? 50 : -1;
        return false;
    }
    /// <summary>
    /// The source flashlight never switches itself on: it stays unused, and its owner sends a
    /// request instead.
    /// </summary>
    [HarmonyPatch(typeof(FlashlightItem), nameof(FlashlightItem.ItemActivate)), HarmonyPrefix]
    static bool Activate(FlashlightItem __instance)
    {
        if (__instance.itemProperties != Content.SourceItem) return true;
        __instance.isBeingUsed = false;
        if (__instance.IsOwner) Service.Request(__instance);
        return false;
    }
    /// <summary>
    /// Passes virtual items to Service.Dropped after the game's discard has run.
    /// </summary>
    [HarmonyPatch(typeof(FlashlightItem), nameof(FlashlightItem.DiscardItem)), HarmonyPostfix]
    static void Drop(FlashlightItem __instance) { if (__instance.itemProperties == Content.VirtualItem) Service.Dropped(__instance); }
}
