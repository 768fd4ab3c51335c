/*
 * Scales flashlight and helmet light output by the configured brightness and range multipliers,
 * always working from a snapshot of a light's own values. BeamSnapshot records a light's intensity
 * (or the HDRP intensity property when present) and its range, and Apply rescales from those
 * recorded numbers, so repeated Apply calls on one snapshot never compound. The switch and pocket
 * patches attach an InfinityHelmetBeam watcher to the holding player. Each frame, that watcher
 * boosts the helmet light while a live virtual lamp is in use and restores it otherwise.
 */
using UnityEngine; using GameNetcodeStuff; using HarmonyLib; using System.Reflection;
namespace WELVOTO.InfinityLight {
internal sealed class BeamSnapshot {
  readonly Light light; readonly Component hd; readonly PropertyInfo physicalIntensity;
  readonly float nativeIntensity, hdIntensity, nativeRange;
  /// <summary>
  /// Values are captured at construction, so Apply(1,1) later puts back exactly these. The HD value
  /// is read only if the component exposes a public instance intensity property.
  /// </summary>
  internal BeamSnapshot(Light value){light=value;nativeIntensity=value.intensity;nativeRange=value.range;
    hd=value.GetComponent("HDAdditionalLightData");
    if(hd!=null){physicalIntensity=hd.GetType().GetProperty("intensity",BindingFlags.Public|BindingFlags.Instance);
      if(physicalIntensity!=null)hdIntensity=(float)physicalIntensity.GetValue(hd,null);}}
  internal void Apply(float brightness,float distance){if(light==null)return;
    // Only one intensity is written, and the range line runs in both branches. Example: a native
    // range of 20 with distance 1.1 gives 22.
    if(hd!=null&&physicalIntensity!=null&&physicalIntensity.CanWrite)physicalIntensity.SetValue(hd,hdIntensity*brightness,null);
    else light.intensity=nativeIntensity*brightness;light.range=nativeRange*distance;}
}
internal static class BeamLighting {
  internal static bool IsInfinity(FlashlightItem lamp) => lamp != null && lamp.GetComponent<LightMarker>() is { IsVirtual:true } marker && !marker.Releasing;
  /// <summary>
  /// Excludes the shop source item, so the helmet lookup falls through to the next slot when the
  /// held object is the source.
  /// </summary>
  internal static bool IsLamp(FlashlightItem lamp) => lamp != null && lamp.isBeingUsed && !ReferenceEquals(lamp.itemProperties,Content.SourceItem);
  /// <summary>
  /// A new snapshot is taken on each call, so it scales whatever the bulb holds right now.
  /// </summary>
  internal static void Configure(FlashlightItem lamp){ if(lamp.flashlightBulb!=null) new BeamSnapshot(lamp.flashlightBulb).Apply(Plugin.Brightness.Value,Plugin.BeamRange.Value); }

  internal static void Watch(PlayerControllerB player){ if(player!=null&&player.GetComponent<InfinityHelmetBeam>()==null)player.gameObject.AddComponent<InfinityHelmetBeam>(); }
}

internal sealed class InfinityHelmetBeam : MonoBehaviour {
  PlayerControllerB player; Light observed;BeamSnapshot baseline;bool boosted;
  void Awake(){player=GetComponent<PlayerControllerB>();}
  internal void Restore(){ if(!boosted)return;baseline.Apply(1f,1f);boosted=false; }
  void LateUpdate(){
    if(player==null||player.helmetLight==null)return;
    // The old baseline still points at the previous light, so Restore must run before the baseline
    // is dropped.
    if(observed!=player.helmetLight){ Restore(); observed=player.helmetLight; baseline=null; }
    // Lookup order is held item, then pocketed flashlight, then the item-only slot.
    var lamp=player.currentlyHeldObjectServer as FlashlightItem;if(!BeamLighting.IsLamp(lamp))lamp=player.pocketedFlashlight as FlashlightItem;
    if(!BeamLighting.IsLamp(lamp)) lamp=player.ItemOnlySlot as FlashlightItem;
    if(!player.isPlayerDead && observed.enabled && lamp!=null && lamp.isBeingUsed && lamp.playerHeldBy==player && BeamLighting.IsInfinity(lamp)) {
      if(baseline==null)baseline=new BeamSnapshot(observed);
      // The baseline is taken lazily on the first boost, so it records unboosted values. The
      // boosted flag stops the scaling from being reapplied every frame.
      if(!boosted){baseline.Apply(Plugin.Brightness.Value,Plugin.BeamRange.Value);boosted=true;}
      return;
    }
    Restore();
  }
  /// <summary>
  /// Only the snapshot is dropped here; the prefix already restored the light and cleared boosted.
  /// The next LateUpdate therefore re-captures the game's new values before boosting.
  /// </summary>
  internal void NativeChanged(){ baseline=null; }
  void OnDisable(){Restore();} void OnDestroy(){Restore();}
}
// Other lamps and the player's bare helmet light remain native.
[HarmonyPatch]
internal static class BeamPatches {
  [HarmonyPatch(typeof(FlashlightItem),"SwitchFlashlight"),HarmonyPostfix]
  static void Switched(FlashlightItem __instance){ if(BeamLighting.IsInfinity(__instance))BeamLighting.Watch(__instance.playerHeldBy); }
  [HarmonyPatch(typeof(FlashlightItem),"PocketItem"),HarmonyPostfix]
  static void Pocketed(FlashlightItem __instance){ if(BeamLighting.IsInfinity(__instance))BeamLighting.Watch(__instance.playerHeldBy); }
  [HarmonyPatch(typeof(PlayerControllerB),"ChangeHelmetLight")][HarmonyPrefix]
  static void BeforeNative(PlayerControllerB __instance){var b=__instance.GetComponent<InfinityHelmetBeam>();if(b!=null)b.Restore();}
  [HarmonyPatch(typeof(PlayerControllerB),"ChangeHelmetLight")][HarmonyPostfix]
  static void AfterNative(PlayerControllerB __instance){var b=__instance.GetComponent<InfinityHelmetBeam>();if(b!=null)b.NativeChanged();}
}
}
