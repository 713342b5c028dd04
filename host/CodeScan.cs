// What the scene must hold, read from the program's compiled code: the components it finds at run time and the fields it instantiates.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Host
{
    public static class CodeScan
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly Dictionary<short, OpCode> s_OpCodes = new Dictionary<short, OpCode>();
        static bool s_Scanned;
        static readonly List<Type> s_Found = new List<Type>();
        static readonly HashSet<FieldInfo> s_Instantiated = new HashSet<FieldInfo>();
        static readonly Dictionary<FieldInfo, List<Type>> s_TakenFromClone = new Dictionary<FieldInfo, List<Type>>();
        static readonly HashSet<Type> s_Made = new HashSet<Type>();
        static readonly HashSet<MethodBase> s_Called = new HashSet<MethodBase>();

        // Component types the code looks up in the scene (FindObjectOfType<T> and its kin, Singleton<T>.main, a static Instance), less
        // those it makes itself (Instantiate<T>, AddComponent<T>).
        public static IReadOnlyList<Type> FoundTypes { get { Scan(); return s_Found; } }

        // Component types the code makes at run time.
        public static bool IsMadeByCode(Type t) { Scan(); return s_Made.Contains(t); }

        // True for a method the program's code calls.
        public static bool IsCalled(MethodBase method) { Scan(); return s_Called.Contains(method); }

        // True for a field whose value the code passes to Instantiate: a prefab.
        public static bool IsInstantiated(FieldInfo field) { Scan(); return s_Instantiated.Contains(Normal(field)); }

        // The component types the code gets from a clone of that prefab field (GetComponent<T> after the Instantiate).
        public static IReadOnlyList<Type> TakenFromClone(FieldInfo field)
        {
            Scan();
            return s_TakenFromClone.TryGetValue(Normal(field), out var list) ? list : (IReadOnlyList<Type>)Array.Empty<Type>();
        }

        static FieldInfo Normal(FieldInfo f) => f.DeclaringType.GetField(f.Name, All) ?? f;

        struct Instr
        {
            public OpCode Op;
            public int Token;
        }

        static void Scan()
        {
            if (s_Scanned) return;
            s_Scanned = true;
            foreach (var fi in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (fi.GetValue(null) is OpCode op) s_OpCodes[op.Value] = op;

            var asm = Scene.ProgramAssembly;
            if (asm == null) return;
            var found = new HashSet<Type>();
            foreach (var type in Scene.ProgramTypes)
            {
                MethodBase[] methods;
                try
                {
                    var list = new List<MethodBase>(type.GetMethods(All));
                    list.AddRange(type.GetConstructors(All));
                    methods = list.ToArray();
                }
                catch (Exception) { continue; }
                foreach (var m in methods)
                {
                    List<Instr> code;
                    try { code = Read(m); }
                    catch (Exception) { continue; }
                    if (code == null) continue;
                    Look(m, code, found);
                }
            }
            foreach (var t in found)
                if (typeof(UnityEngine.Component).IsAssignableFrom(t) && t.Assembly == asm && !t.IsAbstract && !t.ContainsGenericParameters && !s_Made.Contains(t))
                    s_Found.Add(t);
            s_Found.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
        }

        static List<Instr> Read(MethodBase m)
        {
            var body = m.GetMethodBody();
            var il = body?.GetILAsByteArray();
            if (il == null) return null;
            var list = new List<Instr>();
            int i = 0;
            while (i < il.Length)
            {
                short value = il[i++];
                if (value == 0xFE) value = (short)(0xFE00 | il[i++]);
                if (!s_OpCodes.TryGetValue(value, out var op)) return list;
                int token = 0;
                switch (op.OperandType)
                {
                    case OperandType.InlineNone: break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar: i += 1; break;
                    case OperandType.InlineVar: i += 2; break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR: i += 8; break;
                    case OperandType.InlineSwitch:
                        int n = BitConverter.ToInt32(il, i);
                        i += 4 + 4 * n;
                        break;
                    default:
                        token = BitConverter.ToInt32(il, i);
                        i += 4;
                        break;
                }
                list.Add(new Instr { Op = op, Token = token });
            }
            return list;
        }

        static void Look(MethodBase m, List<Instr> code, HashSet<Type> found)
        {
            var module = m.Module;
            Type[] typeArgs = m.DeclaringType != null && m.DeclaringType.IsGenericType ? m.DeclaringType.GetGenericArguments() : null;
            Type[] methodArgs = m.IsGenericMethod ? m.GetGenericArguments() : null;
            // fields loaded since the last statement boundary: the arguments of the call to come
            var loaded = new List<FieldInfo>();
            FieldInfo pendingPrefab = null;
            int pendingAt = 0;
            for (int i = 0; i < code.Count; i++)
            {
                var ins = code[i];
                if (ins.Op == OpCodes.Ldfld || ins.Op == OpCodes.Ldsfld)
                {
                    try { var f = module.ResolveField(ins.Token, typeArgs, methodArgs); if (f != null) loaded.Add(f); }
                    catch (Exception) { }
                    continue;
                }
                if (ins.Op.FlowControl == FlowControl.Branch || ins.Op.FlowControl == FlowControl.Cond_Branch || ins.Op.FlowControl == FlowControl.Return
                    || ins.Op == OpCodes.Pop || ins.Op.Name.StartsWith("stloc") || ins.Op == OpCodes.Stfld || ins.Op == OpCodes.Stsfld)
                {
                    loaded.Clear();
                    continue;
                }
                if (ins.Op != OpCodes.Call && ins.Op != OpCodes.Callvirt) continue;
                MethodBase callee;
                try { callee = module.ResolveMethod(ins.Token, typeArgs, methodArgs); }
                catch (Exception) { continue; }
                if (callee == null) continue;
                s_Called.Add(callee);
                string name = callee.Name;
                var declaring = callee.DeclaringType;

                if (declaring == typeof(UnityEngine.Object) && callee.IsGenericMethod &&
                    (name.StartsWith("FindObjectOfType") || name.StartsWith("FindObjectsOfType") || name.StartsWith("FindFirstObjectByType")
                     || name.StartsWith("FindAnyObjectByType") || name.StartsWith("FindObjectsByType")))
                {
                    found.Add(callee.GetGenericArguments()[0]);
                }
                else if (name == "get_main" && declaring != null && declaring.IsGenericType && declaring.Name.StartsWith("Singleton"))
                {
                    found.Add(declaring.GetGenericArguments()[0]);
                }
                else if (name == "get_Instance" && callee.IsStatic && declaring != null && ((MethodInfo)callee).ReturnType == declaring)
                {
                    found.Add(declaring);
                }
                else if (name == "AddComponent" && callee.IsGenericMethod)
                {
                    s_Made.Add(callee.GetGenericArguments()[0]);
                }
                else if (name == "Instantiate" && declaring == typeof(UnityEngine.Object))
                {
                    if (callee.IsGenericMethod && typeof(UnityEngine.Component).IsAssignableFrom(callee.GetGenericArguments()[0]))
                        s_Made.Add(callee.GetGenericArguments()[0]);
                    // The prefab is the first argument: of the engine objects loaded from fields for this call, the one named a prefab,
                    // else the first.
                    FieldInfo prefab = null;
                    foreach (var f in loaded)
                    {
                        if (!typeof(UnityEngine.Object).IsAssignableFrom(Scene.ElementType(f.FieldType))) continue;
                        if (prefab == null || (f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0
                                               && prefab.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) < 0)) prefab = f;
                    }
                    loaded.Clear();
                    if (prefab != null)
                    {
                        prefab = Normal(prefab);
                        s_Instantiated.Add(prefab);
                        pendingPrefab = prefab;
                        pendingAt = i;
                    }
                }
                else if (pendingPrefab != null && i - pendingAt <= 30 && callee.IsGenericMethod && name.StartsWith("GetComponent") && !name.StartsWith("GetComponents"))
                {
                    var t = callee.GetGenericArguments()[0];
                    if (!s_TakenFromClone.TryGetValue(pendingPrefab, out var list)) s_TakenFromClone[pendingPrefab] = list = new List<Type>();
                    if (!t.IsInterface && !list.Contains(t)) list.Add(t);
                }
            }
        }
    }
}
