/*
 * Sets up the mod at load: it binds the price and lighting multipliers and migrates old default
 * lighting values once. It then checks for DawnLib, and only after that prepares prefabs and
 * applies this assembly's Harmony patches. When DawnLib is loaded, only version 0.9.27 is
 * accepted. Its item freezing is transpiled so the two flashlight items get fixed key names
 * instead of their shared display name, and its save routine is transpiled by
 * Patches.ExcludeVirtualFromSave.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Reflection.Emit; using BepInEx; using BepInEx.Configuration; using BepInEx.Logging; using HarmonyLib; using LethalLib.Modules; using UnityEngine;
namespace WELVOTO.InfinityLight {
// Keep source and ephemeral receiver identities distinct, and keep the temporary receiver out of Dawn's save-scan type set.
public static class DawnCompatibility {
  public const string SourceKey="infinityflashlight:infinity_source", VirtualKey="infinityflashlight:infinity_virtual";
  public static bool Install(Harmony harmony) {
    var dawnItem=System.Type.GetType("Dawn.DawnItemInfo, com.github.teamxiaolan.dawnlib",false);
    // Without DawnLib there is nothing to adjust, so setup continues.
    if(dawnItem==null) return true;
    // The comparison is exact, including a revision of 0.
    if(dawnItem.Assembly.GetName().Version!=new Version(0,9,27,0)) { Plugin.Log.LogError("Infinity preview only supports DawnLib 0.9.27. Leaving the flashlight module disabled for an unverified save backend."); return false; }
    // Failures from either Patch call, including StableKeyNames throwing, reach the catch, which
    // removes every patch of this Harmony instance and returns false.
    try {
      var assembly=dawnItem.Assembly;
      var freeze=AccessTools.DeclaredMethod(assembly.GetType("Dawn.ItemRegistrationHandler",true),"FreezeItemContent");
      var saveAll=AccessTools.DeclaredMethod(assembly.GetType("Dawn.Internal.ItemSaveDataHandler",true),"SaveAllItems");
      if(freeze==null||saveAll==null) throw new MissingMethodException("Dawn item/save interface changed");
      harmony.Patch(freeze,transpiler:new HarmonyMethod(typeof(DawnCompatibility),nameof(StableKeyNames)));
      harmony.Patch(saveAll,transpiler:new HarmonyMethod(typeof(Patches),nameof(Patches.ExcludeVirtualFromSave)));
      Plugin.Log.LogInfo("DawnLib 0.9.27 support: distinct stable item keys and virtual-item save exclusion enabled."); return true;
    } catch(Exception ex) { harmony.UnpatchSelf(); Plugin.Log.LogError("Dawn save compatibility could not be installed; flashlight module disabled. "+ex); return false; }
  }
  /// <summary>
  /// Example: an item whose prefab has a virtual LightMarker yields infinity_virtual, while an item
  /// without a marker keeps its itemName as the key.
  /// </summary>
  static string KeyName(Item item) => item.spawnPrefab!=null && item.spawnPrefab.GetComponent<LightMarker>() is {} marker
      ? (marker.IsVirtual ? "infinity_virtual" : "infinity_source") : item.itemName;
  // Exactly four call sites in the item-key member: Item.itemName becomes an exact derived key.
  static IEnumerable<CodeInstruction> StableKeyNames(IEnumerable<CodeInstruction> source) {
    var code=source.ToList(); int replaced=0;
    for(int i=0;i<code.Count;i++) {
      if(!(code[i].opcode==OpCodes.Ldfld && code[i].operand is FieldInfo field && field.DeclaringType==typeof(Item) && field.Name=="itemName")) continue;
      bool isDawnKey=false;
      // Looks at most two instructions ahead, clamped at the list end; an itemName load feeding
      // anything else is left alone.
      for(int j=i+1;j<=Math.Min(i+2,code.Count-1);j++) if(code[j].operand is MethodInfo m && m.DeclaringType.FullName.StartsWith("Dawn.NamespacedKey",StringComparison.Ordinal) && (m.Name=="From"||m.Name=="NormalizeStringForNamespacedKey")) isDawnKey=true;
      if(!isDawnKey) continue;
      // ldfld pops the Item and pushes a string, and the static KeyName(Item) call does the same,
      // so the stack stays balanced.
      code[i].opcode=OpCodes.Call; code[i].operand=AccessTools.Method(typeof(DawnCompatibility),nameof(KeyName)); replaced++;
    }
    // Any count other than four throws, which Install turns into a disabled module.
    if(replaced!=4) throw new MissingMethodException("Dawn 0.9.27 key derivation layout changed");
    return code;
  }
}

[BepInPlugin(Guid,"无尽手电筒","0.1.5")]
[BepInDependency("evaisa.lethallib")][BepInDependency("com.github.teamxiaolan.dawnlib",BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin {
  public const string Guid="welvoto.infinityflashlight"; internal static ManualLogSource Log; internal static ConfigEntry<int> Price; internal static ConfigEntry<float> Brightness,BeamRange;
  void Awake(){
    Log=Logger;
    Price=Config.Bind("商店","本体价格",500,new ConfigDescription("船内无尽手电本体售价。",new AcceptableValueRange<int>(1,10000)));
    // The default 14/13 is about 1.077, and BepInEx bounds the value to 1–6.
    Brightness=Config.Bind("照明","亮度倍率",14f/13f,new ConfigDescription("相对于原版专业手电的亮度；手持和工具槽照明均生效。",new AcceptableValueRange<float>(1f,6f)));
    BeamRange=Config.Bind("照明","距离倍率",1.1f,new ConfigDescription("相对于原版专业手电的照明距离。",new AcceptableValueRange<float>(1f,2f)));
    var lightingVersion=Config.Bind("照明","参数版本",0,"用于一次性更新旧版默认照明参数。无需手动修改。");
    if(lightingVersion.Value<1){
      // Apply only the old preview's stock constructor defaults, never a user's deliberately chosen value.
      if(Mathf.Approximately(Brightness.Value,2.5f)) Brightness.Value=14f/13f;
      if(Mathf.Approximately(BeamRange.Value,1.35f)) BeamRange.Value=1.1f;
      // Setting the version to 1 and saving makes the migration run once per config file.
      lightingVersion.Value=1; Config.Save();
    }
    var harmony=new Harmony(Guid);
    // A false result returns before any prefab or patch exists, so the mod stays inert.
    if(!DawnCompatibility.Install(harmony)) return;
    Content.PreparePrefabs(); // Before Dawn freezes and indexes registered network prefabs.
    harmony.PatchAll(typeof(Plugin).Assembly);
  }
}
}
