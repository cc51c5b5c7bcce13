/*
 * Builds a hidden seed-pouch GameObject that survives scene loads, after making sure the shared
 * materials exist. Lathe, torus, cylinder and ellipsoid geometry is collected into a PartSet
 * indexed by material and then emitted under the object's transform as "pouch". The lathe profile
 * makes the bag and its narrow neck, rope pieces tie it off, and seven seed ellipsoids sit at the
 * opening.
 */
using UnityEngine;
namespace FarmingTools.Visual; internal static class ItemModels { public static GameObject SeedPouch(){Mats.Init();var go=new GameObject("ft_seedpouch");go.SetActive(false);Object.DontDestroyOnLoad(go);var parts=new PartSet();var profile=new System.Collections.Generic.List<Vector2>{new Vector2(0,0),new Vector2(0.050f,0.004f),new Vector2(0.082f,0.030f),new Vector2(0.092f,0.075f),new Vector2(0.085f,0.120f),new Vector2(0.062f,0.160f),new Vector2(0.034f,0.185f),new Vector2(0.030f,0.200f),new Vector2(0.045f,0.225f),new Vector2(0.062f,0.245f),new Vector2(0.058f,0.250f),new Vector2(0.040f,0.232f),new Vector2(0.028f,0.215f),new Vector2(0f,0.215f)};
// The rope ring at height 0.195 hugs the neck, where the profile narrows to about 0.030–0.034. The
// two thin cylinders run outward and down from it as tie ends. The last ring is rotated 90 degrees
// about X, so it stands upright as a loop beside the rim.
MeshKit.Lathe(parts[Mats.Hide],profile,16,2,3);MeshKit.Torus(parts[Mats.Rope],new Vector3(0,0.195f,0),Quaternion.identity,0.033f,0.008f,14,6);MeshKit.Cylinder(parts[Mats.Rope],new Vector3(0.030f,0.192f,0.01f),new Vector3(0.050f,0.130f,0.03f),0.006f,5,true);MeshKit.Cylinder(parts[Mats.Rope],new Vector3(0.030f,0.192f,-0.01f),new Vector3(0.056f,0.140f,-0.02f),0.006f,5,true);MeshKit.Torus(parts[Mats.Rope],new Vector3(-0.030f,0.250f,0),Quaternion.Euler(90,0,0),0.03f,0.006f,12,5);
// Each seed steps 0.9 radians around the centre, with a radius cycling through 0.012, 0.019 and
// 0.026 via i%3. Height alternates between 0.218 and 0.222. For example, i=4 gives angle 3.6 and
// radius 0.019 at height 0.218.
for(int i=0;i<7;i++){float angle=i*0.9f,radius=0.012f+i%3*0.007f;MeshKit.Ellipsoid(parts[Mats.Seed],new Vector3(Mathf.Cos(angle)*radius,0.218f+(i%2)*0.004f,Mathf.Sin(angle)*radius),new Vector3(0.008f,0.005f,0.006f),Quaternion.Euler(0,angle*57,20),6,4);}
parts.Emit(go.transform,"pouch");return go; } }
