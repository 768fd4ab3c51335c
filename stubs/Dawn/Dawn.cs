// Stand-in for DawnLib 0.9.27 (its own assembly, com.github.teamxiaolan.dawnlib): keys for the round's items, frozen once they are registered, and its own save of the ship's items.
using System; using System.Collections.Generic; using System.Linq; using BepInEx; using BepInEx.Logging; using HarmonyLib; using UnityEngine;
namespace Dawn {
[BepInPlugin("com.github.teamxiaolan.dawnlib","DawnLib","0.9.27")]
public sealed class DawnPlugin : BaseUnityPlugin {
  internal static ManualLogSource Log;
  void Awake(){Log=Logger;new Harmony("com.github.teamxiaolan.dawnlib").CreateClassProcessor(typeof(Internal.DawnHooks)).Patch();}
}
public sealed class DawnItemInfo { public NamespacedKey Key { get; } public Item Item { get; } public DawnItemInfo(NamespacedKey key,Item item){Key=key;Item=item;} }
public sealed record NamespacedKey(string Namespace,string Key) {
  public static NamespacedKey From(string @namespace,string key)=>new(@namespace,NormalizeStringForNamespacedKey(key));
  /// <summary>Lower case; anything but letters and digits becomes '_'.</summary>
  public static string NormalizeStringForNamespacedKey(string input)=>new(input.Trim().ToLowerInvariant().Select(c=>char.IsLetterOrDigit(c)?c:'_').ToArray());
  public override string ToString()=>Namespace+":"+Key;
}
public static class ItemRegistrationHandler {
  public static readonly Dictionary<NamespacedKey,DawnItemInfo> Items=new();
  /// <summary>Gives each new item of the round a key from its name; a key taken already is refused and reported.</summary>
  internal static void FreezeItemContent(IEnumerable<Item> items){
    foreach(Item item in items){
      if(item==null||string.IsNullOrEmpty(item.itemName)||Items.Values.Any(i=>i.Item==item)) continue;
      NamespacedKey key=item.isScrap?NamespacedKey.From("scrap",item.itemName):NamespacedKey.From("items",item.itemName);
      if(Items.ContainsKey(key)){ DawnPlugin.Log.LogError($"Duplicate item key {key} for '{NamespacedKey.NormalizeStringForNamespacedKey(item.itemName)}'; item left unregistered."); continue; }
      Items.Add(key,new DawnItemInfo(key,item));
      DawnPlugin.Log.LogInfo($"Item key {key} frozen for '{NamespacedKey.NormalizeStringForNamespacedKey(item.itemName)}'.");
    }
  }
}
}
namespace Dawn.Internal {
public static class ItemSaveDataHandler {
  /// <summary>The keys written by the last save.</summary>
  public static List<NamespacedKey> Saved { get; private set; }=new();
  internal static void SaveAllItems(){
    GrabbableObject[] items=UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
    Saved=items.Select(i=>ItemRegistrationHandler.Items.Values.FirstOrDefault(d=>d.Item==i.itemProperties)?.Key).Where(k=>k!=null).ToList();
    DawnPlugin.Log.LogInfo("Saved items: "+string.Join(", ",Saved));
  }
}
[HarmonyPatch]
static class DawnHooks {
  [HarmonyPatch(typeof(StartOfRound),"Awake"),HarmonyPostfix,HarmonyAfter("evaisa.lethallib")]
  static void Freeze(StartOfRound __instance)=>ItemRegistrationHandler.FreezeItemContent(__instance.allItemsList.itemsList);
  [HarmonyPatch(typeof(GameNetworkManager),nameof(GameNetworkManager.SaveItemsInShip)),HarmonyPostfix]
  static void Save()=>ItemSaveDataHandler.SaveAllItems();
}
}
