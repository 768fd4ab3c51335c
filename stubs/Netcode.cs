// Stand-in for Netcode for GameObjects (Unity.Netcode): a host in one process (local client 0, also the server) with more connected ids, spawning, ownership and named messages.
using System; using System.Collections.Generic; using UnityEngine;
namespace Unity.Collections { public enum Allocator { None, Temp, Persistent } }
namespace Unity.Netcode {
public enum NetworkDelivery { ReliableSequenced }
public class NetworkManager : MonoBehaviour {
  public const ulong ServerClientId=0;
  public static NetworkManager Singleton { get; private set; }
  readonly List<ulong> clients=new();
  public bool IsListening { get; private set; }
  public bool IsServer=>IsListening; public ulong LocalClientId=>ServerClientId;
  public IReadOnlyList<ulong> ConnectedClientsIds=>clients;
  public CustomMessagingManager CustomMessagingManager { get; private set; }
  public NetworkSpawnManager SpawnManager { get; private set; }
  public void StartHost(){Singleton=this;IsListening=true;clients.Add(ServerClientId);CustomMessagingManager=new(this);SpawnManager=new();}
  /// <summary>A remote client joins: its messages are counted, never delivered.</summary>
  public void Connect(ulong clientId)=>clients.Add(clientId);
  void OnDestroy(){ if(Singleton==this) Singleton=null; }
}
public sealed class NetworkSpawnManager { public readonly Dictionary<ulong,NetworkObject> SpawnedObjects=new(); internal ulong lastId; }
public sealed class CustomMessagingManager {
  public delegate void HandleNamedMessageDelegate(ulong senderClientId,FastBufferReader messagePayload);
  readonly NetworkManager network; readonly Dictionary<string,HandleNamedMessageDelegate> handlers=new();
  /// <summary>Messages sent to clients other than this one, by name.</summary>
  public readonly Dictionary<string,int> SentToOthers=new();
  internal CustomMessagingManager(NetworkManager network){this.network=network;}
  public void RegisterNamedMessageHandler(string name,HandleNamedMessageDelegate callback)=>handlers[name]=callback;
  public void UnregisterNamedMessageHandler(string name)=>handlers.Remove(name);
  /// <summary>A message from a remote client reaches this host.</summary>
  public void Receive(ulong senderClientId,string name,FastBufferWriter messageStream){ if(handlers.TryGetValue(name,out var handler)) handler(senderClientId,new FastBufferReader(messageStream.ToArray())); }
  public void SendNamedMessage(string name,ulong clientId,FastBufferWriter messageStream,NetworkDelivery networkDelivery=NetworkDelivery.ReliableSequenced){
    if(clientId!=network.LocalClientId){ SentToOthers[name]=SentToOthers.GetValueOrDefault(name)+1; return; }
    if(handlers.TryGetValue(name,out var handler)) handler(network.LocalClientId,new FastBufferReader(messageStream.ToArray()));
  }
}
public struct FastBufferWriter : IDisposable {
  readonly List<byte> bytes;
  /// <summary>
  /// Here size is only the list's starting capacity, and the writer grows without limit. Netcode's
  /// writer is fixed to size by default, and WriteValueSafe throws past it. Dispose does nothing
  /// here, while Netcode's frees the buffer.
  /// </summary>
  public FastBufferWriter(int size,Collections.Allocator allocator){bytes=new(size);}
  public void WriteValueSafe(in ulong value)=>bytes.AddRange(BitConverter.GetBytes(value));
  internal byte[] ToArray()=>bytes.ToArray();
  public void Dispose(){}
}
public struct FastBufferReader {
  readonly byte[] data;
  internal FastBufferReader(byte[] data){this.data=data;Position=0;}
  public int Length=>data.Length; public int Position { get; private set; }
  public void ReadValueSafe(out ulong value){value=BitConverter.ToUInt64(data,Position);Position+=sizeof(ulong);}
}
public sealed class NetworkObject : MonoBehaviour {
  public ulong NetworkObjectId { get; private set; } public ulong OwnerClientId { get; private set; } public bool IsSpawned { get; private set; }
  public bool IsOwner=>NetworkManager.Singleton!=null&&OwnerClientId==NetworkManager.Singleton.LocalClientId;
  /// <summary>
  /// destroyWithScene is ignored in this stub.
  /// </summary>
  public void Spawn(bool destroyWithScene=false)=>SpawnWithOwnership(NetworkManager.ServerClientId);
  public void SpawnWithOwnership(ulong clientId){
    var spawner=NetworkManager.Singleton.SpawnManager; NetworkObjectId=++spawner.lastId; OwnerClientId=clientId; IsSpawned=true; spawner.SpawnedObjects[NetworkObjectId]=this;
  }
  /// <summary>
  /// Only reassigns the owner; Netcode's ChangeOwnership throws unless it is called on the server
  /// for a spawned object.
  /// </summary>
  public void ChangeOwnership(ulong newOwnerClientId)=>OwnerClientId=newOwnerClientId;
  public void Despawn(bool destroy=true){ Forget(); if(destroy) Destroy(gameObject); }
  void Forget(){ if(IsSpawned&&NetworkManager.Singleton!=null) NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId); IsSpawned=false; }
  void OnDestroy()=>Forget();
}
public class NetworkBehaviour : MonoBehaviour {
  public NetworkObject NetworkObject=>GetComponent<NetworkObject>();
  public ulong NetworkObjectId=>NetworkObject.NetworkObjectId;
  public bool IsOwner=>NetworkObject!=null&&NetworkObject.IsOwner;
}
public struct NetworkObjectReference {
  readonly ulong id;
  public NetworkObjectReference(NetworkObject networkObject){id=networkObject.NetworkObjectId;}
  public bool TryGet(out NetworkObject networkObject,NetworkManager networkManager=null)=>(networkManager??NetworkManager.Singleton).SpawnManager.SpawnedObjects.TryGetValue(id,out networkObject);
}
}
