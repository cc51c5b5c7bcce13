/*
 * Supplies the shared materials for the mod's procedural models. Each material is preferably taken
 * from a game prefab through Jotunn's PrefabManager, with a Standard-shader colour used when the
 * prefab or material cannot be found. Init can run many times: each call looks the sources up
 * again, replaces fallbacks once a source appears, and reuses copies it already made by checking
 * their names. Moving and MakeMoving separately swap renderer materials for cached copies with
 * value noise off and the moveable-object keyword on.
 */
using UnityEngine;
namespace FarmingTools.Visual; internal static class Mats { public static Material Wood,DarkWood,Iron,BlackMetal,Copper,DvergrWood,DvergrMetal,Rope,Leather,Ashwood,Flametal,Seed,Hide;
static readonly int Metallic=Shader.PropertyToID("_Metallic"),Glossiness=Shader.PropertyToID("_Glossiness");
/// <summary>
/// Becomes true only when all seven prefab sources were found; until then every Init call retries
/// the lookups.
/// </summary>
static bool _vanilla;
public static void Init(){if(_vanilla)return;
var woodSrc=FindMat("wood_beam","woodwall");var dkSrc=FindMat("darkwood_beam","DarkWood_mat");var ironSrc=FindMat("iron_grate","metalwall");var copperSrc=FirstMat("Copper");var dvSrc=MatLike("piece_dvergr_metal_wall_2x2","metal")??FirstMat("piece_dvergr_metal_wall_2x2");var ropeSrc=FindMat("Cart","cart_rope");var hideSrc=FindMat("LeatherScraps","leatherscraps");
// Order of preference: the found source, then the value kept from an earlier call, then a new
// fallback.
Wood=woodSrc??Wood??Std("Wood",new Color(0.55f,0.40f,0.26f),0,0.1f);
DarkWood=dkSrc??DarkWood??Std("DarkWood",new Color(0.3f,0.22f,0.16f),0,0.1f);
Iron=ironSrc??Iron??Std("Iron",new Color(0.32f,0.32f,0.33f),0.8f,0.4f);
Copper=copperSrc??Copper??Std("Copper",new Color(0.72f,0.42f,0.25f),0.85f,0.5f);
// Tinted copies are multiplied by the tint and reused by name, so repeat calls do not stack new
// copies.
DvergrWood=Tinted(woodSrc,"DvergrWood",new Color(1f,0.74f,0.52f),DvergrWood)??DvergrWood??Std("DvergrWood",new Color(0.62f,0.38f,0.22f),0,0.1f);
DvergrMetal=dvSrc??DvergrMetal??Std("DvergrMetal",new Color(0.25f,0.27f,0.3f),0.7f,0.4f);
Rope=ropeSrc??Rope??Std("Rope",new Color(0.62f,0.52f,0.36f),0,0.05f);
// Leather scraps source is an alpha-cutout; a sphere off its UV island masks to nothing -> black.
// Force an opaque copy so the pouch reads as leather whatever the source does.
Leather=hideSrc!=null?Opaque(hideSrc,"Leather",Color.white,Leather):(Leather??Std("Leather",new Color(0.36f,0.22f,0.12f),0,0.2f));
Ashwood=Tinted(dkSrc,"Ashwood",new Color(0.5f,0.42f,0.40f),Ashwood)??Ashwood??Std("Ashwood",new Color(0.18f,0.14f,0.13f),0,0.1f);
// Tint channels above 1 brighten, e.g. a source red of 0.6 becomes 0.75.
Flametal=Tinted(ironSrc,"Flametal",new Color(1.25f,0.62f,0.40f),Flametal)??Flametal??Std("Flametal",new Color(0.55f,0.30f,0.20f),0.85f,0.5f);
if(Seed==null)Seed=Std("Seed",new Color(0.78f,0.64f,0.36f),0,0.25f);
// A BlackMetal fallback is named FT_BlackMetal, so it is replaced by an iron copy once iron is
// found; the colour is reapplied on every call.
if(ironSrc!=null){if(BlackMetal==null||BlackMetal.name!="FT_BlackMetal_v")BlackMetal=new Material(ironSrc){name="FT_BlackMetal_v",hideFlags=HideFlags.DontUnloadUnusedAsset};BlackMetal.color=new Color(0.22f,0.23f,0.25f,1);}
else if(BlackMetal==null)BlackMetal=Std("BlackMetal",new Color(0.16f,0.17f,0.18f),0.7f,0.35f);
_vanilla=woodSrc!=null&&dkSrc!=null&&ironSrc!=null&&copperSrc!=null&&dvSrc!=null&&ropeSrc!=null&&hideSrc!=null;
Hide=hideSrc!=null?Opaque(hideSrc,"Hide",new Color(1.35f,1.20f,1.00f,1),Hide):(Hide??Std("Hide",new Color(0.55f,0.40f,0.26f),0,0.15f));
// Logs only on the call that first finds every source, since later calls return early.
if(_vanilla)FarmingToolsPlugin.Log.LogInfo($"Materials: copper {Copper.name} [{Copper.shader.name}], dvergr metal {DvergrMetal.name} [{DvergrMetal.shader.name}]");
}
/// <summary>
/// Any exception from the lookup becomes null, so each finder simply reports nothing found.
/// </summary>
static GameObject Prefab(string name){try{return Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);}catch(System.Exception){return null;}}
/// <summary>
/// Also accepts the name followed by a space, which covers suffixed names such as " (Instance)".
/// Inactive children are searched, and particle renderers are skipped.
/// </summary>
static Material FindMat(string prefabName,string matName){var p=Prefab(prefabName);if(p==null)return null;foreach(var r in p.GetComponentsInChildren<Renderer>(true)){if(r==null||r is ParticleSystemRenderer)continue;foreach(var m in r.sharedMaterials){if(m==null)continue;if(m.name==matName||m.name.StartsWith(matName+" ",System.StringComparison.Ordinal))return m;}}return null;}
/// <summary>
/// Names are compared in lower case. Snow, moss and vine variants are skipped, and an empty word
/// accepts the first material that remains.
/// </summary>
static Material MatLike(string prefabName,string word){var p=Prefab(prefabName);if(p==null)return null;foreach(var r in p.GetComponentsInChildren<MeshRenderer>(true)){foreach(var m in r.sharedMaterials){if(m==null||m.shader==null)continue;var n=m.name.ToLowerInvariant();var s=m.shader.name.ToLowerInvariant();
if(n.Contains("snow")||s.Contains("snow")||n.Contains("moss")||n.Contains("vines"))continue;
if(word.Length==0||n.Contains(word))return m;}}return null;}
static Material FirstMat(string prefabName){var p=Prefab(prefabName);if(p==null)return null;foreach(var r in p.GetComponentsInChildren<MeshRenderer>(true))if(r!=null&&r.sharedMaterial!=null)return r.sharedMaterial;return null;}
public static Material Moving(Material m){if(m==null||m.shader==null)return m;
if(!m.HasProperty("_ValueNoise")&&!m.HasProperty("_ValueNoiseVertex"))return m;
// The null check also catches a cached copy that has since been destroyed.
if(s_moving.TryGetValue(m,out var moving)&&moving!=null)return moving;
if(s_moving.ContainsValue(m))return m;// already one of ours, do not nest another layer
moving=new Material(m){name=m.name+"_moving",hideFlags=HideFlags.DontUnloadUnusedAsset};
// Zeroing the floats and turning off the keywords means Wobbles reports false for every copy made
// here.
foreach(var noiseProp in new[]{"_ValueNoise","_ValueNoiseVertex","_RippleDistance"})if(moving.HasProperty(noiseProp))moving.SetFloat(noiseProp,0f);
moving.DisableKeyword("_VALUENOISE_ON");moving.DisableKeyword("_VALUENOISEVERTEX_ON");
// _MoveableObject is the [Toggle(_MOVEABLEOBJECT_ON)] uniform; set both, they are the same keyword.
if(moving.HasProperty("_MoveableObject"))moving.SetFloat("_MoveableObject",1f);
moving.EnableKeyword("_MOVEABLEOBJECT_ON");
s_moving[m]=moving;return moving;}
static readonly System.Collections.Generic.Dictionary<Material,Material> s_moving=new System.Collections.Generic.Dictionary<Material,Material>();
public static void MakeMoving(GameObject root){foreach(var r in root.GetComponentsInChildren<Renderer>(true)){if(r==null||r is ParticleSystemRenderer||r is LineRenderer)continue;
// Writes back to the renderer only when at least one slot changed.
var src=r.sharedMaterials;bool changed=false;for(int i=0;i<src.Length;i++){var m=Moving(src[i]);if(m!=src[i]){src[i]=m;changed=true;}}
if(changed)r.sharedMaterials=src;}}
internal static bool Wobbles(Material m){if(m==null)return false;return m.IsKeywordEnabled("_VALUENOISEVERTEX_ON")||(m.HasProperty("_ValueNoiseVertex")&&m.GetFloat("_ValueNoiseVertex")>0f)||(m.HasProperty("_ValueNoise")&&m.GetFloat("_ValueNoise")>0f);}
/// <summary>
/// Keeps the source alpha, and leaves the colour untouched when the shader has no _Color.
/// </summary>
static Material Tinted(Material src,string name,Color tint,Material made){if(src==null)return null;if(made!=null&&made.name=="FT_"+name+"_t")return made;var m=new Material(src){name="FT_"+name+"_t",hideFlags=HideFlags.DontUnloadUnusedAsset};if(m.HasProperty("_Color")){var c=src.color;m.color=new Color(c.r*tint.r,c.g*tint.g,c.b*tint.b,c.a);}return m;}
static Material Opaque(Material src,string name,Color tint,Material made)
{ if(made!=null&&made.name=="FT_"+name+"_v")return made;
// A new Standard material rather than a copy, so none of the source's cutout settings carry over;
// only its texture, tiled 2×2, and its tinted colour with alpha 1 are taken.
var m=Std(name+"_v",Color.white,0,0.12f);m.mainTexture=src.mainTexture;m.mainTextureScale=new Vector2(2,2);
var c=src.color;m.color=new Color(tint.r*c.r,tint.g*c.g,tint.b*c.b,1); return m; }
/// <summary>
/// Legacy Diffuse has no metallic or gloss properties, so those are set only when present.
/// </summary>
static Material Std(string name,Color c,float metallic,float gloss){var m=new Material(Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse")){name="FT_"+name,hideFlags=HideFlags.DontUnloadUnusedAsset,color=c};if(m.HasProperty(Metallic))m.SetFloat(Metallic,metallic);if(m.HasProperty(Glossiness))m.SetFloat(Glossiness,gloss);return m;}
}
