/*
 * Drives the plug-in end to end and checks what a player sees: the settings file it writes and
 * migrates, the two items it builds from the stock Pro-flashlight, the terminal store, granting a
 * virtual light from the source, the limits and lifetime of that light, the helmet-light boost,
 * and what ship saves keep. Each test sets up a round through Host and acts through players, the
 * terminal or network messages. It then advances time with Engine.Frame or Engine.Run so that
 * Start, Update, coroutines and timers run before it asserts. The DawnLib tests check that only
 * version 0.9.27 switches that module on.
 */
using System; using System.IO; using System.Linq; using System.Reflection; using System.Reflection.Emit;
using BepInEx.Bootstrap; using HarmonyLib; using Unity.Collections; using Unity.Netcode; using UnityEngine; using UnityEngine.Rendering.HighDefinition; using WELVOTO.InfinityLight; using Xunit;
using Object=UnityEngine.Object;
namespace Tests;
/// <summary>Each test runs in a process of its own (see Isolated), through the plug-in as the host loads it.</summary>
public class JobTests {
  /// <summary>
  /// The path is relative, so it resolves against the working directory of the process running the
  /// test.
  /// </summary>
  const string Cfg="BepInEx/config/welvoto.infinityflashlight.cfg";
  /// <summary>
  /// Reads the HDRP intensity kept in HDAdditionalLightData, which the boost changes, rather than
  /// Light.intensity, which Boosted expects to stay at 1.
  /// </summary>
  static float HD(Light light)=>light.GetComponent<HDAdditionalLightData>().intensity;
  /// <summary>
  /// The first spawned item named Pro-flashlight; the ownership test and the native-helmet test use
  /// it as an ordinary item.
  /// </summary>
  static GrabbableObject Stock=>Host.Spawned.First(i=>i.itemProperties.itemName=="Pro-flashlight");

