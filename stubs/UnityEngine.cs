// Stand-in for the Unity engine (UnityEngine): an object registry with Unity's null rules, GameObjects with components and their life cycle, frames, coroutines and the engine types the plug-in touches.
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection;
namespace UnityEngine.Audio { public class AudioMixerGroup : Object {} }
namespace UnityEngine.Rendering.HighDefinition { public class HDAdditionalLightData : MonoBehaviour { public float intensity { get; set; } } }
namespace UnityEngine {
public enum HideFlags { None=0, HideAndDontSave=61 }
public enum FindObjectsSortMode { None }
public enum AudioRolloffMode { Logarithmic, Linear }
public struct Vector3 {
  public float x,y,z; public Vector3(float x,float y,float z){this.x=x;this.y=y;this.z=z;}
  public static Vector3 zero=>default; public static Vector3 one=>new(1,1,1); public static Vector3 up=>new(0,1,0);
  public static Vector3 operator+(Vector3 a,Vector3 b)=>new(a.x+b.x,a.y+b.y,a.z+b.z);
  public static Vector3 operator-(Vector3 a,Vector3 b)=>new(a.x-b.x,a.y-b.y,a.z-b.z);
  public static float Distance(Vector3 a,Vector3 b){var d=a-b;return MathF.Sqrt(d.x*d.x+d.y*d.y+d.z*d.z);}
}
public struct Quaternion { public float w; public static Quaternion identity=>new(){w=1}; }
public struct Color { public float r,g,b,a; public Color(float r,float g,float b,float a=1){this.r=r;this.g=g;this.b=b;this.a=a;} }
public static class Mathf { public static bool Approximately(float a,float b)=>MathF.Abs(b-a)<MathF.Max(1E-06f*MathF.Max(MathF.Abs(a),MathF.Abs(b)),1.1E-44f); }
public static class Time { public static float realtimeSinceStartup{get;internal set;} public static float deltaTime{get;internal set;} }
public class WaitForSecondsRealtime { internal readonly float seconds; public WaitForSecondsRealtime(float time){seconds=time;} }

public class Object {
  internal static readonly List<Object> Registry=new(); internal bool destroyed; string objectName="";
  static readonly MethodInfo memberwise=typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic);
  public Object(){Registry.Add(this);}
  public HideFlags hideFlags;
  public virtual string name { get=>objectName; set=>objectName=value; }
  static bool Gone(Object o)=>o is null||o.destroyed;
  public static bool operator==(Object a,Object b)=>Gone(a)||Gone(b)?Gone(a)&&Gone(b):ReferenceEquals(a,b);
  public static bool operator!=(Object a,Object b)=>!(a==b);
  public static implicit operator bool(Object o)=>!Gone(o);
  public override bool Equals(object other)=>other is Object o&&this==o;
  public override int GetHashCode()=>base.GetHashCode();
  public static T Instantiate<T>(T original) where T:Object=>Clone(original,null,null);
  public static T Instantiate<T>(T original,Transform parent) where T:Object=>Clone(original,parent,null);
  public static T Instantiate<T>(T original,Vector3 position,Quaternion rotation) where T:Object=>Clone(original,null,position);
  static T Clone<T>(T original,Transform parent,Vector3? position) where T:Object {
    if(original is ScriptableObject){var copy=(T)Copy(original);copy.name=original.name+"(Clone)";return copy;}
    var map=new Dictionary<Object,Object>(ReferenceEqualityComparer.Instance);
    var root=original as GameObject??((Component)(Object)original).gameObject;
    var clone=CopyTree(root,map); clone.name=root.name+"(Clone)";
    if(position is Vector3 at) clone.transform.localPosition=at;
    clone.transform.SetParent(parent);
    foreach(var component in map.Values.OfType<Component>().Where(c=>c is not Transform)) Remap(component,map);
    if(clone.activeInHierarchy) Engine.Activate(clone);
    return (T)map[original];
  }
  static Object Copy(Object o){var c=(Object)memberwise.Invoke(o,null);c.destroyed=false;Registry.Add(c);return c;}
  static GameObject CopyTree(GameObject source,Dictionary<Object,Object> map){
    var copy=new GameObject(source.name){tag=source.tag,layer=source.layer,hideFlags=source.hideFlags}; copy.active=source.active;
    var (from,to)=(source.transform,copy.transform); to.localPosition=from.localPosition; to.localRotation=from.localRotation; to.localScale=from.localScale;
    map[source]=copy; map[from]=to;
    foreach(var component in source.components.Skip(1)){var c=(Component)Copy(component);c.Cloned(copy);copy.components.Add(c);map[component]=c;}
    foreach(var child in from.children) CopyTree(child.gameObject,map).transform.SetParent(to);
    return copy;
  }
  /// <summary>
  /// Points fields at the clone's own objects, as Unity does for references inside the copied hierarchy; serializable plain classes are copied.
  /// </summary>
  static void Remap(Component c,Dictionary<Object,Object> map){
    for(var type=c.GetType();type!=typeof(MonoBehaviour)&&type!=typeof(Behaviour)&&type!=typeof(Component);type=type.BaseType)
      foreach(var field in type.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly)){
        var value=field.GetValue(c);
        if(value is Object o){ if(map.TryGetValue(o,out var mapped)) field.SetValue(c,mapped); }
        else if(value is Object[] array){ var copy=(Object[])array.Clone(); for(int i=0;i<copy.Length;i++) if(copy[i] is not null&&map.TryGetValue(copy[i],out var m)) copy[i]=m; field.SetValue(c,copy); }
        else if(value!=null&&field.FieldType.IsClass&&field.FieldType.IsDefined(typeof(SerializableAttribute),false)&&field.FieldType.Assembly!=typeof(object).Assembly) field.SetValue(c,memberwise.Invoke(value,null));
      }
  }
  /// <summary>
  /// Destroy acts at once here, the same as DestroyImmediate; Unity delays the actual destruction
  /// until after the current frame's Update loop.
  /// </summary>
  public static void Destroy(Object o)=>DestroyImmediate(o);
  public static void DestroyImmediate(Object o){
    if(!o) return;
    if(o is GameObject g){
      if(g.activeInHierarchy) Engine.Deactivate(g);
      foreach(var part in g.Tree().Reverse().ToList()){ foreach(var c in part.components.ToList()) Kill(c); part.destroyed=true; Registry.Remove(part); }
      g.transform.SetParent(null);
    } else if(o is Component c){
      if(c is MonoBehaviour m&&m.awoken&&m.enabled&&c.gameObject.activeInHierarchy) m.Call("OnDisable");
      Kill(c); c.gameObject.components.Remove(c);
    } else { o.destroyed=true; Registry.Remove(o); }
  }
  static void Kill(Component c){ if(c is MonoBehaviour m&&m.awoken) m.Call("OnDestroy"); c.destroyed=true; Registry.Remove(c); }
  /// <summary>
  /// The body is empty here; Unity keeps the target alive when a new scene loads.
  /// </summary>
  public static void DontDestroyOnLoad(Object target){}
  public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T:Object=>InScene<T>();
  public static T[] FindObjectsOfType<T>() where T:Object=>InScene<T>();
  static T[] InScene<T>()=>Registry.OfType<T>().Where(o=>o is Component c?c.gameObject.activeInHierarchy:o is GameObject g&&g.activeInHierarchy).ToArray();
}
public static class Resources { public static T[] FindObjectsOfTypeAll<T>() where T:Object=>Object.Registry.OfType<T>().ToArray(); }
public class ScriptableObject : Object { public static T CreateInstance<T>() where T:ScriptableObject=>Activator.CreateInstance<T>(); }

