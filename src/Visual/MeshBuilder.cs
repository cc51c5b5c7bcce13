using UnityEngine;
namespace FarmingTools.Visual; internal sealed class MeshBuilder
{ public readonly System.Collections.Generic.List<Vector3> Vertices=new System.Collections.Generic.List<Vector3>(256);
public readonly System.Collections.Generic.List<Vector3> Normals=new System.Collections.Generic.List<Vector3>(256);
public readonly System.Collections.Generic.List<Vector2> UVs=new System.Collections.Generic.List<Vector2>(256);
public readonly System.Collections.Generic.List<int> Triangles=new System.Collections.Generic.List<int>(512);
readonly System.Collections.Generic.Stack<Matrix4x4> _stack=new System.Collections.Generic.Stack<Matrix4x4>();
Matrix4x4 _base=Matrix4x4.identity,_local=Matrix4x4.identity,_m=Matrix4x4.identity,_n=Matrix4x4.identity;
bool _flip; public bool IsEmpty=>Triangles.Count==0;
public void SetBase(Matrix4x4 m){if(m==_base)return;_base=m;Recalc();}
/// <summary>
/// Pop on an empty stack resets to identity rather than throwing.
/// </summary>
public void Push(Matrix4x4 m){_stack.Push(_local);_local*=m;Recalc();}
public void Push(Vector3 pos,Quaternion rot)=>Push(Matrix4x4.TRS(pos,rot,Vector3.one));
public void Pop(){_local=_stack.Count>0?_stack.Pop():Matrix4x4.identity;Recalc();}
/// <summary>
/// The inverse-transpose keeps normals perpendicular under non-uniform scale; a negative
/// determinant means a mirror.
/// </summary>
void Recalc(){_m=_base*_local;_n=_m.inverse.transpose;_flip=_m.determinant<0f;}
/// <summary>
/// A zero-length normal falls back to up.
/// </summary>
public int Add(Vector3 p,Vector3 n,Vector2 uv){Vertices.Add(_m.MultiplyPoint3x4(p));var v=_n.MultiplyVector(n);float m=v.magnitude;Normals.Add(m>1e-8f?v/m:Vector3.up);UVs.Add(uv);return Vertices.Count-1;}
/// <summary>
/// Under a mirror, b and c swap so faces keep pointing outward.
/// </summary>
public void Tri(int a,int b,int c){Triangles.Add(a);if(_flip){Triangles.Add(c);Triangles.Add(b);}else{Triangles.Add(b);Triangles.Add(c);}}
public void Quad(int a,int b,int c,int d){Tri(a,b,c);Tri(a,c,d);}
/// <summary>
/// 16-bit indices stop at 65535, so larger meshes switch to 32-bit.
/// </summary>
public Mesh ToMesh(string name){var mesh=new Mesh{name=name};if(Vertices.Count>65000)mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
// Tangents need normals and UVs, so they are computed last.
mesh.SetVertices(Vertices);mesh.SetNormals(Normals);mesh.SetUVs(0,UVs);mesh.SetTriangles(Triangles,0,true);mesh.RecalculateTangents();return mesh;}
public void Clear(){Vertices.Clear();Normals.Clear();UVs.Clear();Triangles.Clear();} }
