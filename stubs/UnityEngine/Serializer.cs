// Stand-in for Unity's deserializer, the part that scene objects and placeholder asset bundles need:
// a loaded object's serialized fields are never null (strings load empty, arrays and lists empty,
// a script's [Serializable] classes and GUIStyle as new objects, down to Unity's depth of 7), and
// inspector values given as JSON are written into the serialized fields by name. Missing art
// (BlankArt) is a blank placeholder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        const BindingFlags SerializedFields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// Fills the serialized fields left null, as Unity's deserializer leaves a loaded object.
        public static T Deserialized<T>(T target) { Deserialized(target, 0); return target; }

        static void Deserialized(object target, int depth)
        {
            if (target == null || depth >= 7) return;
            foreach (FieldInfo f in Serialized(target.GetType()))
            {
                object value = f.GetValue(target);
                if (value == null)
                {
                    value = NewLoaded(f.FieldType);
                    if (value == null) continue;
                    f.SetValue(target, value);
                }
                if (value is IList list) { foreach (object item in list) if (item != null && Loadable(item.GetType())) Deserialized(item, depth + 1); }
                else if (Loadable(value.GetType())) Deserialized(value, depth + 1);
            }
        }

        static IEnumerable<FieldInfo> Serialized(Type type)
        {
            for (Type t = type; t != null && t != typeof(object) && t.Namespace != "UnityEngine"; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(SerializedFields))
                    if (!f.IsLiteral && !f.IsInitOnly && ObjectCloner.IsSerialized(f)) yield return f;
        }

        static bool Loadable(Type t) { return t.IsClass && t.Namespace != "UnityEngine" && ObjectCloner.IsUserSerializable(t); }

        /// The value Unity loads for a missing field of the type; null for object references and values.
        static object NewLoaded(Type t)
        {
            if (t == typeof(string)) return string.Empty;
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return System.Activator.CreateInstance(t);
            if (t == typeof(GUIStyle)) return new GUIStyle();
            if (Loadable(t) && t.GetConstructor(Type.EmptyTypes) != null) return System.Activator.CreateInstance(t);
            return null;
        }

        /// Writes an inspector value given as JSON (string, number, bool, enum name, array, object of fields, or of an engine type's properties) into a serialized field.
        public static void SetSerialized(object target, string field, string json)
        {
            FieldInfo f = null;
            foreach (FieldInfo candidate in Serialized(target.GetType())) if (candidate.Name == field) { f = candidate; break; }
            // an engine component keeps its serialized values in its public fields (e.g. a BoxCollider) or behind properties (e.g. MeshRenderer)
            if (f == null && target.GetType().Namespace == "UnityEngine") f = target.GetType().GetField(field);
            PropertyInfo property = f == null && target.GetType().Namespace == "UnityEngine" ? target.GetType().GetProperty(field) : null;
            if (f == null && (property == null || !property.CanWrite)) throw new ArgumentException("no serialized field " + field + " in " + target.GetType().Name);
            using (JsonDocument doc = JsonDocument.Parse(json))
                if (f == null) property.SetValue(target, FromJson(doc.RootElement, property.PropertyType));
                else f.SetValue(target, FromJson(doc.RootElement, f.FieldType));
        }

        static object FromJson(JsonElement e, Type t)
        {
            if (e.ValueKind == JsonValueKind.Null) return null;
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            if (t.IsEnum) return e.ValueKind == JsonValueKind.String ? Enum.Parse(t, e.GetString()) : Enum.ToObject(t, e.GetInt64());
            if (t.IsPrimitive) return Convert.ChangeType(e.ValueKind == JsonValueKind.String ? (object)e.GetString() : e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False ? (object)e.GetBoolean() : e.GetDouble(), t, System.Globalization.CultureInfo.InvariantCulture);
            if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                IList items = (IList)System.Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (JsonElement item in e.EnumerateArray()) items.Add(FromJson(item, element));
                if (!t.IsArray) return items;
                Array array = Array.CreateInstance(element, items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            // a material given by its values starts blank, as BlankArt gives one
            object value = t == typeof(Material) ? new Material(new Shader(string.Empty)) : System.Activator.CreateInstance(t);
            foreach (JsonProperty p in e.EnumerateObject())
            {
                FieldInfo f = null;
                foreach (FieldInfo candidate in Serialized(t)) if (candidate.Name == p.Name) { f = candidate; break; }
                if (f == null && t.Namespace == "UnityEngine") f = t.GetField(p.Name);   // an engine value type (e.g. Vector3)
                // an engine type (e.g. GUIStyle) keeps its serialized values behind properties
                PropertyInfo property = f == null && t.Namespace == "UnityEngine" ? t.GetProperty(p.Name) : null;
                if (property != null && property.CanWrite) { property.SetValue(value, FromJson(p.Value, property.PropertyType)); continue; }
                if (f == null) throw new ArgumentException("no serialized field " + p.Name + " in " + t.Name);
                f.SetValue(value, FromJson(p.Value, f.FieldType));
            }
            return value;
        }

        /// No art exists: the art references that a placeholder object's inspector held (skins, textures,
        /// materials) get a blank one each.
        public static T BlankArt<T>(T target) where T : Component
        {
            foreach (FieldInfo f in Serialized(target.GetType()))
            {
                if (f.GetValue(target) != null) continue;
                if (f.FieldType == typeof(GUISkin)) f.SetValue(target, new GUISkin());
                else if (f.FieldType == typeof(Texture2D) || f.FieldType == typeof(Texture)) f.SetValue(target, new Texture2D(4, 4));
                else if (f.FieldType == typeof(Material)) f.SetValue(target, new Material(new Shader(string.Empty)));
            }
            return target;
        }

        /// A loaded prefab is an asset, not a scene object: active, but never awake, updated or found.
        internal static void MakeAsset(GameObject go)
        {
            go.activeFlag = true;
            gameObjects.Remove(go);
            foreach (Component c in go.components) if (c is MonoBehaviour mb) behaviours.Remove(mb);
        }
    }
}
