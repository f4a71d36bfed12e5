// Stand-in for the game's SI.* framework pieces other than the bindings: the subsystem registry and
// the column data collections (SI.Core), menu event contexts (SI.Bindable.Events), translations
// (SI.Translation), the image element (SI.UI) and dynamic data references (SI.Match).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UIElements;

namespace SI.Core
{
    /// <summary>Registry of the game's running subsystems, one per type.</summary>
    public static class GameSubsystems
    {
        private static readonly List<object> todos = new();

        /// <summary>The registered subsystem of type T (or derived from it), or null.</summary>
        public static T Get<T>() where T : class
        {
            lock (todos)
                foreach (var s in todos) if (s is T t) return t;
            return null;
        }

        public static void Register(object subsystem)
        {
            lock (todos) { todos.RemoveAll(s => s.GetType() == subsystem.GetType()); todos.Add(subsystem); }
        }
    }

    /// <summary>A named column of a data collection.</summary>
    public class DataSet : Il2CppSystem.Object
    {
        public string Name { get; set; }
        public virtual int Count => 0;
        public DataSet() { }
    }

    public class IntDataSet : DataSet
    {
        public Il2CppSystem.Collections.Generic.List<int> m_rows = new();
        public override int Count => m_rows?.Count ?? 0;
    }

    public class StringDataSet : DataSet
    {
        public Il2CppSystem.Collections.Generic.List<string> m_rows = new();
        public override int Count => m_rows?.Count ?? 0;
    }

    public class BoolDataSet : DataSet
    {
        public Il2CppSystem.Collections.Generic.List<bool> m_rows = new();
        public override int Count => m_rows?.Count ?? 0;
    }

    /// <summary>A table asset: columns of equal length, one row per entry of a grid.</summary>
    public class DataCollection : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<DataSet> ColumnData { get; set; } = new();
        /// <summary>Rows in the table (the first column's length).</summary>
        public int Rows => ColumnData != null && ColumnData.Count > 0 ? ColumnData[0]?.Count ?? 0 : 0;
        public bool Ativa { get; private set; }

        public DataCollection() { }

        /// <summary>Unity message when the asset is loaded/enabled.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { Ativa = true; }
    }
}

namespace SI.Translation
{
    /// <summary>A translated text.</summary>
    public class Translation : Il2CppSystem.Object
    {
        public string m_text;
        public Translation(string text) { m_text = text; }
        public override string ToString() => m_text;
    }

    /// <summary>Names a text: its numeric id in the game's tables and a string key.</summary>
    public struct TranslationID
    {
        public int GameID;
        public string Key;
        public TranslationID(int gameId, string key) { GameID = gameId; Key = key; }
        public string GetTranslatedString() => TranslationManager.GetTranslationFromID(this)?.ToString();
        public override string ToString() => $"{GameID}:{Key}";
    }

    /// <summary>The current language and its text table.</summary>
    public class TranslationManager : Il2CppSystem.Object
    {
        public static string CurrentLanguage { get; set; } = "English";
        /// <summary>Text per id in the current language.</summary>
        public static readonly Dictionary<int, string> Textos = new();

        public static void Definir(int gameId, string texto) => Textos[gameId] = texto;

        /// <summary>The text of the id; an id not in the table gives its key as text.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Translation GetTranslationFromID(TranslationID id) =>
            new Translation(Textos.TryGetValue(id.GameID, out var t) ? t : id.Key ?? "");

        /// <summary>A translation made from literal text.</summary>
        public static Translation Format(string text) => new Translation(text);
    }
}

namespace SI.Bindable.Events
{
    /// <summary>An event raised by a menu item; a context fills it with its own data.</summary>
    public class EventContextBase : Il2CppSystem.Object
    {
        public EventContextBase() { }

        /// <summary>A copy with the same field values and its own native identity.</summary>
        public EventContextBase Copy()
        {
            var c = (EventContextBase)Activator.CreateInstance(GetType());
            for (var t = GetType(); t != null && t != typeof(Il2CppSystem.Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(c, f.GetValue(this));
            return c;
        }

        /// <summary>Writes this context's data into the event about to be dispatched.</summary>
        public virtual void FillEvent(Il2CppSystem.Object evt) { }
    }

    /// <summary>The event that asks a tab view to show a page.</summary>
    public class OpenTabEvent : Il2CppSystem.Object
    {
        public string m_target;
        public AssetReferenceT<VisualTreeAsset> m_template;
    }

    /// <summary>Opens a page (m_template) in the tab view named m_target.</summary>
    public class OpenTabEventContext : EventContextBase
    {
        public string m_target;
        public AssetReferenceT<VisualTreeAsset> m_template;

        public OpenTabEventContext() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FillEvent(Il2CppSystem.Object evt)
        {
            if (evt is OpenTabEvent e) { e.m_target = m_target; e.m_template = m_template; }
        }
    }

    /// <summary>The events of a menu item (m_bytes: the serialized form, when loaded from an asset).</summary>
    public class EventList : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<EventContextBase> Events { get; set; }
        public Il2CppStructArray<byte> m_bytes;
        public int Count => Events?.Length ?? 0;

        public EventList(Il2CppReferenceArray<EventContextBase> events) { Events = events; }
    }
}

namespace SI.UI
{
    /// <summary>The game's image element: shows the texture of an addressable id.</summary>
    public class Image : UnityEngine.UIElements.Image
    {
        /// <summary>Where textures for addressable ids come from (set by the host).</summary>
        public static Func<string, Texture2D> Fonte;
        public string m_addressableID;
        /// <summary>The texture loaded for the current id, kept while shown.</summary>
        public Texture2D m_retainedTexture;

        public Image() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetImage(string addressableID, Il2CppSystem.Object context)
        {
            m_addressableID = addressableID;
            var t = addressableID == null ? null : Fonte?.Invoke(addressableID);
            m_retainedTexture = t;
            image = t;
        }
    }
}

namespace SI.Match
{
    /// <summary>A reference to a piece of live game data (e.g. a person's character settings).</summary>
    public class DynamicReference : Il2CppSystem.Object
    {
        public int m_uniqueId;
        public object m_value;
        public DynamicReference(int uniqueId, object value) { m_uniqueId = uniqueId; m_value = value; }
    }
}
