/*
 * Builds one JSON text in a StringBuilder and writes it to disk in a single call at the end. Run
 * appends a header, then each root through the local Root function, which calls a getter and hands
 * the value to Write. Write picks a form from the value's runtime type and recurses, and
 * WriteObject reflects over the public properties of game objects. The static _nodes counter is
 * shared by all roots of a run and reset at its start, while the depth limit and a per-root set of
 * seen pointers cap each root's expansion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MoonCleaners;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;

namespace ZenraNo.MoonSweepers;

    // Mod-side catalog inspection: the game's loaded catalogs, its static members and the scalar
    // state of a few live objects are written as JSON to catalog-dump.json in the BepInEx folder.
    // Numbers are round-trip ("R", invariant culture); lists stop after 5,000 entries.
    internal static class CatalogDump
    {
        /// <summary>
        /// WriteObject past this depth writes a ref stub instead of properties; depth grows by one
        /// for every nested dictionary, list or object.
        /// </summary>
        private const int MaxDepth = 5;
        /// <summary>
        /// Every Write call counts, nulls included; past the limit each value becomes the string
        /// (limit), while open brackets are still closed, so the JSON stays well formed.
        /// </summary>
        private const int MaxNodes = 400000;

        private static int _nodes;

        internal static bool Run(out string text)
        {
            try
            {
                // The counter is static, so it must be reset for each run; its final value is
                // reported in the summary text.
                _nodes = 0;
                var sb = new StringBuilder(1 << 20);
                var counts = new List<string>();
                // Round-trip ISO 8601 form of the current UTC time.
                sb.Append("{\n\"generated\":\"").Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                sb.Append("\",\n\"plugin\":\"").Append(Plugin.PluginVersion);
                sb.Append("\",\n\"unit\":\"dollars\",\n\"roots\":{\n");
                bool first = true;
                // A getter, or a value being written, that throws becomes an error object for that
                // root only, and the other roots are still written. Each root gets its own seen set,
                // so an object met under two roots is expanded in both.
                void Root(string name, Func<object> get)
                {
                    object v = null;
                    string err = null;
                    try { v = get(); }
                    catch (Exception e) { err = e.GetType().Name + ": " + e.Message; }
                    if (!first) sb.Append(",\n");
                    first = false;
                    sb.Append(Q(name)).Append(':');
                    if (err != null) sb.Append("{\"error\":").Append(Q(err)).Append('}');
                    else
                    {
                        // A failed write is cut back to the root's start and becomes its error object.
                        int at = sb.Length;
                        try { Write(sb, v, 0, new HashSet<IntPtr>()); }
                        catch (Exception e) { sb.Length = at; sb.Append("{\"error\":").Append(Q(e.GetType().Name + ": " + e.Message)).Append('}'); }
                    }
                    // A failed getter leaves v null, which Count reports as 1.
                    counts.Add(name + "=" + Count(v));
                }

                // Loaded assets and the static catalogs.
                Root("MoonUpgradeCatalog", () => FindAll<MoonUpgradeCatalog>());
                Root("MoonToolDefinition", () => FindAll<MoonToolDefinition>());
                Root("MoonDepotBuildDefinition", () => FindAll<MoonDepotBuildDefinition>());
                Root("MoonPrototypeCatalog.Tools", () => MoonPrototypeCatalog.Tools);
                Root("MoonPrototypeCatalog.Vehicles", () => MoonPrototypeCatalog.Vehicles);
                Root("MoonPrototypeCatalog.Inventory", () => MoonPrototypeCatalog.Inventory);
                Root("MoonPrototypeCatalog.Base", () => MoonPrototypeCatalog.Base);
                Root("MoonUpgradeTree.Nodes", () => MoonUpgradeTree.Nodes);
                Root("MoonUpgradeTree.Gear", () => MoonUpgradeTree.Gear);
                Root("MoonUpgradeTree.BranchNames", () => MoonUpgradeTree.BranchNames);
                Root("MoonUpgradeTree.BranchTaglines", () => MoonUpgradeTree.BranchTaglines);
                Root("MoonWorld.GarageOffers", () => MoonWorld.GarageOffers);
                // Root calls the getter at once, so each lambda reads the class name of its own
                // iteration.
                foreach (var cls in new[] {
                    "MoonVehicleUpgrades", "MoonUpgradeTree", "MoonPrototypeCatalog", "MoonWorld",
                    "MoonCollector", "MoonLaunchCapsule", "MoonProductionState", "MoonRobotVacuum",
                    "MoonRobotDock", "MoonWalker", "MoonDustInventory", "MoonToolbelt", "MoonLandmarks", "MoonRegions"})
                {
                    Root("static:" + cls, () => StaticsOf(cls));
                }

                // The live engine objects: scalar state only.
                Root("live:MoonWorld", () => TopLevel(UnityEngine.Object.FindFirstObjectByType<MoonWorld>()));
                Root("live:MoonWalker", () => TopLevel(UnityEngine.Object.FindFirstObjectByType<MoonWalker>()));
                Root("live:MoonCollector", () => TopLevel(UnityEngine.Object.FindFirstObjectByType<MoonCollector>()));
                Root("live:MoonPrototypeEquipment", () => TopLevel(UnityEngine.Object.FindFirstObjectByType<MoonPrototypeEquipment>()));
                Root("live:MoonRobotDock", () => TopLevel(UnityEngine.Object.FindFirstObjectByType<MoonRobotDock>()));
                Root("live:MoonDustInventory", () => TopLevel(UnityEngine.Object.FindFirstObjectByType<MoonDustInventory>()));
                sb.Append("\n}\n}\n");

                var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "catalog-dump.json");
                // UTF-8 without a byte order mark; an existing file at the path is overwritten.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                text = "catalog dump written: " + path + " (" + sb.Length + " bytes, " + _nodes + " nodes) "
                     + string.Join(" ", counts);
                return true;
            }
            catch (Exception e)
            {
                text = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets, not just
        /// scene objects; the result is an array, so Count uses its length.
        /// </summary>
        private static object FindAll<T>() where T : UnityEngine.Object =>
            Resources.FindObjectsOfTypeAll<T>();

        // public static properties AND the class constants, by reflection — a failing
        // accessor is an error entry, not an absence
        private static object StaticsOf(string cls)
        {
            // Looked up by name in the assembly that holds MoonWorld, under the MoonCleaners
            // namespace; an unknown name becomes a plain string root.
            var t = typeof(MoonWorld).Assembly.GetType("MoonCleaners." + cls);
            if (t == null) return "type not found";
            var dict = new Dictionary<string, object>();
            foreach (var p in t.GetProperties(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                // Indexers and write-only properties are skipped, since GetValue(null) cannot read
                // them.
                if (p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
                // A throwing getter arrives wrapped in a reflection exception, so the inner
                // exception's type is the one recorded.
                try { dict[p.Name] = p.GetValue(null); }
                catch (Exception e) { dict[p.Name] = "error: " + (e.InnerException ?? e).GetType().Name; }
            }
            foreach (var f in t.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                // Only constants pass; readonly and ordinary static fields are skipped, and the
                // const prefix keeps their keys apart from property names.
                if (!f.IsLiteral || f.IsInitOnly) continue;
                // A constant whose value cannot be read is dropped with no entry.
                try { dict["const " + f.Name] = f.GetRawConstantValue(); }
                catch { }
            }
            return dict;
        }

        // ONE owner's scalar state — only what is declared on the owner type itself;
        // references are not followed.
        private static object TopLevel(object o)
        {
            if (o == null) return null;
            var dict = new Dictionary<string, object>();
            // Unlike StaticsOf, only scalar-typed properties are kept, and a throwing getter is
            // left out with no error entry.
            foreach (var p in o.GetType().GetProperties(
                System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
                var pt = p.PropertyType;
                // Vector3 and Vector2 count as scalars here, and Write turns them into arrays.
                bool scalar = pt.IsPrimitive || pt.IsEnum || pt == typeof(string)
                    || pt == typeof(Il2CppSystem.Decimal) || pt == typeof(UnityEngine.Vector3) || pt == typeof(UnityEngine.Vector2);
                if (!scalar) continue;
                try { dict[p.Name] = p.GetValue(o); } catch { }
            }
            return dict;
        }

        private static int Count(object v)
        {
            // Dictionaries are checked before the general cases; a string, though enumerable,
            // counts as 1, as do null and any other single value.
            if (v is IDictionary d) return d.Count;
            if (v is Array a) return a.Length;
            if (v is ICollection c) return c.Count;
            if (v is IEnumerable e && !(v is string)) return CountEnum(e);
            return 1;
        }

        private static int CountEnum(IEnumerable e)
        {
            int n = 0;
            // If enumeration throws, the items counted so far are returned.
            try { foreach (var _ in e) n++; } catch { }
            return n;
        }

        private static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            // Null is written as an empty string.
            var t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                var c = t[i];
                // Quote and backslash are escaped; any other control character, newline and tab
                // included, becomes a space, so text is not kept exactly but the string stays
                // valid JSON.
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < 0x20) sb.Append(' ');
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// JSON has no literal for NaN or infinity, so they become null.
        /// </summary>
        private static string Num(double v) => double.IsNaN(v) || double.IsInfinity(v) ? "null" : v.ToString("R", CultureInfo.InvariantCulture);

        private static void Write(StringBuilder sb, object v, int depth, HashSet<IntPtr> seen)
        {
            // Counted before the null check, so nulls also use up the budget.
            if (++_nodes > MaxNodes) { sb.Append("\"(limit)\""); return; }
            if (v == null) { sb.Append("null"); return; }
            var t = v.GetType();
            // Strings must be matched before the IEnumerable branch, since a string enumerates its
            // chars.
            if (v is string s) { sb.Append(Q(s)); return; }
            if (v is bool b) { sb.Append(b ? "true" : "false"); return; }
            // The game's decimal is written as a double, so digits beyond double precision are
            // lost.
            if (v is Il2CppSystem.Decimal dec) { sb.Append(Num(Il2CppSystem.Decimal.ToDouble(dec))); return; }
            if (t.IsEnum) { sb.Append(Q(v.ToString())); return; }
            if (t.IsPrimitive)
            {
                // A float widens to double before formatting, so 0.1f is written as
                // 0.10000000149011612; a char becomes a one-letter string and other primitives use
                // invariant formatting.
                sb.Append(v is float f ? Num(f) : v is double db ? Num(db) : v is char ch ? Q(ch.ToString())
                    : Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            if (v is Vector2 v2) { sb.Append('[').Append(Num(v2.x)).Append(',').Append(Num(v2.y)).Append(']'); return; }
            if (v is Vector3 v3) { sb.Append('[').Append(Num(v3.x)).Append(',').Append(Num(v3.y)).Append(',').Append(Num(v3.z)).Append(']'); return; }
            if (v is Quaternion || v is Color || v is Rect || v is Bounds)
            { sb.Append(Q(v.ToString())); return; }
            // Dictionaries come before the enumerable branch so they become JSON objects, with
            // each key turned into text using the invariant culture.
            if (v is IDictionary d)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry kv in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Q(Convert.ToString(kv.Key, CultureInfo.InvariantCulture))).Append(':');
                    Write(sb, kv.Value, depth + 1, seen);
                }
                sb.Append('}');
                return;
            }
            if (v is UnityEngine.Object uobj)
            {
                // ScriptableObject assets are expanded like game objects and carry their name; any
                // other engine object is summarised by type and name only.
                if (v is ScriptableObject) { WriteObject(sb, v, depth, seen, uobj.name); return; }
                sb.Append("{\"engineObject\":").Append(Q(t.Name)).Append(",\"name\":").Append(Q(SafeName(uobj))).Append('}');
                return;
            }
            if (v is IEnumerable e)
            {
                // Managed enumerables are always written as arrays; IL2CPP ones only when IsList
                // matches, and the rest fall through to WriteObject.
                if (!(v is Il2CppObjectBase) || IsList(t))
                {
                    sb.Append('[');
                    bool first = true;
                    int c = 0;
                    try
                    {
                        foreach (var item in e)
                        {
                            if (!first) sb.Append(',');
                            first = false;
                            Write(sb, item, depth + 1, seen);
                            if (++c > 5000) break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error entry needs a separator unless the list is empty or the failed item left one.
                        if (sb[sb.Length - 1] != '[' && sb[sb.Length - 1] != ',') sb.Append(',');
                        sb.Append("\"error: ").Append(ex.GetType().Name).Append('"');
                    }
                    sb.Append(']');
                    return;
                }
            }
            // Other IL2CPP objects are expanded by reflection; any remaining value, such as a
            // managed struct, is written as its ToString text.
            if (v is Il2CppObjectBase)
            {
                WriteObject(sb, v, depth, seen, null);
                return;
            }
            sb.Append(Q(v.ToString()));
        }

        private static bool IsList(Type t)
        {
            // Walks the type and its base types, matching names by prefix, so generic names such
            // as List`1 also match.
            for (var n = t; n != null; n = n.BaseType)
                if (n.Name.StartsWith("Il2CppArrayBase", StringComparison.Ordinal) || n.Name.StartsWith("List", StringComparison.Ordinal)) return true;
            return false;
        }

        private static string SafeName(UnityEngine.Object o)
        {
            // A failing name getter gives a question mark instead of breaking the engine-object
            // summary.
            try { return o.name; } catch { return "?"; }
        }

        private static void WriteObject(StringBuilder sb, object v, int depth, HashSet<IntPtr> seen, string name)
        {
            // The pointer enters the root's seen set on first expansion, so a second meeting of
            // the same object in that root, cyclic or not, gets only the ref stub; the depth test
            // runs first, so a too-deep object is not marked seen.
            if (depth > MaxDepth || (v is Il2CppObjectBase i2 && !seen.Add(i2.Pointer)))
            { sb.Append("{\"type\":").Append(Q(v.GetType().Name)).Append(",\"ref\":true}"); return; }
            sb.Append("{\"type\":").Append(Q(v.GetType().Name));
            if (name != null) sb.Append(",\"name\":").Append(Q(name));
            // Inherited properties are included, except those declared on Il2CppObjectBase and the
            // wrapper and engine names listed below.
            foreach (var p in v.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (p.DeclaringType == typeof(Il2CppObjectBase)) continue;
                if (p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
                var pn = p.Name;
                if (pn == "Pointer" || pn == "ObjectClass" || pn == "WasCollected" || pn == "hideFlags" || pn == "name" || pn == "isActiveAndEnabled") continue;
                var pt = p.PropertyType;
                // Properties whose type is a UnityEngine non-object type are skipped, except
                // Vector2 and Vector3; engine object references are kept and summarised by Write.
                if (pt.Namespace != null && pt.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal)
                    && !typeof(UnityEngine.Object).IsAssignableFrom(pt) && pt != typeof(Vector2) && pt != typeof(Vector3)) continue;
                object val;
                // A failing getter writes an error string for that property; the leading comma
                // always fits because the type entry was written first.
                try { val = p.GetValue(v); } catch (Exception e) { sb.Append(',').Append(Q(pn)).Append(":\"error: ").Append((e.InnerException ?? e).GetType().Name).Append('"'); continue; }
                sb.Append(',').Append(Q(pn)).Append(':');
                Write(sb, val, depth + 1, seen);
            }
            sb.Append('}');
        }
    }
