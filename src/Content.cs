/*
 * Builds and registers two items cloned from the game's professional flashlight: a purchasable
 * source and a zero-value virtual lamp that may sit in the utility slot. PreparePrefabs creates
 * both empty network prefabs early. Register later fills them by moving the original's visuals,
 * audio, flashlight fields and root colliders onto each prefab root, then sells the source and
 * registers the virtual item plainly. LightMarker rides on each prefab; on virtual copies it keeps
 * the battery full. On the server, it hands the network id to Service.Revoke once a held lamp is
 * dropped or an unheld one passes ten seconds.
 */
using System.Linq;
using BepInEx.Logging;
using LethalLib.Modules;
using UnityEngine;
namespace WELVOTO.InfinityLight {
public static class Content {
  public static Item SourceItem, VirtualItem; public static bool Ready;
  static GameObject sourcePrefab, virtualPrefab;
  // Create-only in Awake: stable network IDs without registering two instances of one source item.
  public static void PreparePrefabs(){
    // The guard makes repeated calls reuse the same two network prefabs instead of creating new
    // ones.
    if(sourcePrefab) return;
    sourcePrefab=Empty("WELVOTO_InfinitySource",false);
    virtualPrefab=Empty("WELVOTO_InfinityVirtual",true);
  }
  static GameObject Empty(string name,bool temporary){
    var g=NetworkPrefabs.CreateNetworkPrefab(name); g.AddComponent<FlashlightItem>();
    // The IsVirtual flag is what IsInfinity, KeyName and LightMarker's per-frame upkeep check.
    g.AddComponent<LightMarker>().IsVirtual=temporary; g.AddComponent<StarSurface>(); return g;
  }
  public static void Register(System.Collections.Generic.IEnumerable<Item> available=null){
    // Ready is set only at the end, so a call that finds no original, or throws inside Create,
    // leaves registration open for another attempt.
    if(Ready) return;
    // Needs a spawn prefab with a FlashlightItem, plus either the exact display name or an asset
    // name containing ProFlash in any case. The first match wins.
    var original=(available??Resources.FindObjectsOfTypeAll<Item>()).FirstOrDefault(i=>i.spawnPrefab&&i.spawnPrefab.GetComponent<FlashlightItem>()&&
      (i.itemName=="Pro-flashlight"||i.name.IndexOf("ProFlash",System.StringComparison.OrdinalIgnoreCase)>=0));
    if(!original){ Plugin.Log.LogError("Professional flashlight prefab not found; custom content was not registered."); return; }
    PreparePrefabs();
    SourceItem=Create(original,sourcePrefab,"WELVOTO_InfinitySource","无尽手电筒",false);
    VirtualItem=Create(original,virtualPrefab,"WELVOTO_InfinityVirtual","无尽手电筒",true);
    var purchase=ShopText("WELVOTO_Infinity_Confirm","购买无尽手电筒本体，数量：[variableAmount]。\n总价：[totalCost]。\n\n输入 CONFIRM 确认，DENY 取消。\n\n");
    var receipt=ShopText("WELVOTO_Infinity_Receipt","已订购 [variableAmount] 个无尽手电筒本体。余额：[playerCredits]。\n本体由运输船送达，带回船内后可反复领取虚拟手电。\n\n");
    var info=ShopText("WELVOTO_Infinity_Info","无尽手电筒\n\n拿起本体，按使用键领取无限电量的手电，自动放入 TAB 工具槽并开灯。采用原版专业手电模型和无尽星空材质，照明更亮、更远，可正常开关。\n本体保留在普通物品栏；领取的手电丢弃后消失，工具槽空时可再次领取。已有物品时不会替换。搭配 HandyFlashlight 可按 F 开关。\n\n");
    // Only the source gets shop entries and a price; the virtual item is registered without them.
    Items.RegisterShopItem(SourceItem,purchase,receipt,info,Plugin.Price.Value);
    Items.RegisterItem(VirtualItem);
    Ready=true; Plugin.Log.LogInfo("Registered infinity flashlight source and virtual light; original pro-flashlight model, enhanced handheld and helmet beams.");
  }
  static TerminalNode ShopText(string name,string text){
    var node=ScriptableObject.CreateInstance<TerminalNode>();
    node.name=name; node.displayText=text; node.clearPreviousText=true; node.maxCharactersToType=35; return node;
  }
  static Item Create(Item original,GameObject prefab,string id,string display,bool ephemeral){
    // Instantiate clones the Item asset, so the original's settings stay untouched.
    var item=Object.Instantiate(original);
    item.name=id;
    item.itemName=display; item.isScrap=false; item.creditsWorth=ephemeral?0:Plugin.Price.Value;
    item.requiresBattery=false; item.twoHanded=false;
    // The source is priced and barred from the utility slot, while the virtual copy is free and
    // allowed there.
    item.disallowUtilitySlot=!ephemeral;
    if(!ephemeral) item.toolTips=new[]{"领取虚拟手电 : [LMB]"};
    item.canBeGrabbedBeforeGameStart=true;
    // The whole original prefab becomes a child carrying the model, with its transform zeroed so
    // it sits exactly on the new root.
    var visual=Object.Instantiate(original.spawnPrefab,prefab.transform); visual.name="ProfessionalLightVisuals";
    visual.transform.localPosition=Vector3.zero; visual.transform.localRotation=Quaternion.identity; visual.transform.localScale=Vector3.one;
    prefab.transform.localScale=original.spawnPrefab.transform.localScale; prefab.tag=original.spawnPrefab.tag; prefab.layer=original.spawnPrefab.layer;
    var sound=visual.GetComponent<AudioSource>(); if(sound){
      // Audio settings are copied onto the root; playOnAwake is off, so spawning does not play the
      // clip.
      var moved=prefab.AddComponent<AudioSource>(); moved.clip=sound.clip; moved.volume=sound.volume; moved.pitch=sound.pitch;
      moved.spatialBlend=sound.spatialBlend; moved.rolloffMode=sound.rolloffMode; moved.minDistance=sound.minDistance; moved.maxDistance=sound.maxDistance;
      moved.dopplerLevel=sound.dopplerLevel; moved.outputAudioMixerGroup=sound.outputAudioMixerGroup; moved.playOnAwake=false;
    }
    var source=visual.GetComponent<FlashlightItem>();
    var target=prefab.GetComponent<FlashlightItem>();
    // DeclaredOnly restricts copying to fields declared on these two classes, so base-class fields
    // are not carried over, and readonly fields are skipped. Copied references such as
    // flashlightBulb still point into the visual child.
    foreach(var type in new[]{typeof(GrabbableObject),typeof(FlashlightItem)})
      foreach(var field in type.GetFields(System.Reflection.BindingFlags.DeclaredOnly|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic))
        if(!field.IsInitOnly) field.SetValue(target,field.GetValue(source));
    // Only colliders on the visual root are moved. Any type other than box, sphere or capsule
    // throws, which aborts Register before Ready is set.
    foreach(var rootCollider in visual.GetComponents<Collider>()){
      Collider copied=null;
      if(rootCollider is BoxCollider b){ var c=prefab.AddComponent<BoxCollider>(); c.center=b.center; c.size=b.size; copied=c; }
      else if(rootCollider is SphereCollider sp){ var c=prefab.AddComponent<SphereCollider>(); c.center=sp.center; c.radius=sp.radius; copied=c; }
      else if(rootCollider is CapsuleCollider cap){ var c=prefab.AddComponent<CapsuleCollider>(); c.center=cap.center; c.radius=cap.radius; c.height=cap.height; c.direction=cap.direction; copied=c; }
      if(!copied) throw new System.NotSupportedException("Unexpected professional-light root collider: "+rootCollider.GetType().Name);
      copied.isTrigger=rootCollider.isTrigger; copied.sharedMaterial=rootCollider.sharedMaterial; copied.enabled=rootCollider.enabled;
      Object.DestroyImmediate(rootCollider);
    }
    // Removing the clone's FlashlightItem and NetworkObject leaves the root's pair as the only
    // networked item on the prefab.
    Object.DestroyImmediate(source);
    Object.DestroyImmediate(visual.GetComponent<Unity.Netcode.NetworkObject>());
    target.itemProperties=item;
    // Because flashlightBulb came from the clone, this scales the light inside the visual child.
    BeamLighting.Configure(target);
    foreach(var scan in prefab.GetComponentsInChildren<ScanNodeProperties>()){
      scan.headerText=display; scan.subText=ephemeral?"无限电量 · 丢弃消失":"船内领取源";
    }
    item.spawnPrefab=prefab;
    return item;
  }
}
public sealed class LightMarker : MonoBehaviour {
  public bool IsVirtual; internal bool Releasing; internal bool EverHeld; internal ulong IntendedOwner; internal float Born;
  GrabbableObject item;
  void Awake(){gameObject.hideFlags=HideFlags.None;}
  void Start(){item=GetComponent<GrabbableObject>(); Born=Time.realtimeSinceStartup;}
  void LateUpdate(){
    // Nothing runs until the object is network-spawned, so the prefab assets themselves are never
    // modified here.
    if(!item || !item.NetworkObject.IsSpawned) return;
    if(IsVirtual){
      if(item.insertedBattery!=null){item.insertedBattery.charge=1f; item.insertedBattery.empty=false;}
      // Once true, EverHeld stays true.
      EverHeld|=item.isHeld||item.isPocketed;
      if(Releasing) Silence();
      if(Unity.Netcode.NetworkManager.Singleton.IsServer && !Releasing){
        // Drop: destroy the disposable light. Failed grab: destroy the short-lived handoff copy.
        if((EverHeld && !item.isHeld && !item.isPocketed) || (!EverHeld && Time.realtimeSinceStartup-Born>10f))
          Service.Revoke(item.NetworkObjectId);
      }
    }
  }
  /// <summary>
  /// Turns the light off, hides the meshes and disables every collider under the object; LateUpdate
  /// repeats this each frame while Releasing is set.
  /// </summary>
  internal void Silence(){
    var f=item as FlashlightItem;
    if(f){ f.SwitchFlashlight(false); f.flashlightBulb.enabled=false; f.flashlightBulbGlow.enabled=false; }
    if(item) item.EnableItemMeshes(false);
    foreach(var c in GetComponentsInChildren<Collider>()) c.enabled=false;
  }
}
}
