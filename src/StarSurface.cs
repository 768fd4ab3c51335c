using UnityEngine;
namespace WELVOTO.InfinityLight {
/// <summary>
/// The "无尽星空材质" of the shop text: when the item starts, every renderer under it gets one shared star-sky material, built once in code.
/// </summary>
public sealed class StarSurface : MonoBehaviour {
  static Material stars;
  void Start(){ foreach(var r in GetComponentsInChildren<Renderer>(true)) r.sharedMaterial=Stars(); }
  static Material Stars(){
    if(stars) return stars;
    const int size=128; var random=new System.Random(1913); var pixels=new Color[size*size];
    // A deep blue-black sky with about one pixel in sixty lit as a star of random brightness.
    for(int i=0;i<pixels.Length;i++){
      float light=random.NextDouble()<1/60d?.55f+.45f*(float)random.NextDouble():0f;
      pixels[i]=new Color(.01f+light,.01f+light,.04f+light*.96f);
    }
    var texture=new Texture2D(size,size){name="WELVOTO_InfinityStars"}; texture.SetPixels(pixels); texture.Apply();
    stars=new Material(Shader.Find("HDRP/Unlit")){name="WELVOTO_InfinityStars",mainTexture=texture};
    return stars;
  }
}
}
