using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.CompilerServices;
using BepInEx.Bootstrap; using GameNetcodeStuff; using Unity.Netcode; using UnityEngine; using WELVOTO.InfinityLight; using Xunit;
namespace Tests;
/// <summary>
/// Runs each job test in a fresh process with its own working folder, since the plug-in's patches and the engine stand-in are process-wide.
/// </summary>
public static class Isolated {
  const string Child="INFINITY_TEST_CHILD";
  public static int Main(string[] args){
    var type=typeof(Isolated).Assembly.GetType(args[0]);
    try { type.GetMethod(args[1]).Invoke(Activator.CreateInstance(type),null); return 0; }
    catch(TargetInvocationException e){ Console.Error.WriteLine(e.InnerException); return 1; }
  }
  /// <summary>In xunit's process: runs the calling test in a child and returns true. In the child: false, and the test goes on.</summary>
  public static bool Elsewhere(object test,[CallerMemberName] string name=""){
    if(Environment.GetEnvironmentVariable(Child)!=null) return false;
    var start=new ProcessStartInfo("dotnet"){WorkingDirectory=Directory.CreateTempSubdirectory().FullName,RedirectStandardOutput=true,RedirectStandardError=true};
    foreach(var a in new[]{"exec",typeof(Isolated).Assembly.Location,test.GetType().FullName,name}) start.ArgumentList.Add(a);
    start.Environment[Child]="1";
    using var process=Process.Start(start); var output=process.StandardOutput.ReadToEndAsync(); var error=process.StandardError.ReadToEnd(); process.WaitForExit();
    Assert.True(process.ExitCode==0,error+output.Result);
    return true;
  }
}
/// <summary>The host's part, as the example does it: plug-ins loaded by the chain loader, then the ship scene.</summary>
public static class Host {
  public static StringWriter Log=new();
  public static PlayerControllerB Local=>GameNetworkManager.Instance.localPlayerController;
  public static Terminal Terminal=>UnityEngine.Object.FindObjectsByType<Terminal>(FindObjectsSortMode.None)[0];
  public static void Load(params Assembly[] more){ Console.SetOut(Log); Chainloader.Load(new[]{typeof(LethalLib.Plugin).Assembly,typeof(Plugin).Assembly}.Concat(more).ToArray()); }
  public static StartOfRound Start(params Assembly[] more){ Load(more); var round=Ship.Load(); Engine.Frame(); return round; }
  public static IEnumerable<GrabbableObject> Spawned=>NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values.Select(o=>o.GetComponent<GrabbableObject>()).Where(i=>i!=null).ToList();
  public static IEnumerable<GrabbableObject> Virtual=>Spawned.Where(i=>i.GetComponent<LightMarker>() is {IsVirtual:true});
  /// <summary>Buys the source at the terminal and lands it; returns it lying beside the local player.</summary>
  public static GrabbableObject Source(){ Terminal.Submit("buy infinity"); Terminal.Submit("confirm"); return Ship.Deliver().Single(); }
  /// <summary>The source in hand (grabbed first if needed), use pressed, a second waited; returns the tool slot.</summary>
  public static GrabbableObject Claim(){
    if(Local.currentlyHeldObjectServer==null){ Source(); Local.BeginGrabObject(); }
    Local.currentlyHeldObjectServer.UseItemOnClient(); Engine.Run(1); return Local.ItemOnlySlot;
  }
}
