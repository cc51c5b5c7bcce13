// Stand-in for the Unity engine: Instantiate, copying objects the way Unity serializes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    internal static class Cloner
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        // With no position the copy takes the original's world pose, or under a parent its local pose (unless worldSpace).
        internal static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation, Transform parent, bool worldSpace) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            switch (original)
            {
                case GameObject go:
                    return (T)(Object)CloneTree(go, position, rotation, parent, worldSpace, map);
                case Component c:
                    CloneTree(c.gameObject, position, rotation, parent, worldSpace, map);
                    return (T)map[c];
                case Material m:
                    return (T)(Object)new Material(m) { name = m.name + "(Clone)" };
                default:
                    var copy = (Object)CreateNew(original.GetType());
                    CopyFields(original, copy, original.GetType(), map, 0);
                    copy.name = original.name + "(Clone)";
                    return (T)copy;
            }
        }

        static GameObject CloneTree(GameObject root, Vector3? position, Quaternion? rotation, Transform parent, bool worldSpace,
            Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component, Component)>();
            var copy = CopyObjects(root.transform, parent, map, pairs);
            foreach (var (src, dst) in pairs) CopyFields(src, dst, src.GetType(), map, 0);
            copy.name = root.name + "(Clone)";
            if (position.HasValue || parent == null || worldSpace)
            {
                copy.transform.position = position ?? root.transform.position;
                copy.transform.rotation = rotation ?? root.transform.rotation;
            }
            if (copy.activeInHierarchy) Lifecycle.ActivateTree(copy.transform);
            return copy;
        }

        static GameObject CopyObjects(Transform src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var s = src.gameObject;
            var g = new GameObject(s.name) { layer = s.layer, tag = s.tag, hideFlags = s.hideFlags };
            g._activeSelf = s._activeSelf;
            var t = g.transform;
            map[s] = g;
            map[src] = t;
            t.localPosition = src.localPosition;
            t.localRotation = src.localRotation;
            t.localScale = src.localScale;
            if (parent != null)
            {
                t._parent = parent;
                parent._children.Add(t);
            }
            foreach (var c in s._components.ToArray())
            {
                if (c is Transform || c._destroyed) continue;
                var d = Lifecycle.Create(g, c.GetType());
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var child in src._children.ToArray()) CopyObjects(child, t, map, pairs);
            return g;
        }

        // Serialized fields: public or [SerializeField]; not static, readonly, const or [NonSerialized].
        static FieldInfo[] SerializedFields(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out var fields)) return fields;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false)
                            && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType, false))
                            list.Add(f);
                return FieldCache[type] = list.ToArray();
            }
        }

        static bool Serializable(Type t, bool element)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return !element && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return !element && Serializable(t.GetGenericArguments()[0], true);
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return true;
            if (t.Assembly == typeof(object).Assembly || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in SerializedFields(type))
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, depth));
        }

        static object CopyValue(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
                return value is Object o && map.TryGetValue(o, out var copy) ? copy : value;
            if (type.IsPrimitive || type.IsEnum) return value;
            if (type == typeof(string)) return value ?? "";
            if (type.IsValueType && type.Assembly == typeof(Object).Assembly) return value;
            if (type.IsArray)
            {
                var et = type.GetElementType();
                var src = value as Array;
                var arr = Array.CreateInstance(et, src?.Length ?? 0);
                for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(src.GetValue(i), et, map, depth), i);
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                if (value is IList src)
                    foreach (var e in src) list.Add(CopyValue(e, et, map, depth));
                return list;
            }
            // [Serializable] class or struct: copied deeply; Unity never leaves such a field null.
            if (depth >= MaxDepth) return type.IsValueType ? Activator.CreateInstance(type) : null;
            // A non-null value of a serializable subclass keeps its runtime type in the copy here,
            // while Unity copies a plain [Serializable] field by its declared type, so the
            // subclass's own fields are lost there.
            var rt = value != null && Serializable(value.GetType(), false) ? value.GetType() : type;
            var source = value ?? CreateNew(rt);
            var dst = CreateNew(rt);
            CopyFields(source, dst, rt, map, depth + 1);
            return dst;
        }

        static object CreateNew(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }
    }
}
