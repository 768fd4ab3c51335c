// The host's part: loads the plug-ins as BepInEx does and the ship scene as the game does, then carries out the commands read from standard input.
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Reflection;
using BepInEx.Bootstrap; using GameNetcodeStuff; using Unity.Netcode; using UnityEngine; using UnityEngine.Rendering.HighDefinition;

// Loads the two plug-in assemblies through Chainloader, plus the one in the plugins folder when
// --dawn is given. It then builds the ship scene with Ship.Load and calls Engine.Frame once before
// any command. Next it reads standard input line by line until the input ends, echoes each line
// and dispatches on its first word. The targets are player 0, player 1, the terminal or the table
// of spawned objects, all fetched once at start. Each command prints its result at once, since the
// grab, save and terminal calls it makes finish synchronously.
var plugins=new List<Assembly>{typeof(LethalLib.Plugin).Assembly,typeof(WELVOTO.InfinityLight.Plugin).Assembly};
// LoadFrom looks beside the executable, so a missing DLL throws here before any plug-in is loaded.
if(args.Contains("--dawn")) plugins.Add(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory,"plugins","com.github.teamxiaolan.dawnlib.dll")));
// Plug-ins load after their dependencies; the order of this list only decides between plug-ins
// that are ready at the same time.
Chainloader.Load(plugins.ToArray());
var round=Ship.Load(); Engine.Frame();
var (player,other)=(round.allPlayerScripts[0],round.allPlayerScripts[1]);
var terminal=UnityEngine.Object.FindObjectsByType<Terminal>(FindObjectsSortMode.None)[0];
// This is the live dictionary, so items delivered later show up in it without fetching it again.
var spawned=NetworkManager.Singleton.SpawnManager.SpawnedObjects;
string Name(GrabbableObject item)=>item==null?"-":$"#{item.NetworkObjectId} {item.itemProperties.itemName}";
// Ship.Lamp sets Light.intensity to 1 and keeps the real figure on HDAdditionalLightData, so a
// fresh bulb prints 500/55 rather than 1/55.
string Beam(Light light)=>$"{(light.GetComponent<HDAdditionalLightData>() is {} hd?hd.intensity:light.intensity):0.##}/{light.range:0.##}";
Console.WriteLine($"Ship loaded; terminal credits ${terminal.groupCredits}. Commands: terminal WORDS, deliver, grab, use, slot N, drop, die, other grab ID, wait S, save, status");
for(string line;(line=Console.ReadLine())!=null;){
  // The split keeps everything after the first word in rest, so "terminal buy pro-flashlight 3"
  // gives command "terminal" and rest "buy pro-flashlight 3"; a blank line is skipped without a
  // frame.
  var words=line.Trim().Split(' ',2,StringSplitOptions.RemoveEmptyEntries); if(words.Length==0) continue;
  string rest=words.Length>1?words[1]:""; Console.WriteLine("> "+line.Trim());
  switch(words[0]){
    case "terminal": Console.Write(terminal.Submit(rest)); break;
    case "deliver": foreach(var item in Ship.Deliver()) Console.WriteLine("landed "+Name(item)); break;
    case "grab": player.BeginGrabObject(); Console.WriteLine("in hand: "+Name(player.currentlyHeldObjectServer)); break;
    case "use": if(player.currentlyHeldObjectServer is {} used){used.UseItemOnClient();Console.WriteLine($"used {Name(used)}");} else Console.WriteLine("nothing in hand"); break;
    case "slot": player.SwitchToItemSlot(int.Parse(rest)); Console.WriteLine("in hand: "+Name(player.currentlyHeldObjectServer)); break;
    // The name is printed before DiscardHeldObject clears the hand; printed afterwards it would
    // always be "-".
    case "drop": Console.WriteLine("dropped "+Name(player.currentlyHeldObjectServer)); player.DiscardHeldObject(); break;
    case "die": player.KillPlayer(); Console.WriteLine("player 0 died"); break;
    // Only the exact form "grab ID", with ID a spawned network id, matches; anything else falls
    // through to "unknown command".
    case "other" when rest.Split(' ') is ["grab",var id]&&ulong.TryParse(id,out ulong objectId)&&spawned.TryGetValue(objectId,out var target):
      // Calling the server RPC directly skips BeginGrabObject's reach and slot search, so player
      // 1, standing 4 m away, can still take an item; whether it worked is read back from
      // playerHeldBy.
      other.GrabObjectServerRpc(new NetworkObjectReference(target));
      Console.WriteLine(target.GetComponent<GrabbableObject>().playerHeldBy==other?$"player 1 grabbed #{objectId}":$"player 1 was refused #{objectId}"); break;
    // Invariant culture makes "0.5" parse the same in every locale.
    case "wait": Engine.Run(float.Parse(rest,CultureInfo.InvariantCulture)); Console.WriteLine($"waited {rest} s"); break;
    case "save":
      GameNetworkManager.Instance.SaveItemsInShip();
      // Each saved value is an index into allItemsList, which here holds only the pro-flashlight.
      Console.WriteLine("saved: "+string.Join(", ",GameNetworkManager.Instance.shipItemSaveData.Select(i=>round.allItemsList.itemsList[i].itemName))); break;
    case "status":
      Console.WriteLine($"slots: {string.Join(" | ",player.ItemSlots.Select(Name))}; tool slot: {Name(player.ItemOnlySlot)}; in hand: {Name(player.currentlyHeldObjectServer)}; dead: {player.isPlayerDead}");
      // Charge starts at 1 and drains by deltaTime/batteryUsage while lit, so with batteryUsage
      // 300 a lit light runs for 300 s.
      if(player.ItemOnlySlot is FlashlightItem tool) Console.WriteLine($"tool-slot light: on {tool.isBeingUsed}, charge {tool.insertedBattery?.charge}");
      Console.WriteLine($"helmet light {player.helmetLight.name}: enabled {player.helmetLight.enabled}, intensity/range {Beam(player.helmetLight)}");
      // The players hold network ids 1 and 2 and are skipped here, so the first flashlight is #3
      // and delivered ones continue from #4.
      foreach(var (id,networked) in spawned) if(networked.GetComponent<GrabbableObject>() is {} item)
        Console.WriteLine($"  #{id} {item.itemProperties.itemName} ({networked.name}) at {Vector3.Distance(item.transform.position,player.transform.position):0.##} m"+
          (item is FlashlightItem f?$", bulb {Beam(f.flashlightBulb)}":"")+(item.playerHeldBy is {} holder?$", held by player {holder.actualClientId}":""));
      break;
    default: Console.WriteLine("unknown command"); break;
  }
  // wait is the only command not followed by this extra frame, even an unknown command gets one.
  if(words[0]!="wait") Engine.Frame();
}
