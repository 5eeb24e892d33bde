// Stand-in for Unity's Localization package settings (UnityEngine.Localization, UnityEngine.Localization.Settings): Locale, the project's locales (English alone) and the string database that loads the tables.
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier
    {
        [SerializeField] string m_Code;

        public LocaleIdentifier(string code)
        {
            m_Code = code;
        }

        public string Code => m_Code;

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public static bool operator ==(LocaleIdentifier l1, LocaleIdentifier l2) => l1.m_Code == l2.m_Code;
        public static bool operator !=(LocaleIdentifier l1, LocaleIdentifier l2) => !(l1 == l2);
        public override bool Equals(object obj) => obj is LocaleIdentifier other && this == other;
        public override int GetHashCode() => m_Code?.GetHashCode() ?? 0;
        public override string ToString() => m_Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = code;
            locale.name = code;
            return locale;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    public class LocalizedStringDatabase
    {
        readonly Dictionary<(string, string), StringTable> tables = new Dictionary<(string, string), StringTable>();

        // No locale stands for the selected one.
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            string table = tableReference.TableCollectionName ?? "";
            string code = (locale ?? LocalizationSettings.SelectedLocale)?.Identifier.Code ?? "";
            if (!tables.TryGetValue((table, code), out StringTable stringTable))
                tables[(table, code)] = stringTable = new StringTable(table, code);
            return stringTable;
        }

        /// <summary>
        /// The handle is already done on return, whereas the package may complete it on a later
        /// frame while the table loads.
        /// </summary>
        public AsyncOperationHandle<StringTable> GetTableAsync(TableReference tableReference, Locale locale = null)
            => AsyncOperationHandle<StringTable>.Done(GetTable(tableReference, locale));
    }

    public static class LocalizationSettings
    {
        static Locale selectedLocale;
        static LocalesProvider availableLocales;
        static LocalizedStringDatabase stringDatabase;

        static LocalizationSettings()
        {
            EngineLoop.Cleared += () =>
            {
                selectedLocale = null;
                availableLocales = null;
                stringDatabase = null;
            };
        }

        public static LocalesProvider AvailableLocales
        {
            get
            {
                if (availableLocales == null)
                {
                    availableLocales = new LocalesProvider();
                    // English is the only locale here; the package lists the locales set up for
                    // the project.
                    availableLocales.Locales.Add(Locale.CreateLocale("en"));
                }
                return availableLocales;
            }
        }

        // Until one is chosen, the first of the project's locales is the selected one.
        public static Locale SelectedLocale
        {
            get => selectedLocale ??= AvailableLocales.Locales[0];
            set => selectedLocale = value;
        }

        public static LocalizedStringDatabase StringDatabase => stringDatabase ??= new LocalizedStringDatabase();
    }
}
