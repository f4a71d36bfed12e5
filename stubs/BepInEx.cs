// Stand-in for BepInEx 6 (IL2CPP build), the plug-in loader: the plug-in attribute, Paths,
// PluginInfo, BasePlugin, the IL2CPP chainloader's plug-in table, configuration files and logging.
// The host (the example) fills Paths and loads plug-ins through IL2CPPChainloader.Instance.Carregar.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    /// <summary>BepInEx's folders; the host sets them before loading plug-ins.</summary>
    public static class Paths
    {
        /// <summary>
        /// Settable from outside here, and they default to the working directory; in BepInEx the
        /// preloader fills these from the game's location, and their setters are not public.
        /// </summary>
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string PluginPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "plugins");
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

        /// <summary>Sets every folder from the game's root, the way BepInEx lays them out.</summary>
        public static void DefinirRaiz(string raiz)
        {
            GameRootPath = raiz;
            BepInExRootPath = Path.Combine(raiz, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
        public string Location { get; internal set; }
        public string TypeName { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using Il2CppInterop.Runtime.Injection;
    using Il2CppInterop.Runtime.InteropTypes;

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                       ?? throw new InvalidOperationException($"{GetType().FullName} sem [BepInPlugin]");
            Log = Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public abstract void Load();

        /// <summary>Registers T with the class injector and adds it to BepInEx's persistent manager object.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase => IL2CPPChainloader.AddUnityComponent<T>();
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();
        /// <summary>GUID -> loaded plug-in.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
        public event Action<PluginInfo> PluginLoaded;

        private static UnityEngine.GameObject gerente;

        /// <summary>The object BepInEx keeps its plug-ins' components on: never destroyed, hidden.</summary>
        public static UnityEngine.GameObject ManagerObject
        {
            get
            {
                if (gerente == null)
                {
                    gerente = new UnityEngine.GameObject("BepInEx_Manager");
                    gerente.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                    UnityEngine.Object.DontDestroyOnLoad(gerente);
                }
                return gerente;
            }
        }

        public static T AddUnityComponent<T>() where T : Il2CppObjectBase
        {
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(T))) ClassInjector.RegisterTypeInIl2Cpp(typeof(T));
            return (T)(object)ManagerObject.AddComponent(typeof(T));
        }

        /// <summary>Loads a plug-in class the way the chainloader does: reads its [BepInPlugin], makes
        /// the instance, lists it in Plugins, then calls Load. location is the DLL's path.</summary>
        public PluginInfo Carregar(Type tipo, string location = null)
        {
            var meta = tipo.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException($"{tipo.FullName} sem [BepInPlugin]");
            if (Plugins.ContainsKey(meta.GUID)) throw new InvalidOperationException($"plug-in {meta.GUID} ja carregado");
            var info = new PluginInfo { Metadata = meta, TypeName = tipo.FullName, Location = location ?? tipo.Assembly.Location };
            var plugin = (BasePlugin)Activator.CreateInstance(tipo);
            info.Instance = plugin;
            Plugins[meta.GUID] = info;
            plugin.Load();
            PluginLoaded?.Invoke(info);
            return info;
        }

        /// <summary>Loads every plug-in DLL under a folder (BepInEx/plugins), each from its own file, so a
        /// plug-in's Assembly.Location is its folder.</summary>
        public List<PluginInfo> CarregarPasta(string pasta) =>
            Directory.GetFiles(pasta, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                     .SelectMany(f => Carregar(Assembly.LoadFrom(f), f)).ToList();

        /// <summary>Loads every [BepInPlugin] class of an assembly.</summary>
        public List<PluginInfo> Carregar(Assembly asm, string location = null) =>
            asm.GetTypes().Where(t => !t.IsAbstract && typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
               .Select(t => Carregar(t, location ?? asm.Location)).ToList();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public object[] Tags { get; }
        /// <summary>
        /// acceptableValues is dropped. BepInEx keeps it as AcceptableValues, and a ConfigEntry
        /// clamps or rejects values against that range or list. Here no limit is stored, so any
        /// value of the type is kept.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
        { Description = description ?? ""; Tags = tags ?? System.Array.Empty<object>(); }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase e) { ChangedSetting = e; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type tipo, object padrao, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = tipo; DefaultValue = padrao; Description = desc ?? ConfigDescription.Empty; }

        public string GetSerializedValue() => Conversor.Escrever(BoxedValue, SettingType);
        public void SetSerializedValue(string texto)
        {
            try { BoxedValue = Conversor.Ler(texto, SettingType); }
            catch (Exception e) { Logger.Fonte.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {texto}"); }
        }

        protected void AoMudar()
        {
            ConfigFile.AoMudar(this);
        }

        internal void Escrever(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description)) sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + Conversor.Escrever(DefaultValue, SettingType));
            sb.AppendLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T valor;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T padrao, ConfigDescription desc)
            : base(file, def, typeof(T), padrao, desc) { valor = padrao; }

        public T Value
        {
            get => valor;
            set
            {
                // Nothing is clamped before the comparison here. In BepInEx the setter first
                // passes the value through the description's acceptable values, so a value out of
                // range changes to the nearest allowed one.
                if (EqualityComparer<T>.Default.Equals(valor, value)) return;
                valor = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                AoMudar();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file in BepInEx's format: [Section], "## description" comments, Key = value.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entradas = new();
        /// <summary>Values read from the file for keys not bound yet.</summary>
        private readonly Dictionary<ConfigDefinition, string> soltos = new();
        private readonly object trava = new();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (trava)
            {
                if (entradas.TryGetValue(def, out var ja))
                    return ja as ConfigEntry<T> ?? throw new ArgumentException($"{def} ja existe com o tipo {ja.SettingType.Name}");
                // T is not checked in this stub. BepInEx's Bind throws ArgumentException for a
                // type its TomlTypeConverter cannot handle. Here any T binds, and Conversor falls
                // back to Convert.ChangeType, so a stored value that will not convert is only
                // logged and ignored.
                var e = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                entradas[def] = e;
                if (soltos.Remove(def, out var texto)) { var s = SaveOnConfigSet; SaveOnConfigSet = false; e.SetSerializedValue(texto); SaveOnConfigSet = s; }
                if (SaveOnConfigSet) Save();
                return e;
            }
        }

        public bool TryGetEntry<T>(ConfigDefinition def, out ConfigEntry<T> entry)
        {
            lock (trava)
            {
                entry = entradas.TryGetValue(def, out var e) ? e as ConfigEntry<T> : null;
                return entry != null;
            }
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        internal void AoMudar(ConfigEntryBase e)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            lock (trava)
            {
                soltos.Clear();
                string secao = "";
                var s = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try
                {
                    foreach (var bruta in File.ReadAllLines(ConfigFilePath))
                    {
                        var linha = bruta.Trim();
                        if (linha.Length == 0 || linha.StartsWith("#")) continue;
                        if (linha.StartsWith("[") && linha.EndsWith("]")) { secao = linha.Substring(1, linha.Length - 2).Trim(); continue; }
                        int igual = linha.IndexOf('=');
                        if (igual < 0) continue;
                        var def = new ConfigDefinition(secao, linha.Substring(0, igual).Trim());
                        var texto = linha.Substring(igual + 1).Trim();
                        if (entradas.TryGetValue(def, out var e)) e.SetSerializedValue(texto);
                        else soltos[def] = texto;
                    }
                }
                finally { SaveOnConfigSet = s; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (trava)
            {
                var sb = new StringBuilder();
                if (OwnerMetadata != null) sb.AppendLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}").AppendLine($"## Plugin GUID: {OwnerMetadata.GUID}").AppendLine();
                var todas = entradas.Select(k => (k.Key, (object)k.Value)).Concat(soltos.Select(k => (k.Key, (object)k.Value)));
                foreach (var grupo in todas.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"[{grupo.Key}]").AppendLine();
                    foreach (var (def, o) in grupo.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                    {
                        if (o is ConfigEntryBase e) e.Escrever(sb);
                        else sb.AppendLine($"{def.Key} = {o}");
                        sb.AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }

    /// <summary>Text form of setting values (BepInEx's TomlTypeConverter, for the plain types).</summary>
    internal static class Conversor
    {
        internal static string Escrever(object v, Type t)
        {
            if (v == null) return "";
            if (v is bool b) return b ? "true" : "false";
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return v.ToString().Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\"", "\\\"");
        }

        internal static object Ler(string s, Type t)
        {
            if (t == typeof(string)) return s.Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        /// <summary>"[Level:Source] text".</summary>
        public override string ToString() => $"[{Level}:{Source?.SourceName}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    /// <summary>Routes every source's lines to every listener. Add a listener to Listeners, or use
    /// the LinhaRecebida event, to see the log.</summary>
    public static class Logger
    {
        private static readonly object trava = new();
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new FonteLista();
        /// <summary>Every line, already formatted as "[Level:Source] text".</summary>
        public static event Action<LogEventArgs> LinhaRecebida;
        internal static readonly ManualLogSource Fonte = CreateLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            Sources.Add(s);
            return s;
        }

        private static void Distribuir(object sender, LogEventArgs e)
        {
            lock (trava)
            {
                foreach (var l in Listeners.ToArray()) l.LogEvent(sender, e);
                LinhaRecebida?.Invoke(e);
            }
        }

        private sealed class FonteLista : List<ILogSource>, ICollection<ILogSource>
        {
            void ICollection<ILogSource>.Add(ILogSource s) { lock (this) { s.LogEvent += Distribuir; Add(s); } }
            bool ICollection<ILogSource>.Remove(ILogSource s) { lock (this) { s.LogEvent -= Distribuir; return Remove(s); } }
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>BepInEx's handler for interpolated log lines (kept for its namespace, which a using of the plug-in names).</summary>
    public class BepInExLogInterpolatedStringHandler { }
}
