// Stand-in for Unity's Instantiate: clones objects and GameObject hierarchies, copying serialized fields as Unity does.
#pragma warning disable SYSLIB0050 // [Serializable]/[NonSerialized] are what Unity's serializer reads
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        public static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

            if (original is GameObject || original is Component)
            {
                var srcGo = original as GameObject ?? ((Component)original).gameObject;
                var clone = CloneHierarchy(srcGo, map, true);
                clone.name = srcGo.name + "(Clone)";
                Place(clone.transform, srcGo.transform, parent, worldSpace, position, rotation);
                foreach (var pair in new List<KeyValuePair<object, object>>(map))
                    if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, pair.Value, map, sc.GetType(), 0);
                clone.SetActiveSelfSilently(srcGo.activeSelf);
                LifeCycle.RefreshHierarchy(clone);
                return (Object)map[original];
            }

            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                map[so] = copy;
                CopyFields(so, copy, map, so.GetType(), 0);
                copy.name = so.name + "(Clone)";
                LifeCycle.ScriptableObjectCreated(copy);
                return copy;
            }

            var asset = original.ShallowCopy();
            asset.name = original.name + "(Clone)";
            return asset;
        }

        static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map, bool root)
        {
            var go = new GameObject(src.name);
            go.SetActiveSelfSilently(root ? false : src.activeSelf);
            go.layer = src.layer;
            go.tag = src.tag;
            go.isStatic = src.isStatic;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            foreach (var c in src.ComponentsSnapshot())
            {
                if (c.m_Destroyed) continue;
                var cc = go.AddComponentWithoutMessages(c.GetType());
                if (c is Transform st) ((Transform)cc).CopyPose(st);
                else if (c is Behaviour sb) ((Behaviour)cc).m_Enabled = sb.m_Enabled;
                map[c] = cc;
            }
            foreach (var child in src.transform.ChildrenSnapshot())
            {
                var cg = CloneHierarchy(child.gameObject, map, false);
                cg.transform.SetParent(go.transform, false);
            }
            return go;
        }

        static void Place(Transform clone, Transform src, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (position.HasValue)
            {
                if (parent != null) clone.SetParent(parent, false);
                clone.position = position.Value;
                clone.rotation = rotation ?? Quaternion.identity;
                return;
            }
            if (parent == null || worldSpace)
            {
                clone.position = src.position;
                clone.rotation = src.rotation;
                if (parent != null) { clone.localScale = src.lossyScale; clone.SetParent(parent, true); }
                return;
            }
            clone.SetParent(parent, false);
        }

        // ---- field copying ----
        static FieldInfo[] Fields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                     && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    bool engine = t.Assembly == s_Engine;
                    foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (engine ? IsEngineState(fi) : IsSerialized(fi)) list.Add(fi);
                }
                f = list.ToArray();
                s_Fields[type] = f;
                return f;
            }
        }

        // Engine components keep their whole state in their fields (Unity serializes it natively); events and delegates excepted.
        static bool IsEngineState(FieldInfo fi) =>
            !fi.IsInitOnly && !fi.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(fi.FieldType);

        static bool IsSerialized(FieldInfo fi)
        {
            if (fi.IsInitOnly || fi.IsLiteral || fi.IsNotSerialized) return false;
            if (!fi.IsPublic && !fi.IsDefined(typeof(SerializeField), false) && !fi.IsDefined(typeof(SerializeReference), false)) return false;
            return IsSerializableType(fi.FieldType, true);
        }

        static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.IsGenericTypeDefinition || t.IsInterface || t.IsPointer) return false;
            if (t.Assembly == s_Engine && t.IsValueType) return true;
            if (typeof(UnityEventBase).IsAssignableFrom(t)) return true;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;   // Unity serializes no other .NET type (HashSet, Dictionary...): a clone keeps its own
            return t.IsSerializable && (t.IsValueType || !t.IsAbstract);
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map, Type type, int depth)
        {
            foreach (var fi in Fields(type))
            {
                object v = fi.GetValue(src);
                fi.SetValue(dst, CloneValue(v, fi.FieldType, map, depth + 1, fi.DeclaringType.Assembly == s_Engine));
            }
        }

        static object CloneValue(object v, Type declared, Dictionary<object, object> map, int depth, bool engine)
        {
            if (v == null)
            {
                // Unity's serializer never leaves a serializable class or string field null.
                if (!engine && declared == typeof(string)) return "";
                if (!engine && depth <= MaxDepth && declared.IsClass && !declared.IsAbstract && declared != typeof(string)
                    && !typeof(Object).IsAssignableFrom(declared) && (declared.IsSerializable || declared.IsArray || IsList(declared)))
                {
                    if (declared.IsArray) return Array.CreateInstance(declared.GetElementType(), 0);
                    return New(declared);
                }
                return null;
            }
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (v is UnityEventBase) return New(t) ?? v;
            if (depth > MaxDepth) return engine ? v : null;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CloneValue(arr.GetValue(i), t.GetElementType(), map, depth + 1, engine), i);
                return copy;
            }
            if (IsList(t))
            {
                var src = (IList)v;
                var copy = (IList)Activator.CreateInstance(t, src.Count);
                var et = t.GetGenericArguments()[0];
                foreach (var item in src) copy.Add(CloneValue(item, et, map, depth + 1, engine));
                return copy;
            }
            if (t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly)
            {
                if (map.TryGetValue(v, out var done)) return done;
                var copy = New(t);
                if (copy == null) return v;
                map[v] = copy;
                CopyFields(v, copy, map, t, depth);
                return copy;
            }
            return v;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
            catch (Exception) { return null; }
        }
    }
}
