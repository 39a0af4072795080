// Stand-in for MelonLoader: the mod base class, its logger, the MelonInfo registration, the
// preferences kept as TOML in UserData/MelonPreferences.cfg, and a loader that runs one mod.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Tomlyn;
using Tomlyn.Model;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public sealed class MelonLogger
    {
        private readonly string _name;

        public MelonLogger(string name)
        {
            _name = name;
        }

        public void Msg(string text)
        {
            Console.WriteLine("[" + _name + "] " + text);
        }

        public void Warning(string text)
        {
            Console.WriteLine("[" + _name + "] [Warning] " + text);
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    /// <summary>
    /// Does the loader's part for one mod: loads it by its MelonInfo, runs its frames inside the
    /// engine's and unloads it.
    /// </summary>
    public sealed class MelonHost
    {
        private readonly MelonMod _mod;

        private MelonHost(MelonMod mod)
        {
            _mod = mod;
        }

        public static MelonHost Load(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null)
            {
                throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo attribute.");
            }

            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger(info.Name);
            mod.OnInitializeMelon();
            return new MelonHost(mod);
        }

        public void Frame(float deltaTime)
        {
            _mod.OnUpdate();
            EngineHost.RunFrame(deltaTime);
        }

        public void Unload()
        {
            _mod.OnDeinitializeMelon();
        }
    }

    public static class MelonPreferences
    {
        private const string FilePath = "UserData/MelonPreferences.cfg";
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        /// <summary>
        /// Reads the file again, so the category's entries start from what was saved last.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            object saved = null;
            if (File.Exists(FilePath))
            {
                TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(FilePath)).TryGetValue(identifier, out saved);
            }

            // Asking again for an identifier drops the earlier category and its entries here, so
            // Save writes only the new one; MelonLoader instead returns the category it already
            // has under that identifier.
            Categories.RemoveAll(category => category.Identifier == identifier);
            MelonPreferences_Category created = new MelonPreferences_Category(identifier, saved as TomlTable ?? new TomlTable());
            Categories.Add(created);
            return created;
        }

        public static void Save()
        {
            TomlTable root = new TomlTable();
            for (int i = 0; i < Categories.Count; i++)
            {
                root[Categories[i].Identifier] = Categories[i].Values;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, TomlSerializer.Serialize(root));
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly TomlTable _saved;
        private readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, TomlTable saved)
        {
            Identifier = identifier;
            _saved = saved;
        }

        public string Identifier { get; }

        internal TomlTable Values
        {
            get
            {
                TomlTable table = new TomlTable();
                for (int i = 0; i < _entries.Count; i++)
                {
                    table[_entries[i].Identifier] = _entries[i].BoxedValue;
                }

                return table;
            }
        }

        /// <summary>
        /// A value saved under the same key, of the same type, replaces the default.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName, string description)
        {
            object saved;
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier);
            // Only a saved value whose type is exactly T replaces the default here, so an int
            // entry never picks up a saved TOML integer, which Tomlyn reads as long; MelonLoader
            // converts the saved value to the entry's type.
            entry.Value = _saved.TryGetValue(identifier, out saved) && saved is T typed ? typed : defaultValue;
            _entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier) : base(identifier)
        {
        }

        public T Value { get; set; }
        internal override object BoxedValue { get { return Value; } }
    }
}
