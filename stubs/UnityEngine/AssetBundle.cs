// Stand-in for UnityEngine's AssetBundle, AssetBundleCreateRequest and TextAsset.
// No art exists, so a bundle is a placeholder: a small UTF-8 text file instead of a Unity .unity3d file.
// Placeholder bundle format, one entry per line; blank lines and lines starting with # are skipped,
// and an indented line goes on with the entry above it:
//     name: asset_list          the main object's name (optional; default "placeholder")
//     component: AssetList      a game component type (short or full name) that the main object carries;
//     component: Badges         one line per component, added in this order
//     AssetList.assets = [ {"resourceName": "AtmoSkin", "usageFlags": {"gui": true}} ]
//                               an inspector value: Component.field = JSON (string, number, bool, enum
//                               name, array, or object of a [Serializable] class's fields), or for a
//                               field that holds a component, the type name of the main object's own one
// mainAsset (and Load of any name, LoadAll) is one blank GameObject with those components, loaded as
// Unity loads a prefab: the serialized fields not given are blank (never null: EngineHost.Deserialized;
// the art it referenced: EngineHost.BlankArt),
// and it is an asset, not a scene object (no Awake or Update; Instantiate makes the live copy).
// Data in any other form (a real bundle) gives no bundle (null).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        GameObject main;

        public Object mainAsset { get { return main; } }
        public Object Load(string name) { return main; }
        public Object Load(string name, Type type) { return Pick(type); }
        public Object[] LoadAll() { return main != null ? new Object[] { main } : new Object[0]; }
        public Object[] LoadAll(Type type) { Object o = Pick(type); return o != null ? new Object[] { o } : new Object[0]; }
        public bool Contains(string name) { return main != null; }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects && main != null) Object.Destroy(main);
            main = null;
        }

        Object Pick(Type type)
        {
            if (main == null || type == null || type.IsAssignableFrom(typeof(GameObject))) return main;
            return typeof(Component).IsAssignableFrom(type) ? main.GetComponent(type) : null;
        }

        public static AssetBundleCreateRequest CreateFromMemory(byte[] binary) { return new AssetBundleCreateRequest(Parse(binary)); }

        internal static AssetBundle Parse(byte[] data)
        {
            if (data == null) return null;
            string objectName = "placeholder";
            List<string> components = new List<string>();
            List<string> values = new List<string>();
            foreach (string raw in Encoding.UTF8.GetString(data).Replace("\r", string.Empty).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (char.IsWhiteSpace(raw[0]) && values.Count > 0) { values[values.Count - 1] += " " + line; continue; }
                int colon = line.IndexOf(':'), eq = line.IndexOf('=');
                if (eq > 0 && (colon < 0 || eq < colon)) { values.Add(line); continue; }
                if (colon < 0) return null;
                string key = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (key == "name") objectName = value;
                else if (key == "component") components.Add(value);
                else return null;
            }
            GameObject go = new GameObject(objectName);
            go.active = false;
            foreach (string c in components)
            {
                Type t = null;
                try { t = EngineHost.FindType(c); } catch (ArgumentException) { }
                if (t == null) Debug.LogWarning("Placeholder asset bundle: no component type " + c);
                else go.AddComponent(t);
            }
            foreach (string entry in values)
            {
                int eq = entry.IndexOf('='), dot = entry.IndexOf('.');
                string type = entry.Substring(0, dot).Trim(), field = entry.Substring(dot + 1, eq - dot - 1).Trim();
                Component target = null;
                foreach (Component c in go.components) if (c.GetType().Name == type || c.GetType().FullName == type) target = c;
                System.Reflection.FieldInfo f = target == null ? null : target.GetType().GetField(field);
                if (target == null) Debug.LogWarning("Placeholder asset bundle " + objectName + ": no component " + type);
                else if (typeof(Component).IsAssignableFrom(f?.FieldType))
                    f.SetValue(target, go.GetComponent(entry.Substring(eq + 1).Trim().Trim('"')));
                else EngineHost.SetSerialized(target, field, entry.Substring(eq + 1).Trim());
            }
            foreach (Component c in go.components) EngineHost.BlankArt(EngineHost.Deserialized(c));
            EngineHost.MakeAsset(go);
            AssetBundle bundle = new AssetBundle();
            bundle.name = objectName;
            bundle.main = go;
            return bundle;
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        readonly AssetBundle bundle;
        internal AssetBundleCreateRequest(AssetBundle b) { bundle = b; }
        public AssetBundle assetBundle { get { return bundle; } }
    }

    public class TextAsset : Object
    {
        byte[] data;
        public TextAsset() : this(string.Empty) { }
        public TextAsset(string text) { name = string.Empty; data = Encoding.UTF8.GetBytes(text ?? string.Empty); }
        public TextAsset(byte[] bytes) { name = string.Empty; data = bytes; }   // the host's scene: a binary text asset
        public string text { get { return Encoding.UTF8.GetString(data); } }
        public byte[] bytes { get { return data; } }
        public override string ToString() { return text; }
    }
}
