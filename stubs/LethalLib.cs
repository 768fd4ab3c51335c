// Stand-in for LethalLib (LethalLib.Modules): network prefabs, and shop and plain items put into each round's item list and terminal through Harmony.
using System.Collections.Generic; using System.Linq; using BepInEx; using HarmonyLib; using Unity.Netcode; using UnityEngine;
namespace LethalLib {
[BepInPlugin("evaisa.lethallib","LethalLib","0.16.2")]
public sealed class Plugin : BaseUnityPlugin { void Awake()=>new Harmony("evaisa.lethallib").CreateClassProcessor(typeof(Modules.Items)).Patch(); }
}
namespace LethalLib.Modules {
public static class NetworkPrefabs {
  static GameObject root;
  /// <summary>A prefab with a NetworkObject, kept under an inactive root so that it never runs itself.</summary>
  public static GameObject CreateNetworkPrefab(string name){
    if(root==null){root=new GameObject("LethalLibNetworkPrefabs");root.SetActive(false);Object.DontDestroyOnLoad(root);}
    var prefab=new GameObject(name){hideFlags=HideFlags.HideAndDontSave}; prefab.transform.SetParent(root.transform); prefab.AddComponent<NetworkObject>();
    return prefab;
  }
}
[HarmonyPatch]
public static class Items {
  sealed record ShopItem(Item Item,TerminalNode Buy,TerminalNode Receipt,TerminalNode Info,int Price);
  static readonly List<ShopItem> shop=new(); static readonly List<Item> plain=new();
  public static void RegisterShopItem(Item shopItem,TerminalNode buyNode,TerminalNode receiptNode,TerminalNode itemInfo,int price)=>shop.Add(new(shopItem,buyNode,receiptNode,itemInfo,price));
  public static void RegisterItem(Item plainItem)=>plain.Add(plainItem);
  [HarmonyPatch(typeof(StartOfRound),"Awake"),HarmonyPostfix]
  static void AddToRound(StartOfRound __instance){
    foreach(var item in shop.Select(s=>s.Item).Concat(plain)) if(!__instance.allItemsList.itemsList.Contains(item)) __instance.allItemsList.itemsList.Add(item);
  }
  /// <summary>Each shop item: buyable at its price, its keyword (the name lowercased without spaces) linked to buy and info, confirm or deny after buying.</summary>
  [HarmonyPatch(typeof(Terminal),"Awake"),HarmonyPrefix]
  static void AddToTerminal(Terminal __instance){
    var keywords=__instance.terminalNodes.allKeywords.ToList(); TerminalKeyword Word(string word)=>keywords.First(k=>k.word==word);
    var (buy,info)=(Word("buy"),Word("info")); var cancel=buy.compatibleNouns[0].result.terminalOptions.First(o=>o.noun.word=="deny").result;
    foreach(var s in shop.Where(s=>!__instance.buyableItemsList.Contains(s.Item))){
      int index=__instance.buyableItemsList.Length; __instance.buyableItemsList=__instance.buyableItemsList.Append(s.Item).ToArray(); s.Item.creditsWorth=s.Price;
      s.Buy.buyItemIndex=s.Receipt.buyItemIndex=index; s.Buy.itemCost=s.Receipt.itemCost=s.Price; s.Buy.isConfirmationNode=s.Buy.overrideOptions=true;
      s.Buy.terminalOptions=new[]{new CompatibleNoun(Word("confirm"),s.Receipt),new CompatibleNoun(Word("deny"),cancel)};
      var noun=ScriptableObject.CreateInstance<TerminalKeyword>(); noun.word=s.Item.itemName.ToLowerInvariant().Replace(" ",""); noun.name=noun.word;
      buy.compatibleNouns=buy.compatibleNouns.Append(new CompatibleNoun(noun,s.Buy)).ToArray();
      info.compatibleNouns=info.compatibleNouns.Append(new CompatibleNoun(noun,s.Info)).ToArray();
      keywords.Add(noun);
    }
    __instance.terminalNodes.allKeywords=keywords.ToArray();
  }
}
}
