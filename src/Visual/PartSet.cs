using UnityEngine;
namespace FarmingTools.Visual; internal sealed class PartSet
{ readonly System.Collections.Generic.List<Material> _mats=new System.Collections.Generic.List<Material>();
readonly System.Collections.Generic.List<MeshBuilder> _builders=new System.Collections.Generic.List<MeshBuilder>();
readonly System.Collections.Generic.Stack<Matrix4x4> _stack=new System.Collections.Generic.Stack<Matrix4x4>();
Matrix4x4 _current=Matrix4x4.identity;
/// <summary>
/// One builder per material, matched by reference. The base is set on every access, so a builder
/// held across a Push keeps the old transform.
/// </summary>
public MeshBuilder this[Material mat]
{ get { MeshBuilder b=null; for(int i=0;i<_mats.Count;i++)if(ReferenceEquals(_mats[i],mat)){b=_builders[i];break;}
if(b==null){b=new MeshBuilder();_mats.Add(mat);_builders.Add(b);} b.SetBase(_current);return b; } }
/// <summary>
/// The new matrix applies inside the current frame.
/// </summary>
public void Push(Matrix4x4 m){_stack.Push(_current);_current=_current*m;}
public void Push(Vector3 pos,Quaternion rot)=>Push(Matrix4x4.TRS(pos,rot,Vector3.one));
public void Push(Vector3 pos,Quaternion rot,Vector3 scale)=>Push(Matrix4x4.TRS(pos,rot,scale));
public void Pop(){_current=_stack.Count>0?_stack.Pop():Matrix4x4.identity;}
public void Emit(Transform parent,string name)
{ for(int i=0;i<_builders.Count;i++)
 { var b=_builders[i];var mat=_mats[i];if(b.IsEmpty)continue;
  // "Sled_" is stripped from child names; a null material is named "Mat".
  var name2=mat!=null?mat.name.Replace("Sled_",""):"Mat";var go=new GameObject(name+"_"+name2);go.transform.SetParent(parent,false);
  go.AddComponent<MeshFilter>().sharedMesh=b.ToMesh(go.name);var mr=go.AddComponent<MeshRenderer>();mr.sharedMaterial=mat;mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;mr.receiveShadows=true;
 }
 // Resets the set for reuse; the builders are dropped, not cleared.
 _mats.Clear();_builders.Clear();_stack.Clear();_current=Matrix4x4.identity;
}
}
