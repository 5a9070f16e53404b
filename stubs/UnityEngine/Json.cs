// Stand-in for Unity's JsonUtility: not Unity; only the members src/ calls. Follows Unity's serializer rules: public
// and [SerializeField] instance fields (not readonly, not [NonSerialized]) of the object and of nested [Serializable]
// types and Unity structs; List<T> and arrays; enums as numbers; null strings, lists and objects written as empty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType(), 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                // Unity's FromJson throws an ArgumentException rather than create a new
                // MonoBehaviour or ScriptableObject from JSON; this stub builds any type through
                // Create, those included, and fills its fields.
                object target = Create(typeof(T));
                ReadObject(target, typeof(T), doc.RootElement);
                return (T)target;
            }
        }

        // ---- which fields ----

        private static bool IsUnityStruct(Type t) => t.IsValueType && !t.IsPrimitive && !t.IsEnum && t.Assembly == typeof(Object).Assembly;
        private static bool IsComposite(Type t) =>
            !typeof(Object).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && (IsUnityStruct(t) ||
            (t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System")));
        private static bool IsSimple(Type t) => t == typeof(string) || t.IsEnum || (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr));
        private static Type ElementType(Type t) =>
            t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType() :
            t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        private static bool IsSupported(Type t)
        {
            var e = ElementType(t);
            if (e != null) return ElementType(e) == null && (IsSimple(e) || IsComposite(e));
            return IsSimple(t) || IsComposite(t);
        }

        private static FieldInfo[] Fields(Type t)
        {
            if (FieldCache.TryGetValue(t, out var cached)) return cached;
            var chain = new List<Type>();
            for (var x = t; x != null && x != typeof(object) && x != typeof(ValueType); x = x.BaseType) chain.Insert(0, x);
            var list = new List<FieldInfo>();
            foreach (var x in chain)
                foreach (var f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && IsSupported(f.FieldType))
                        list.Add(f);
            return FieldCache[t] = list.ToArray();
        }

        private static object Create(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
        }

        // ---- writing ----

        private static void WriteObject(StringBuilder sb, object obj, Type t, int depth)
        {
            sb.Append('{');
            if (depth <= MaxDepth)
            {
                bool first = true;
                foreach (var f in Fields(t))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, f.Name);
                    sb.Append(':');
                    WriteValue(sb, f.GetValue(obj), f.FieldType, depth + 1);
                }
            }
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object v, Type t, int depth)
        {
            var e = ElementType(t);
            if (e != null)
            {
                sb.Append('[');
                bool first = true;
                if (v != null)
                    foreach (var item in (IEnumerable)v)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteValue(sb, item, e, depth);
                    }
                sb.Append(']');
            }
            else if (t == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            else if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d)) { WriteString(sb, d.ToString(CultureInfo.InvariantCulture)); return; }
                string s = t == typeof(float) ? ((float)v).ToString("R", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture);
                sb.Append(s);
                if (s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) sb.Append(".0");
            }
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else WriteObject(sb, v ?? Create(t), t, depth);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading: fields missing from the JSON or of the wrong kind keep their values ----

        private static void ReadObject(object target, Type t, JsonElement obj)
        {
            foreach (var f in Fields(t))
                if (obj.TryGetProperty(f.Name, out var el)) f.SetValue(target, ReadValue(f.FieldType, el, f.GetValue(target)));
        }

        private static object ReadValue(Type t, JsonElement el, object existing)
        {
            var e = ElementType(t);
            if (e != null)
            {
                if (el.ValueKind != JsonValueKind.Array) return existing;
                var items = new List<object>();
                foreach (var item in el.EnumerateArray()) items.Add(ReadValue(e, item, IsSimple(e) ? Default(e) : Create(e)));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(e, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (t == typeof(string)) return el.ValueKind == JsonValueKind.String ? el.GetString() : existing;
            if (t == typeof(bool))
                return el.ValueKind == JsonValueKind.True ? true : el.ValueKind == JsonValueKind.False ? false : existing;
            if (t == typeof(float) || t == typeof(double))
            {
                double d;
                if (el.ValueKind == JsonValueKind.Number) d = el.GetDouble();
                else if (el.ValueKind != JsonValueKind.String || !double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return existing;
                return t == typeof(float) ? (object)(float)d : d;
            }
            if (t.IsEnum || t.IsPrimitive)
            {
                if (el.ValueKind != JsonValueKind.Number) return existing;
                long n = el.TryGetInt64(out long l) ? l : (long)el.GetDouble();
                return t.IsEnum ? Enum.ToObject(t, n) : Convert.ChangeType(n, t, CultureInfo.InvariantCulture);
            }
            if (el.ValueKind != JsonValueKind.Object) return existing;
            object target = existing ?? Create(t);
            ReadObject(target, t, el);
            return target;
        }

        private static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;
    }
}