public sealed class GameObject : Object {
  internal readonly List<Component> components=new(); internal bool active=true; public string tag="Untagged"; public int layer;
  public GameObject(string name="New Game Object"){this.name=name;components.Add(new Transform{owner=this});}
  public Transform transform=>(Transform)components[0];
  public bool activeSelf=>active;
  public bool activeInHierarchy=>!destroyed&&active&&(transform.parent==null||transform.parent.gameObject.activeInHierarchy);
  public void SetActive(bool value){
    bool was=activeInHierarchy; active=value;
    if(!was&&activeInHierarchy) Engine.Activate(this); else if(was&&!activeInHierarchy) Engine.Deactivate(this);
  }
  public T AddComponent<T>() where T:Component=>(T)AddComponent(typeof(T));
  public Component AddComponent(Type type){var c=(Component)Activator.CreateInstance(type,true);c.owner=this;components.Add(c);if(activeInHierarchy)Engine.Wake(c);return c;}
  public T GetComponent<T>()=>components.OfType<T>().FirstOrDefault();
  public Component GetComponent(string type)=>components.FirstOrDefault(c=>c.GetType().Name==type);
  public T[] GetComponents<T>()=>components.OfType<T>().ToArray();
  public T[] GetComponentsInChildren<T>(bool includeInactive=false)=>Tree().Where(g=>includeInactive||g.active).SelectMany(g=>g.components.OfType<T>()).ToArray();
  internal IEnumerable<GameObject> Tree()=>transform.children.SelectMany(c=>c.gameObject.Tree()).Prepend(this);
}
public class Component : Object {
  internal GameObject owner;
  public GameObject gameObject=>owner; public Transform transform=>owner.transform;
  public override string name { get=>owner.name; set=>owner.name=value; }
  public T GetComponent<T>()=>owner.GetComponent<T>();
  public Component GetComponent(string type)=>owner.GetComponent(type);
  public T[] GetComponents<T>()=>owner.GetComponents<T>();
  public T[] GetComponentsInChildren<T>(bool includeInactive=false)=>owner.GetComponentsInChildren<T>(includeInactive);
  internal virtual void Cloned(GameObject copy){owner=copy;}
}
public sealed class Transform : Component {
  Transform up; internal readonly List<Transform> children=new();
  public Vector3 localPosition; public Quaternion localRotation=Quaternion.identity; public Vector3 localScale=Vector3.one;
  public Transform parent=>up;
  public Vector3 position { get=>up==null?localPosition:up.position+localPosition; set=>localPosition=up==null?value:value-up.position; }
  public void SetParent(Transform value){up?.children.Remove(this);up=value;value?.children.Add(this);}
}
public class Behaviour : Component { public bool enabled=true; }
public class MonoBehaviour : Behaviour {
  internal bool awoken,started; static readonly Dictionary<(Type,string),MethodInfo> messages=new();
  /// <summary>
  /// A coroutine started on an inactive GameObject silently never runs here, while Unity logs an
  /// error that it could not be started.
  /// </summary>
  public Coroutine StartCoroutine(IEnumerator routine){var c=new Coroutine(this,routine);if(c.Step())Engine.Routines.Add(c);return c;}
  internal override void Cloned(GameObject copy){base.Cloned(copy);awoken=started=false;}
  internal void Call(string message){
    if(!messages.TryGetValue((GetType(),message),out var method)){
      for(var t=GetType();method==null&&t!=null;t=t.BaseType) method=t.GetMethod(message,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly,Type.EmptyTypes);
      messages[(GetType(),message)]=method;
    }
    method?.Invoke(this,null);
  }
}
public sealed class Coroutine {
  readonly MonoBehaviour host; readonly IEnumerator routine; float until; int frame=-1;
  internal Coroutine(MonoBehaviour host,IEnumerator routine){this.host=host;this.routine=routine;}
  /// <summary>Runs to the next yield; false once finished or its behaviour is gone.</summary>
  internal bool Step(){
    if(!host||!host.gameObject.activeInHierarchy) return false;
    if(frame==Engine.FrameCount||Time.realtimeSinceStartup<until) return true;
    frame=Engine.FrameCount;
    if(!routine.MoveNext()) return false;
    until=routine.Current is WaitForSecondsRealtime wait?Time.realtimeSinceStartup+wait.seconds:0; return true;
  }
}
/// <summary>
/// The player loop: the example and the tests call Frame (or Run) where the engine would tick.
/// </summary>
public static class Engine {
  internal static readonly List<Coroutine> Routines=new(); public static int FrameCount{get;private set;}
  /// <summary>
  /// Only Awake is sent on waking; Unity also calls OnEnable after Awake and on each later
  /// activation or enabling, and this stub never sends it.
  /// </summary>
  internal static void Wake(Component c){ if(c is MonoBehaviour m&&!m.awoken){m.awoken=true;m.Call("Awake");} }
  internal static void Activate(GameObject g){ foreach(var c in g.Tree().Where(o=>o.activeInHierarchy).SelectMany(o=>o.components).ToList()) Wake(c); }
  internal static void Deactivate(GameObject g){ foreach(var m in g.Tree().SelectMany(o=>o.components).OfType<MonoBehaviour>().Where(m=>m.awoken&&m.enabled).ToList()) m.Call("OnDisable"); }
  static List<MonoBehaviour> Live()=>Object.Registry.OfType<MonoBehaviour>().Where(m=>m.awoken&&m.enabled&&m.gameObject.activeInHierarchy).ToList();
  public static void Frame(float seconds=.05f){
    FrameCount++; Time.deltaTime=seconds; Time.realtimeSinceStartup+=seconds;
    foreach(var m in Live()) if(!m.started&&m){m.started=true;m.Call("Start");}
    foreach(var m in Live()) if(m.started&&m) m.Call("Update");
    foreach(var r in Routines.ToList()) if(!r.Step()) Routines.Remove(r);
    foreach(var m in Live()) if(m.started&&m) m.Call("LateUpdate");
  }
  public static void Run(float seconds){ for(int i=0,n=(int)MathF.Ceiling(seconds/.05f);i<n;i++) Frame(); }
}
public class Light : Behaviour { public float intensity=1,range=10; }
public class PhysicMaterial : Object {}
public class Collider : Component { public bool enabled=true,isTrigger; public PhysicMaterial sharedMaterial; }
public class BoxCollider : Collider { public Vector3 center,size; }
public class SphereCollider : Collider { public Vector3 center; public float radius; }
public class CapsuleCollider : Collider { public Vector3 center; public float radius,height; public int direction; }
public class AudioClip : Object {}
public class AudioSource : Behaviour {
  public AudioClip clip; public float volume=1,pitch=1,spatialBlend,minDistance=1,maxDistance=500,dopplerLevel=1; public bool playOnAwake=true;
  public AudioRolloffMode rolloffMode; public Audio.AudioMixerGroup outputAudioMixerGroup;
}
/// <summary>
/// Always returns a new Shader with the given name; Unity returns null when no shader of that name
/// is found.
/// </summary>
public class Shader : Object { public static Shader Find(string name)=>new(){name=name}; }
public class Texture : Object {}
public class Texture2D : Texture {
  Color[] pixels;
  public Texture2D(int width,int height){pixels=new Color[width*height];}
  public void SetPixels(Color[] colors){pixels=(Color[])colors.Clone();}
  /// <summary>
  /// The body is empty here; in Unity, Apply uploads the pixels set on the CPU side to the GPU.
  /// </summary>
  public void Apply(){}
}
public class Material : Object { public Shader shader; public Texture mainTexture; public Material(Shader shader){this.shader=shader;} }
public class Renderer : Component { public bool enabled=true; public Material sharedMaterial; }
public class MeshRenderer : Renderer {}
}
