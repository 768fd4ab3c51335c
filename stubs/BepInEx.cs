// Stand-in for BepInEx (plug-in attributes and base class, logger, .cfg settings, a plain chain loader) and for HarmonyX's UnpatchSelf, which Lib.Harmony lacks.
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using BepInEx.Configuration; using BepInEx.Logging; using UnityEngine;
namespace HarmonyLib { public static class HarmonyXExtensions { public static void UnpatchSelf(this Harmony harmony)=>harmony.UnpatchAll(harmony.Id); } }
namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute { public string GUID,Name,Version; public BepInPlugin(string GUID,string Name,string Version){this.GUID=GUID;this.Name=Name;this.Version=Version;} }
[AttributeUsage(AttributeTargets.Class,AllowMultiple=true)]
public sealed class BepInDependency : Attribute {
  public enum DependencyFlags { HardDependency=1, SoftDependency=2 }
  public string DependencyGUID; public DependencyFlags Flags;
  public BepInDependency(string DependencyGUID,DependencyFlags Flags=DependencyFlags.HardDependency){this.DependencyGUID=DependencyGUID;this.Flags=Flags;}
}
/// <summary>
/// Built from the working directory, so .cfg files land wherever the process was started; BepInEx
/// roots this folder in the game's own directory.
/// </summary>
public static class Paths { public static string ConfigPath=>Path.Combine(Directory.GetCurrentDirectory(),"BepInEx","config"); }
public abstract class BaseUnityPlugin : MonoBehaviour {
  protected ManualLogSource Logger { get; } protected ConfigFile Config { get; }
  protected BaseUnityPlugin(){var info=GetType().GetCustomAttribute<BepInPlugin>();Logger=new ManualLogSource(info.Name);Config=new ConfigFile(Path.Combine(Paths.ConfigPath,info.GUID+".cfg"),false,info);}
}
}
namespace BepInEx.Bootstrap {
public static class Chainloader {
  /// <summary>
  /// Adds the plug-ins of these assemblies to one manager object, each after those it depends on; one whose hard dependency is missing is not loaded.
  /// </summary>
  public static GameObject Load(params Assembly[] assemblies){
    var waiting=assemblies.SelectMany(a=>a.GetTypes()).Where(t=>t.IsSubclassOf(typeof(BaseUnityPlugin))&&t.GetCustomAttribute<BepInPlugin>()!=null).ToList();
    var loaded=new HashSet<string>(); var manager=new GameObject("BepInEx_Manager"); var log=new ManualLogSource("BepInEx");
    bool Ready(Type t)=>t.GetCustomAttributes<BepInDependency>().All(d=>loaded.Contains(d.DependencyGUID)||
      d.Flags==BepInDependency.DependencyFlags.SoftDependency&&!waiting.Any(w=>w.GetCustomAttribute<BepInPlugin>().GUID==d.DependencyGUID));
    // Takes the first waiting plug-in whose dependencies are met, in type order, until none is
    // left ready; unlike BepInEx, it does not check dependency versions, incompatibility
    // attributes or process filters.
    for(Type next;(next=waiting.FirstOrDefault(Ready))!=null;){
      var info=next.GetCustomAttribute<BepInPlugin>(); waiting.Remove(next); log.LogInfo($"Loading [{info.Name} {info.Version}]");
      manager.AddComponent(next); loaded.Add(info.GUID);
    }
    foreach(var t in waiting) log.LogError($"Could not load [{t.GetCustomAttribute<BepInPlugin>().Name}]: a dependency is missing");
    return manager;
  }
}
}
namespace BepInEx.Logging {
public sealed class ManualLogSource {
  public string SourceName { get; }
  public ManualLogSource(string sourceName){SourceName=sourceName;}
  public void LogInfo(object data)=>Log("Info",data);
  public void LogError(object data)=>Log("Error",data);
  /// <summary>
  /// Writes straight to the console; BepInEx instead passes each entry to its registered log
  /// listeners.
  /// </summary>
  void Log(string level,object data)=>Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
}
}
namespace BepInEx.Configuration {
public abstract class AcceptableValueBase { public abstract object Clamp(object value); }
public sealed class AcceptableValueRange<T> : AcceptableValueBase where T:IComparable {
  public T MinValue { get; } public T MaxValue { get; }
  public AcceptableValueRange(T minValue,T maxValue){MinValue=minValue;MaxValue=maxValue;}
  public override object Clamp(object value)=>MinValue.CompareTo(value)>0?MinValue:MaxValue.CompareTo(value)<0?MaxValue:value;
}
public sealed class ConfigDescription {
  public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
  public ConfigDescription(string description,AcceptableValueBase acceptableValues=null){Description=description;AcceptableValues=acceptableValues;}
}
public abstract class ConfigEntryBase {
  internal string Section,Key; internal ConfigDescription Description; internal abstract object Boxed { get; set; }
}
public sealed class ConfigEntry<T> : ConfigEntryBase {
  readonly ConfigFile file; T value;
  internal ConfigEntry(ConfigFile file){this.file=file;}
  /// <summary>Clamped to the entry's range; a change is saved at once.</summary>
  public T Value { get=>value; set { var old=this.value; Boxed=value; if(!Equals(old,this.value)) file.Save(); } }
  internal override object Boxed { get=>value; set=>this.value=(T)(Description.AcceptableValues?.Clamp(value)??value); }
}
public sealed class ConfigFile {
  readonly string path; readonly BepInPlugin owner; readonly Dictionary<(string,string),string> stored=new(); readonly List<ConfigEntryBase> entries=new();
  public ConfigFile(string configPath,bool saveOnInit,BepInPlugin ownerMetadata=null){
    path=configPath; owner=ownerMetadata; string section="";
    if(!File.Exists(path)){ if(saveOnInit) Save(); return; }
    foreach(var line in File.ReadAllLines(path).Select(l=>l.Trim()).Where(l=>l.Length>0&&!l.StartsWith('#'))){
      if(line.StartsWith('[')&&line.EndsWith(']')) section=line[1..^1];
      else if(line.IndexOf('=') is var eq and >0) stored[(section,line[..eq].Trim())]=line[(eq+1)..].Trim();
    }
  }
  public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description)=>Bind(section,key,defaultValue,new ConfigDescription(description));
  /// <summary>Reads the value from the file where it parses, else takes the default; either is clamped to the range.</summary>
  public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,ConfigDescription configDescription=null){
    // Every call makes a new entry, even for a section and key already bound, so the file then
    // lists that key twice; BepInEx instead returns the entry that already exists.
    var entry=new ConfigEntry<T>(this){Section=section,Key=key,Description=configDescription??new("")};
    entry.Boxed=defaultValue;
    if(stored.TryGetValue((section,key),out var text)) try { entry.Boxed=Convert.ChangeType(text,typeof(T),CultureInfo.InvariantCulture); } catch(FormatException) {}
    entries.Add(entry); Save(); return entry;
  }
  public void Save(){
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    using var w=new StreamWriter(path);
    if(owner!=null) w.Write($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
    foreach(var group in entries.GroupBy(e=>e.Section)){
      w.Write($"\n[{group.Key}]\n");
      foreach(var e in group) w.Write($"\n## {e.Description.Description}\n{e.Key} = {Convert.ToString(e.Boxed,CultureInfo.InvariantCulture)}\n");
    }
  }
}
}