  [Fact] public void FirstStartWritesTheDefaultSettingsAndAppliesThePatches(){
    // Statics such as Object.Registry, Harmony patches and the file at Cfg last for the whole
    // process. So the body runs only where Elsewhere returns false, and each test starts from
    // nothing.
    if(Isolated.Elsewhere(this)) return;
    Host.Start();
    var cfg=File.ReadAllText(Cfg);
    // These are the defaults as written to disk. A brightness factor of 1.0769231 is 14/13, the
    // factor behind every 500*14/13 and 400*14/13 below. The range factor is 1.1, so a range of 55
    // becomes 60.5.
    foreach(var line in new[]{"本体价格 = 500","亮度倍率 = 1.0769231","距离倍率 = 1.1","参数版本 = 1"}) Assert.Contains(line,cfg);
    // Exactly 13 methods must carry a patch owned by Plugin.Guid, so adding or removing a patch
    // changes this count.
    Assert.Equal(13,Harmony.GetAllPatchedMethods().Count(m=>Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
  }
  [Fact] public void OldDefaultsMoveOnceWhileChosenValuesStayAndRangesClamp(){
    if(Isolated.Elsewhere(this)) return;
    Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
    // A version-0 file: a price of 0 is out of range, a brightness of 3 is a chosen value, and a
    // range of 1.35 is the value the migration moves.
    File.WriteAllText(Cfg,"[商店]\n本体价格 = 0\n[照明]\n亮度倍率 = 3\n距离倍率 = 1.35\n参数版本 = 0\n");
    Host.Load();
    // The price of 0 comes back as 1, the brightness of 3 stays, and the range moves from 1.35 to
    // 1.1.
    Assert.Equal((1,3f,1.1f),(Plugin.Price.Value,Plugin.Brightness.Value,Plugin.BeamRange.Value));
    // The version key is rewritten to 1, so the move is not repeated.
    Assert.Contains("参数版本 = 1",File.ReadAllText(Cfg));
    // The range is 1.35 again, now at version 1; this time it must be kept, which proves the move
    // happens only once.
    File.WriteAllText(Cfg,"[照明]\n亮度倍率 = 2.5\n距离倍率 = 1.35\n参数版本 = 1\n");
    // AddComponent wakes a component at once on an active GameObject, so this Plugin rereads the
    // file as a second start would.
    new GameObject("SecondStart").AddComponent<Plugin>();
    Assert.Equal((2.5f,1.35f),(Plugin.Brightness.Value,Plugin.BeamRange.Value));
  }
  [Fact] public void RoundStartBuildsBothItemsFromTheStockProFlashlight(){
    if(Isolated.Elsewhere(this)) return;
    var round=Host.Start();
    Assert.Contains("[Info   :无尽手电筒] Registered infinity flashlight source and virtual light",Host.Log.ToString());
    // The stock Pro-flashlight item sits first in the list; its prefab is checked further down to
    // make sure it stays untouched.
    var stock=round.allItemsList.itemsList[0].spawnPrefab;
    Assert.Contains(Content.SourceItem,Host.Terminal.buyableItemsList);
    // The source is the bought item; the virtual light is the temporary one, worth 0 and not
    // barred from the utility slot.
    foreach(var (item,temporary) in new[]{(Content.SourceItem,false),(Content.VirtualItem,true)}){
      Assert.Contains(item,round.allItemsList.itemsList);
      Assert.Equal(("无尽手电筒",temporary?0:500,false,!temporary),(item.itemName,item.creditsWorth,item.requiresBattery,item.disallowUtilitySlot));
      var prefab=item.spawnPrefab; var lamp=prefab.GetComponent<FlashlightItem>();
      // Each copy must keep exactly one FlashlightItem and one NetworkObject, even when inactive
      // children are counted.
      Assert.Same(item,lamp.itemProperties); Assert.Single(prefab.GetComponentsInChildren<FlashlightItem>(true)); Assert.Single(prefab.GetComponentsInChildren<NetworkObject>(true));
      // There is only one BoxCollider, 0.6 deep, and no other collider anywhere in the prefab.
      Assert.Equal(.6f,prefab.GetComponents<BoxCollider>().Single().size.z); Assert.Single(prefab.GetComponentsInChildren<Collider>(true));
      Assert.Equal(("FlashlightClick",false),(prefab.GetComponent<AudioSource>().clip.name,prefab.GetComponent<AudioSource>().playOnAwake));
      var scan=prefab.GetComponentsInChildren<ScanNodeProperties>(true).Single();
      Assert.Equal(("无尽手电筒",temporary?"无限电量 · 丢弃消失":"船内领取源"),(scan.headerText,scan.subText));
      // Both items get the boosted bulb: 500*14/13 is about 538.46, and 55*1.1 is 60.5; both are
      // compared to two decimals.
      Assert.Equal(500*14/13f,HD(lamp.flashlightBulb),2); Assert.Equal(55*1.1f,lamp.flashlightBulb.range,2);
    }
    var stockLamp=stock.GetComponent<FlashlightItem>();
    // The stock prefab must keep 500, 55 and its collider, so the factors went onto the copies
    // only.
    Assert.Equal((500f,55f),(HD(stockLamp.flashlightBulb),stockLamp.flashlightBulb.range)); Assert.NotNull(stock.GetComponent<BoxCollider>());
    // Renderers are checked after one frame has run, hidden ones included.
    var source=Host.Source(); Engine.Frame();
    Assert.All(source.GetComponentsInChildren<Renderer>(true),r=>Assert.Equal("WELVOTO_InfinityStars",r.sharedMaterial.name));
  }
  [Fact] public void WithoutAProFlashlightTheErrorIsLoggedAndTheNextRoundStartRetries(){
    if(Isolated.Elsewhere(this)) return;
    Host.Load();
    // The GameObject is made inactive first so that AddComponent does not wake StartOfRound before
    // allItemsList is set; SetActive(true) then wakes it with an empty list.
    var bare=new GameObject("EmptyRound"); bare.SetActive(false);
    var round=bare.AddComponent<StartOfRound>(); round.allItemsList=ScriptableObject.CreateInstance<AllItemsList>(); bare.SetActive(true);
    Assert.Contains("[Error  :无尽手电筒] Professional flashlight prefab not found",Host.Log.ToString());
    // Nothing is built or added when the stock item is missing.
    Assert.False(Content.Ready); Assert.Empty(round.allItemsList.itemsList);
    // Destroy runs OnDestroy and takes the empty round out of the object registry before a full
    // round loads.
    Object.Destroy(bare);
    var next=Ship.Load();
    // The retry happens when the next round starts, without loading the plug-in again.
    Assert.True(Content.Ready); Assert.Contains(Content.SourceItem,next.allItemsList.itemsList); Assert.Contains(Content.VirtualItem,next.allItemsList.itemsList);
  }
  [Fact] public void TheTerminalSellsTheSourceUnderItsNameAndAliases(){
    if(Isolated.Elsewhere(this)) return;
    Host.Start(); var terminal=Host.Terminal;
    // The store line carries the (Infinity) hint from InteractionHints.ShopText, at the configured
    // price of 500.
    Assert.Contains("\n* 无尽手电筒 (Infinity)  //  Price: $500\n",terminal.Submit("store"));
    // Each alias is denied after it is asked, so no order is placed and every alias must produce
    // the same prompt.
    var asked=new[]{"buy infinity","buy infinityflashlight","buy 无尽手电筒"}.Select(words=>{var text=terminal.Submit(words);terminal.Submit("deny");return text;}).ToList();
    Assert.All(asked,text=>Assert.Equal("购买无尽手电筒本体，数量：1。\n总价：$500。\n\n输入 CONFIRM 确认，DENY 取消。\n\n",text));
    terminal.Submit("buy infinity");
    // Only this confirmed order spends credits; the three denied ones cost nothing, and the
    // balance ends at 1000.
    Assert.StartsWith("已订购 1 个无尽手电筒本体。余额：$1000。",terminal.Submit("confirm"));
    Assert.Equal(1000,terminal.groupCredits);
    Assert.StartsWith("无尽手电筒\n\n拿起本体，按使用键领取",terminal.Submit("info infinity"));
    // A misspelled alias matches nothing and returns the terminal's first special node instead of
    // the buy prompt.
    Assert.Equal(terminal.terminalNodes.specialNodes[0].displayText,terminal.Submit("buy infinty"));
    // The order arrives as exactly one delivered item, the source.
    Assert.Same(Content.SourceItem,Ship.Deliver().Single().itemProperties);
  }
  [Fact] public void UsingTheHeldSourceGivesALitVirtualLightInTheToolSlotOnce(){
    if(Isolated.Elsewhere(this)) return;
    Host.Start(); var player=Host.Local;
    // Claim returns the granted virtual light, which must already be on and owned by the local
    // player.
    var light=Host.Claim();
    Assert.Same(Content.VirtualItem,light.itemProperties); Assert.True(light.isBeingUsed); Assert.True(light.IsOwner); Assert.Same(player,light.playerHeldBy);
    // The player still holds the source, and the light is a separate network object.
    Assert.Same(Content.SourceItem,player.currentlyHeldObjectServer.itemProperties); Assert.NotEqual(player.currentlyHeldObjectServer.NetworkObjectId,light.NetworkObjectId);
    // The spawn count is taken before a second use, so a duplicate grant would show up in it.
    int count=Host.Spawned.Count();
    // Run(1) is twenty frames of 0.05 s each.
    player.currentlyHeldObjectServer.UseItemOnClient(); Engine.Run(1);
    Assert.Contains("[tip] 工具栏已满: 工具栏已有“无尽手电筒”",Host.Log.ToString());
    // The tool slot still holds the first light, and nothing new was spawned.
    Assert.Same(light,player.ItemOnlySlot); Assert.Equal(count,Host.Spawned.Count());
  }
  [Fact] public void RequestsAreRefusedFarAwayOrWhenDead(){
    if(Isolated.Elsewhere(this)) return;
    Host.Start(); var player=Host.Local; var source=Host.Source();
    // With the source at x 3.3 the request is refused, and at 3.2 it is allowed once the player
    // lives; the two values bracket the 3.25 limit that RuleTests pins for LeaseLedger.
    source.transform.position=new Vector3(3.3f,0,0); Service.Request(source); Engine.Run(1);
    Assert.Empty(Host.Virtual);
    // A dead player is refused even when in range.
    source.transform.position=new Vector3(3.2f,0,0); player.KillPlayer(); Service.Request(source); Engine.Run(1);
    Assert.Empty(Host.Virtual);
    // Clearing isPlayerDead is enough for the grant to go into the tool slot.
    player.isPlayerDead=false; Service.Request(source); Engine.Run(1);
    Assert.Same(Host.Virtual.Single(),player.ItemOnlySlot);
  }
  [Fact] public void ARepeatedRequestKeepsAFreshUnheldGrantReplacesAnOlderOneAndAnUnheldGrantGoesAfter10s(){
    if(Isolated.Elsewhere(this)) return;
    Host.Start(); var player=Host.Local; var source=Host.Source();
    // While the grab-animation flag is set, the grant is not taken into the slot and stays unheld.
    player.isGrabbingObjectAnimation=true;
    Service.Request(source); Engine.Frame(); var first=Host.Virtual.Single();
    // About 5 s later, the first grant still counts as fresh and is kept rather than replaced.
    Engine.Run(5); Service.Request(source); Engine.Frame();
    Assert.Same(first,Host.Virtual.Single());
    // About 9 s after the first grant, a new request replaces it: the first is destroyed and a
    // second is spawned.
    Engine.Run(4); Service.Request(source); Engine.Run(.5f);
    var second=Host.Virtual.Single(); Assert.NotSame(first,second); Assert.False(first);
    // The second grant is about 9.5 s old and still alive; by about 11 s it has gone, past the 10
    // s limit for an unheld grant.
    Engine.Run(9); Assert.True(second);
    Engine.Run(1.5f); Assert.Empty(Host.Virtual);
    // With the flag cleared, a new grant lands in the tool slot.
    player.isGrabbingObjectAnimation=false; Service.Request(source); Engine.Run(1);
    Assert.Same(Host.Virtual.Single(),player.ItemOnlySlot);
  }
  [Fact] public void TheVirtualLightsBatteryStaysFull(){
    if(Isolated.Elsewhere(this)) return;
    Host.Start(); var light=Host.Claim();
    // The charge is drained by hand and two minutes of frames run; the light must refill it to 1
    // and never go empty or switch off.
    light.insertedBattery.charge=.3f; Engine.Run(120);
    Assert.Equal((1f,false,true),(light.insertedBattery.charge,light.insertedBattery.empty,light.isBeingUsed));
  }
  [Fact] public void AVirtualLightVanishesWhenDroppedOnDeathOrWhenItsHolderLeaves(){
    if(Isolated.Elsewhere(this)) return;
    Host.Start(); var player=Host.Local;
    var dropped=Host.Claim(); ulong id=dropped.NetworkObjectId;
    // Discarding after SwitchToItemSlot(50) drops the virtual light, which must be destroyed,
    // leave the tool slot and be despawned under its id.
    player.SwitchToItemSlot(50); player.DiscardHeldObject(); Engine.Run(1);
    Assert.False(dropped); Assert.Null(player.ItemOnlySlot); Assert.DoesNotContain(id,NetworkManager.Singleton.SpawnManager.SpawnedObjects.Keys);
    player.SwitchToItemSlot(0); var left=Host.Claim();
    // Losing player control counts as the holder leaving.
    player.isPlayerControlled=false; Engine.Run(1);
    Assert.False(left); Assert.Null(player.ItemOnlySlot);
    player.isPlayerControlled=true; var dead=Host.Claim();
    // Death also removes the light, and no virtual light is left anywhere.
    Assert.NotNull(dead); player.KillPlayer(); Engine.Run(1);
    Assert.False(dead); Assert.Empty(Host.Virtual);
  }
  [Fact] public void AReleaseFromAClientWithoutTheLeaseIsIgnored(){
    if(Isolated.Elsewhere(this)) return;
    Host.Start(); var light=Host.Claim(); var messages=NetworkManager.Singleton.CustomMessagingManager;
    // Builds the release message as the network would carry it, the 8-byte NetworkObjectId, and
    // receives it as if from the given client. Then it runs a second of frames. The using
    // statement disposes the writer, which holds Allocator.Temp native memory.
    void Release(ulong client){ using var w=new FastBufferWriter(8,Allocator.Temp); w.WriteValueSafe(light.NetworkObjectId); messages.Receive(client,"welvoto.infinity.release.v1",w); Engine.Run(1); }
    // Client 1 holds no lease on this light, so nothing changes.
    Release(1); Assert.Same(light,Host.Local.ItemOnlySlot);
    // Client 0 holds the lease, so the light goes, the slot clears, and exactly one clear message
    // is sent to the others.
    Release(0); Assert.False(light); Assert.Null(Host.Local.ItemOnlySlot); Assert.Equal(1,messages.SentToOthers["welvoto.infinity.clear.v1"]);
  }
  [Fact] public void OnlyTheIntendedOwnerMayGrabTheVirtualLight(){
    if(Isolated.Elsewhere(this)) return;
    // allPlayerScripts[1] plays a second client; the ownership check at the end shows it as client
    // id 1.
    var round=Host.Start(); var (player,other)=(Host.Local,round.allPlayerScripts[1]);
    // The grab flag keeps the grant unheld, so another player can try to take it.
    player.isGrabbingObjectAnimation=true; Service.Request(Host.Source()); Engine.Frame();
    var light=Host.Virtual.Single();
    // A grab by anyone but the intended owner is refused: nobody holds the light, and the other
    // player's slots stay empty.
    other.GrabObjectServerRpc(new NetworkObjectReference(light.NetworkObject));
    Assert.Null(light.playerHeldBy); Assert.Null(other.ItemOnlySlot); Assert.All(other.ItemSlots,Assert.Null);
    // The same grab on the stock flashlight works, so only the virtual light is guarded.
    var stock=Stock; other.GrabObjectServerRpc(new NetworkObjectReference(stock.NetworkObject));
    Assert.Same(other,stock.playerHeldBy); Assert.Equal(1ul,stock.NetworkObject.OwnerClientId);
  }
  [Fact] public void TheHelmetLightIsBoostedOnlyWhileTheVirtualLightShinesFromTheToolSlot(){
    if(Isolated.Elsewhere(this)) return;
    Host.Start(); var player=Host.Local; var helmet=player.allHelmetLights[0];
    // After a frame, a boosted helmet must show an HDRP intensity of 400*14/13, about 430.77, and
    // a range of 44 (40*1.1). Otherwise it shows the native 400 and 40. Light.intensity stays 1
    // either way.
    void Boosted(bool on){ Engine.Frame(); Assert.Equal(on?400*14/13f:400,HD(helmet),2); Assert.Equal(on?44:40,helmet.range,2); Assert.Equal(1,helmet.intensity); }
    // Three claims in a row check that the boost returns each time; the first two end by switching
    // to slot 50 and discarding, and both steps must drop the boost.
    for(int claim=0;claim<3;claim++){
      player.SwitchToItemSlot(0); Host.Claim(); Boosted(true);
      if(claim==2) break;
      player.SwitchToItemSlot(50); Boosted(false);
      player.DiscardHeldObject(); Boosted(false);
    }
    var tool=player.ItemOnlySlot;
    // Switching the virtual light off removes the boost and turns the helmet light off; using it
    // again brings the boost back.
    tool.UseItemOnClient(); Boosted(false); Assert.False(helmet.enabled);
    tool.UseItemOnClient(); Boosted(true);
    // Switching away from the tool slot and back toggles the boost with it.
    player.SwitchToItemSlot(50); Boosted(false); player.SwitchToItemSlot(0); Boosted(true);
    // A dead holder gets no boost.
    player.KillPlayer(); Boosted(false);
  }
  [Fact] public void ABoostFollowsAHelmetLightChangeAndAStockFlashlightStaysNative(){
    if(Isolated.Elsewhere(this)) return;
    Host.Start(); var player=Host.Local; var (pro,plain)=(player.allHelmetLights[0],player.allHelmetLights[1]);
    var stock=Stock; stock.transform.position=player.transform.position; player.BeginGrabObject();
    // A stock flashlight that is lit and then switched away from must leave the helmet light on,
    // at its native 400 and 40.
    stock.UseItemOnClient(); player.SwitchToItemSlot(1); Engine.Run(1);
    Assert.Equal((true,400f,40f),(pro.enabled,HD(pro),pro.range));
    player.SwitchToItemSlot(0); player.DiscardHeldObject(); stock.transform.position=new Vector3(-5,0,0); Host.Claim();
    // Changing to helmet light 1 moves the boost: the plain light gets 250*14/13, about 269.23,
    // and a range of 27.5 (25*1.1), while the pro light returns to 400 and 40.
    player.ChangeHelmetLight(1); Engine.Run(1);
    Assert.Equal((400f,40f),(HD(pro),pro.range)); Assert.Equal(250*14/13f,HD(plain),2); Assert.Equal(27.5f,plain.range,2);
    // Changing back makes the boost follow to helmet light 0.
    player.ChangeHelmetLight(0); Engine.Run(1);
    Assert.Equal((250f,25f),(HD(plain),plain.range)); Assert.Equal(400*14/13f,HD(pro),2); Assert.Equal(44,pro.range,2);
  }
  [Fact] public void TheShipSaveLeavesVirtualLightsOutAndKeepsEverythingElse(){
    if(Isolated.Elsewhere(this)) return;
    var round=Host.Start(); Host.Claim();
    GameNetworkManager.Instance.SaveItemsInShip();
    // The save data holds indexes into allItemsList; mapped back, they must be the stock
    // flashlight and the source only, with the claimed virtual light left out.
    Assert.Equal(new[]{round.allItemsList.itemsList[0],Content.SourceItem},GameNetworkManager.Instance.shipItemSaveData.Select(i=>round.allItemsList.itemsList[i]));
  }
  [Fact] public void DawnLib0927GivesDistinctKeysAndItsSaveLeavesTheVirtualLightOut(){
    if(Isolated.Elsewhere(this)) return;
    // The DawnLib assembly is loaded from the plugins folder under the test's base directory
    // before the round starts.
    Host.Start(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory,"plugins","com.github.teamxiaolan.dawnlib.dll")));
    Host.Claim(); GameNetworkManager.Instance.SaveItemsInShip();
    var log=Host.Log.ToString();
    // The two items need distinct keys with no duplicate warning, and the saved list names only
    // the stock flashlight and the source.
    Assert.Contains("DawnLib 0.9.27 support: distinct stable item keys",log); Assert.DoesNotContain("Duplicate",log);
    Assert.Contains("Item key items:infinity_source frozen",log); Assert.Contains("Item key items:infinity_virtual frozen",log);
    Assert.Contains("Saved items: items:pro_flashlight, items:infinity_source\n",log);
  }
  [Fact] public void AnyOtherDawnLibVersionLeavesTheModuleOff(){
    if(Isolated.Elsewhere(this)) return;
    // An in-memory assembly with DawnLib's name but version 0.9.28, holding only an empty
    // Dawn.DawnItemInfo type.
    var name=new AssemblyName("com.github.teamxiaolan.dawnlib"){Version=new Version(0,9,28,0)};
    var other=AssemblyBuilder.DefineDynamicAssembly(name,AssemblyBuilderAccess.Run);
    other.DefineDynamicModule(name.Name).DefineType("Dawn.DawnItemInfo",TypeAttributes.Public).CreateType();
    // The handler returns null for every other name, so those loads go on as usual.
    AppDomain.CurrentDomain.AssemblyResolve+=(_,e)=>new AssemblyName(e.Name).Name==name.Name?other:null;
    Host.Start();
    Assert.Contains("[Error  :无尽手电筒] Infinity preview only supports DawnLib 0.9.27",Host.Log.ToString());
    // With the version refused, the plug-in must back out fully: no WELVOTO_ objects, no patches
    // of its own and no items ready.
    Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(),g=>g.name.StartsWith("WELVOTO_"));
    Assert.DoesNotContain(Harmony.GetAllPatchedMethods(),m=>Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
    Assert.False(Content.Ready);
  }
}
