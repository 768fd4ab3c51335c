// Stand-in for the game's own classes (round, network game manager, terminal, HUD, items, flashlights, players) and for the ship scene that the game would load.
using System; using System.Collections.Generic; using System.Linq; using System.Runtime.CompilerServices; using GameNetcodeStuff; using Unity.Netcode; using UnityEngine; using UnityEngine.Rendering.HighDefinition; using Object=UnityEngine.Object;

public class Item : ScriptableObject {
  public string itemName; public GameObject spawnPrefab; public int creditsWorth; public float batteryUsage=300;
  public bool isScrap,requiresBattery,twoHanded,disallowUtilitySlot,canBeGrabbedBeforeGameStart; public string[] toolTips;
}
public class AllItemsList : ScriptableObject { public List<Item> itemsList=new(); }
[Serializable] public class Battery { public bool empty; public float charge; public Battery(bool isEmpty,float newCharge){empty=isEmpty;charge=newCharge;} }
public class ScanNodeProperties : MonoBehaviour { public string headerText,subText; }
public class StartOfRound : NetworkBehaviour {
  public static StartOfRound Instance; public AllItemsList allItemsList; public PlayerControllerB[] allPlayerScripts;
  void Awake(){Instance=this;}
}
public class GameNetworkManager : MonoBehaviour {
  public static GameNetworkManager Instance; public PlayerControllerB localPlayerController;
  /// <summary>What the last save wrote: each ship item as its index in the round's item list.</summary>
  public readonly List<int> shipItemSaveData=new();
  void Awake(){Instance=this;}
  void Start(){}
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SaveItemsInShip(){
    // Only fills shipItemSaveData in memory, with the index of every spawned item anywhere in the
    // scene, or -1 for one missing from allItemsList; the game's method writes the ship's items to
    // its save file.
    GrabbableObject[] items=FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
    shipItemSaveData.Clear();
    foreach(var item in items) if(item.NetworkObject.IsSpawned) shipItemSaveData.Add(StartOfRound.Instance.allItemsList.itemsList.IndexOf(item.itemProperties));
  }
}
public class HUDManager : MonoBehaviour {
  public static HUDManager Instance; void Awake(){Instance=this;}
  /// <summary>
  /// Only prints the header and body, ignoring isWarning, useSave and prefsKey; the game shows the
  /// tip on its HUD.
  /// </summary>
  public void DisplayTip(string headerText,string bodyText,bool isWarning=false,bool useSave=false,string prefsKey="LC_Tip1")=>Console.WriteLine($"[tip] {headerText}: {bodyText}");
}
public class TerminalKeyword : ScriptableObject { public string word; public bool isVerb; public CompatibleNoun[] compatibleNouns=Array.Empty<CompatibleNoun>(); public TerminalNode specialKeywordResult; }
public class CompatibleNoun { public TerminalKeyword noun; public TerminalNode result; public CompatibleNoun(TerminalKeyword noun,TerminalNode result){this.noun=noun;this.result=result;} }
public class TerminalNode : ScriptableObject {
  public string displayText; public bool clearPreviousText,isConfirmationNode,overrideOptions; public int maxCharactersToType,buyItemIndex=-1,itemCost;
  public CompatibleNoun[] terminalOptions=Array.Empty<CompatibleNoun>();
}
/// <summary>specialNodes[0]: the answer to an unknown word.</summary>
public class TerminalNodesList : ScriptableObject { public TerminalKeyword[] allKeywords; public List<TerminalNode> specialNodes=new(); }
public class Terminal : NetworkBehaviour {
  public TerminalNodesList terminalNodes; public Item[] buyableItemsList; public int groupCredits; public readonly List<int> orderedItemsFromTerminal=new();
  TerminalNode currentNode; int playerDefinedAmount=1;
  void Awake(){}
  /// <summary>One line typed and submitted; returns the screen's new text.</summary>
  public string Submit(string sentence){
    string[] words=sentence.ToLowerInvariant().Split(' ',StringSplitOptions.RemoveEmptyEntries);
    TerminalNode node=null;
    if(words.Length>0&&currentNode!=null&&currentNode.overrideOptions) node=currentNode.terminalOptions.FirstOrDefault(o=>o.noun.word==words[0])?.result;
    TerminalKeyword first=words.Length==0?null:terminalNodes.allKeywords.FirstOrDefault(k=>k!=null&&k.word==words[0]);
    if(node==null&&first!=null&&first.isVerb&&words.Length>1){
      node=first.compatibleNouns.FirstOrDefault(n=>n.noun.word==words[1])?.result;
      playerDefinedAmount=words.Length>2&&int.TryParse(words[2],out int amount)?Math.Clamp(amount,1,10):1;
    } else if(node==null&&first!=null) node=first.specialKeywordResult;
    node??=terminalNodes.specialNodes[0];
    // Takes the credits without checking that they suffice, so groupCredits can go below zero; the
    // game's terminal refuses an order the group cannot afford.
    if(node.buyItemIndex>=0&&!node.isConfirmationNode){ groupCredits-=node.itemCost*playerDefinedAmount; orderedItemsFromTerminal.AddRange(Enumerable.Repeat(node.buyItemIndex,playerDefinedAmount)); }
    currentNode=node;
    return TextPostProcess(node.displayText,node);
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  string TextPostProcess(string modifiedDisplayText,TerminalNode node){
    // Only these four tokens are filled in; the game's text processing replaces many more.
    string store=string.Join("\n",buyableItemsList.Select(i=>$"* {i.itemName}  //  Price: ${i.creditsWorth}"));
    return modifiedDisplayText.Replace("[buyableItemsList]",store).Replace("[variableAmount]",playerDefinedAmount.ToString())
      .Replace("[totalCost]","$"+node.itemCost*playerDefinedAmount).Replace("[playerCredits]","$"+groupCredits);
  }
}
public class GrabbableObject : NetworkBehaviour {
  public Item itemProperties; public Battery insertedBattery; public PlayerControllerB playerHeldBy;
  public bool grabbable=true,isHeld,isPocketed,isBeingUsed;
  public void EnableItemMeshes(bool enable){ foreach(var r in GetComponentsInChildren<Renderer>(true)) r.enabled=enable; }
  public void UseItemOnClient(bool buttonDown=true){
    if(itemProperties.requiresBattery&&(insertedBattery==null||insertedBattery.empty)) return;
    ItemActivate(!isBeingUsed,buttonDown);
  }
  public virtual void ItemActivate(bool used,bool buttonDown=true){isBeingUsed=used;}
  public virtual void EquipItem(){EnableItemMeshes(true);}
  public virtual void PocketItem(){isPocketed=true;EnableItemMeshes(false);}
  public virtual void DiscardItem(){playerHeldBy=null;isHeld=false;isPocketed=false;EnableItemMeshes(true);}
  public virtual void UseUpBatteries(){isBeingUsed=false;}
  void Update(){
    if(!isBeingUsed||!itemProperties.requiresBattery||insertedBattery==null||insertedBattery.empty) return;
    insertedBattery.charge-=Time.deltaTime/itemProperties.batteryUsage;
    if(insertedBattery.charge<=0){insertedBattery.charge=0;insertedBattery.empty=true;UseUpBatteries();}
  }
  /// <summary>
  /// Copies only the holder's position; in the game a held item follows the holder's hand,
  /// including its rotation and the item's offsets.
  /// </summary>
  void LateUpdate(){ if(playerHeldBy!=null) transform.position=playerHeldBy.transform.position; }
}
public class FlashlightItem : GrabbableObject {
  public Light flashlightBulb,flashlightBulbGlow; public int flashlightTypeID;
  bool InHand=>playerHeldBy!=null&&playerHeldBy.currentlyHeldObjectServer==this;
  [MethodImpl(MethodImplOptions.NoInlining)] public override void ItemActivate(bool used,bool buttonDown=true){SwitchFlashlight(used);}
  /// <summary>Lit in hand or lying: the bulb; pocketed or in the tool slot: the holder's helmet light.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SwitchFlashlight(bool on){
    isBeingUsed=on; Bulb(on&&(playerHeldBy==null||InHand));
    if(playerHeldBy==null||InHand) return;
    if(on) playerHeldBy.pocketedFlashlight=this; else if(playerHeldBy.pocketedFlashlight==this) playerHeldBy.pocketedFlashlight=null;
    playerHeldBy.ChangeHelmetLight(flashlightTypeID,on);
  }
  void Bulb(bool on){flashlightBulb.enabled=on;flashlightBulbGlow.enabled=on;}
  /// <summary>Switches the holder's helmet light off where this flashlight drives it.</summary>
  void LeaveHelmet(){ if(playerHeldBy!=null&&playerHeldBy.pocketedFlashlight==this){playerHeldBy.pocketedFlashlight=null;playerHeldBy.helmetLight.enabled=false;} }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public override void PocketItem(){ base.PocketItem(); if(isBeingUsed) SwitchFlashlight(true); }
  public override void EquipItem(){
    base.EquipItem(); LeaveHelmet(); Bulb(isBeingUsed);
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public override void DiscardItem(){
    LeaveHelmet(); base.DiscardItem(); Bulb(isBeingUsed);
  }
  public override void UseUpBatteries(){SwitchFlashlight(false);}
}
namespace GameNetcodeStuff {
public class PlayerControllerB : NetworkBehaviour {
  public ulong actualClientId; public bool isPlayerControlled=true,isPlayerDead,isHoldingObject,twoHanded,isGrabbingObjectAnimation;
  public GrabbableObject[] ItemSlots=new GrabbableObject[4]; public GrabbableObject ItemOnlySlot,currentlyHeldObjectServer,pocketedFlashlight;
  public Light helmetLight; public Light[] allHelmetLights; public int currentItemSlot; public float grabDistance=3f;
  GrabbableObject currentlyGrabbingObject;
  /// <summary>The interact key: picks the nearest free item in reach, then asks the server for it.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void BeginGrabObject(){
    // Picks the nearest free spawned item within grabDistance of the player's position, whichever
    // way the player faces; the game instead casts a ray from the player's camera, so there an
    // item must be in view.
    currentlyGrabbingObject=FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).Where(i=>i.grabbable&&!i.isHeld&&i.NetworkObject.IsSpawned)
      .OrderBy(i=>Vector3.Distance(i.transform.position,transform.position)).FirstOrDefault(i=>Vector3.Distance(i.transform.position,transform.position)<=grabDistance);
    if(currentlyGrabbingObject==null||!IsOwner||isPlayerDead||isGrabbingObjectAnimation) return;
    if(FirstEmptyItemSlot(currentlyGrabbingObject)<0){currentlyGrabbingObject=null;return;}
    isGrabbingObjectAnimation=true;
    GrabObjectServerRpc(new NetworkObjectReference(currentlyGrabbingObject.NetworkObject));
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public int FirstEmptyItemSlot(GrabbableObject itemToGrab)=>currentItemSlot<ItemSlots.Length&&ItemSlots[currentItemSlot]==null?currentItemSlot:Array.FindIndex(ItemSlots,s=>s==null);
  /// <summary>Runs on the server: validates the grab and gives the grabber ownership.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void GrabObjectServerRpc(NetworkObjectReference grabbedObject){
    // A plain call in this stub: the ClientRpc below runs at once on this one object before the
    // method returns. In Netcode, a ServerRpc becomes a message to the server, and its ClientRpc
    // then runs on every client.
    bool valid=grabbedObject.TryGet(out NetworkObject networked)&&!isPlayerDead&&networked.GetComponent<GrabbableObject>() is {grabbable:true};
    if(valid) networked.ChangeOwnership(actualClientId);
    GrabObjectClientRpc(valid,grabbedObject);
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void GrabObjectClientRpc(bool grabValidated,NetworkObjectReference grabbedObject){
    isGrabbingObjectAnimation=false; currentlyGrabbingObject=null;
    if(!grabValidated||!grabbedObject.TryGet(out NetworkObject networked)) return;
    var item=networked.GetComponent<GrabbableObject>(); int slot=FirstEmptyItemSlot(item);
    if(slot<0) return;
    item.playerHeldBy=this; item.isHeld=true;
    if(slot==50){ItemOnlySlot=item;item.PocketItem();} else SwitchToItemSlot(slot,item);
  }
  /// <summary>Slots 0 to 3, or 50 for the tool slot: the item there goes into the hand, the one in hand into its pocket.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SwitchToItemSlot(int slot,GrabbableObject fillSlotWithItem=null){
    if(fillSlotWithItem!=null) ItemSlots[slot]=fillSlotWithItem;
    var (previous,next)=(currentlyHeldObjectServer,slot==50?ItemOnlySlot:ItemSlots[slot]);
    currentItemSlot=slot; currentlyHeldObjectServer=next; isHoldingObject=next!=null;
    if(previous!=null&&previous!=next) previous.PocketItem();
    if(next!=null){next.isPocketed=false;next.EquipItem();}
  }
  public void DiscardHeldObject(){
    var item=currentlyHeldObjectServer; if(item==null) return;
    if(currentItemSlot==50) ItemOnlySlot=null; else ItemSlots[currentItemSlot]=null;
    currentlyHeldObjectServer=null; isHoldingObject=false; twoHanded=false;
    item.DiscardItem(); item.transform.position=transform.position;
  }
  public void KillPlayer(){
    // Only drops every item at the player's spot and clears the slots; the game's KillPlayer also
    // takes death details such as velocity and cause, and spawns a body.
    if(isPlayerDead) return; isPlayerDead=true;
    foreach(var item in ItemSlots.Append(ItemOnlySlot).Where(i=>i!=null).ToList()){item.DiscardItem();item.transform.position=transform.position;}
    Array.Clear(ItemSlots); ItemOnlySlot=currentlyHeldObjectServer=null; isHoldingObject=false;
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void ChangeHelmetLight(int lightNumber,bool enable=true){
    foreach(var l in allHelmetLights) l.enabled=false;
    helmetLight=allHelmetLights[lightNumber]; helmetLight.enabled=enable;
  }
}
}
/// <summary>
/// Builds the ship scene as the game would load it, and lands what the terminal ordered.
/// </summary>
public static class Ship {
  static GameObject prefabs;
  public static StartOfRound Load(int credits=1500){
    var network=new GameObject("NetworkManager").AddComponent<NetworkManager>(); network.StartHost(); network.Connect(1);
    var stock=ProFlashlight();
    var items=ScriptableObject.CreateInstance<AllItemsList>(); items.itemsList.Add(stock);
    new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
    new GameObject("HUDManager").AddComponent<HUDManager>();
    var players=new[]{Player(0,Vector3.zero),Player(1,new Vector3(4,0,0))};
    GameNetworkManager.Instance.localPlayerController=players[0];
    var round=Inactive<StartOfRound>("StartOfRound"); round.allItemsList=items; round.allPlayerScripts=players; round.gameObject.SetActive(true);
    var terminal=Inactive<Terminal>("Terminal"); terminal.groupCredits=credits; terminal.buyableItemsList=new[]{stock}; terminal.terminalNodes=Nodes(); terminal.gameObject.SetActive(true);
    Spawn(stock.spawnPrefab,new Vector3(-2,0,2));
    return round;
  }
  /// <summary>The dropship: every ordered item lands beside the local player.</summary>
  public static List<GrabbableObject> Deliver(){
    var terminal=Object.FindObjectsByType<Terminal>(FindObjectsSortMode.None)[0]; var at=GameNetworkManager.Instance.localPlayerController.transform.position;
    var landed=terminal.orderedItemsFromTerminal.Select((index,n)=>Spawn(terminal.buyableItemsList[index].spawnPrefab,at+new Vector3(1,0,n*.3f))).ToList();
    terminal.orderedItemsFromTerminal.Clear(); return landed;
  }
  static GrabbableObject Spawn(GameObject prefab,Vector3 at){var g=Object.Instantiate(prefab,at,Quaternion.identity);g.GetComponent<NetworkObject>().Spawn();return g.GetComponent<GrabbableObject>();}
  static T Inactive<T>(string name) where T:Component{var g=new GameObject(name);g.SetActive(false);return g.AddComponent<T>();}
  static GameObject Child(GameObject parent,string name){var g=new GameObject(name);g.transform.SetParent(parent.transform);return g;}
  static Light Lamp(GameObject parent,string name,float intensity,float range){
    var g=Child(parent,name); var light=g.AddComponent<Light>(); light.intensity=1; light.range=range; light.enabled=false;
    g.AddComponent<HDAdditionalLightData>().intensity=intensity; return light;
  }
  static Item ProFlashlight(){
    if(prefabs==null){prefabs=new GameObject("Prefabs");prefabs.SetActive(false);}
    var prefab=Child(prefabs,"ProFlashlightItem"); prefab.tag="PhysicsProp"; prefab.layer=6; prefab.transform.localScale=new Vector3(.5f,.5f,.5f);
    prefab.AddComponent<NetworkObject>(); prefab.AddComponent<MeshRenderer>();
    var sound=prefab.AddComponent<AudioSource>(); sound.clip=new AudioClip{name="FlashlightClick"}; sound.volume=.7f; sound.spatialBlend=1; sound.maxDistance=20;
    prefab.AddComponent<BoxCollider>().size=new Vector3(.2f,.2f,.6f);
    var item=ScriptableObject.CreateInstance<Item>(); item.name="ProFlashlight"; item.itemName="Pro-flashlight"; item.creditsWorth=25; item.requiresBattery=true; item.spawnPrefab=prefab;
    var lamp=prefab.AddComponent<FlashlightItem>(); lamp.itemProperties=item; lamp.insertedBattery=new Battery(false,1);
    lamp.flashlightBulb=Lamp(prefab,"Bulb",500,55); lamp.flashlightBulbGlow=Lamp(prefab,"BulbGlow",30,3);
    var scan=Child(prefab,"ScanNode").AddComponent<ScanNodeProperties>(); scan.headerText="Pro-flashlight"; scan.subText="Value: $25";
    return item;
  }
  static PlayerControllerB Player(ulong client,Vector3 at){
    var g=new GameObject("Player"+client); g.transform.position=at; g.AddComponent<NetworkObject>().SpawnWithOwnership(client);
    var player=g.AddComponent<PlayerControllerB>(); player.actualClientId=client;
    player.allHelmetLights=new[]{Lamp(g,"ProHelmetLight",400,40),Lamp(g,"HelmetLight",250,25)}; player.helmetLight=player.allHelmetLights[0];
    return player;
  }
  static TerminalNodesList Nodes(){
    TerminalKeyword Word(string word,bool verb=false){var k=ScriptableObject.CreateInstance<TerminalKeyword>();k.name=word;k.word=word;k.isVerb=verb;return k;}
    TerminalNode Node(string text,int index=-1,int cost=0){var n=ScriptableObject.CreateInstance<TerminalNode>();n.displayText=text;n.buyItemIndex=index;n.itemCost=cost;return n;}
    var (buy,info,confirm,deny,store,noun)=(Word("buy",true),Word("info",true),Word("confirm"),Word("deny"),Word("store"),Word("pro-flashlight"));
    store.specialKeywordResult=Node("Welcome to the Company store.\n[buyableItemsList]\n\n");
    var ask=Node("You have requested to order pro-flashlights. Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n",0,25);
    ask.isConfirmationNode=ask.overrideOptions=true;
    ask.terminalOptions=new[]{new CompatibleNoun(confirm,Node("Ordered [variableAmount] pro-flashlights. Your new balance is [playerCredits].\n\n",0,25)),new CompatibleNoun(deny,Node("Cancelled order.\n\n"))};
    buy.compatibleNouns=new[]{new CompatibleNoun(noun,ask)}; info.compatibleNouns=new[]{new CompatibleNoun(noun,Node("A brighter flashlight with a longer battery life.\n\n"))};
    var list=ScriptableObject.CreateInstance<TerminalNodesList>(); list.allKeywords=new[]{buy,info,confirm,deny,store,noun};
    list.specialNodes.Add(Node("[There was no action supplied with the word.]\n\n"));
    return list;
  }
}
