// Stand-in for Unity's Localization package strings (UnityEngine.Localization, its SmartFormat.PersistentVariables and Components): LocalizedString with its arguments and variables, LocalizedSprite, IVariable, Variable<T>, VariablesGroupAsset and the LocalizeStringEvent component.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.SmartFormat.PersistentVariables
{
    public interface IVariable
    {
    }

    interface IValueVariable
    {
        object BoxedValue { get; }
    }

    [Serializable]
    public class Variable<T> : IVariable, IValueVariable
    {
        [SerializeField] T m_Value;

        public T Value
        {
            get => m_Value;
            // Setting the value raises no change event here, so strings that use this variable are
            // not refreshed, unlike the package's Variable<T>.
            set => m_Value = value;
        }

        object IValueVariable.BoxedValue => m_Value;
    }

    public class VariablesGroupAsset : ScriptableObject
    {
        readonly Dictionary<string, IVariable> variables = new Dictionary<string, IVariable>();

        /// <summary>
        /// Nothing can be put into this group here, so every lookup fails; the package's asset
        /// holds the variables added in the editor or through Add.
        /// </summary>
        public bool TryGetValue(string name, out IVariable value) => variables.TryGetValue(name, out value);
    }
}

namespace UnityEngine.Localization
{
    // A sprite by table entry: the game only keeps one in its data; there are no asset tables here.
    [Serializable]
    public class LocalizedSprite
    {
    }

    // A key of a string table, formatted with its arguments and local variables: "{0}" is an argument by index, "{name}" a local variable
    // or a named entry of a dictionary among the arguments, and "{x:format}" formats the value; a placeholder that names nothing stays as written.
    [Serializable]
    public class LocalizedString : IVariable
    {
        [SerializeField] TableReference m_TableReference;
        [SerializeField] TableEntryReference m_TableEntryReference;

        readonly Dictionary<string, IVariable> variables = new Dictionary<string, IVariable>();
        ChangeHandler stringChanged;

        public delegate void ChangeHandler(string value);

        public LocalizedString()
        {
        }

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public TableReference TableReference => m_TableReference;
        public TableEntryReference TableEntryReference => m_TableEntryReference;
        public IList<object> Arguments { get; set; }

        bool IsEmpty => string.IsNullOrEmpty(m_TableEntryReference.Key);

        // A new handler is given the current string at once, as the package does.
        public event ChangeHandler StringChanged
        {
            add
            {
                stringChanged += value;
                if (!IsEmpty) value(GetLocalizedString());
            }
            remove => stringChanged -= value;
        }

        public IVariable this[string name]
        {
            get => variables[name];
            set => variables[name] = value;
        }

        public void Add(string name, IVariable variable) => variables.Add(name, variable);

        public bool TryGetValue(string name, out IVariable value) => variables.TryGetValue(name, out value);

        public bool RefreshString()
        {
            if (stringChanged == null || IsEmpty) return false;
            stringChanged(GetLocalizedString());
            return true;
        }

        public string GetLocalizedString()
        {
            string key = m_TableEntryReference.Key;
            string text = LocalizationSettings.StringDatabase.GetTable(m_TableReference).GetEntry(key)?.Value ?? key;
            return Format(text ?? "");
        }

        /// <summary>
        /// Only index and name selectors with an optional .NET format string are handled here, and
        /// braces do not nest; the package's Smart Format also has extensions such as plural,
        /// choose and list formatters.
        /// </summary>
        string Format(string text)
        {
            var result = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                int open = text.IndexOf('{', i);
                int close = open < 0 ? -1 : text.IndexOf('}', open);
                if (close < 0)
                {
                    result.Append(text, i, text.Length - i);
                    break;
                }
                result.Append(text, i, open - i);
                string placeholder = text.Substring(open + 1, close - open - 1);
                int colon = placeholder.IndexOf(':');
                string selector = colon < 0 ? placeholder : placeholder.Substring(0, colon);
                if (TryGetSelectorValue(selector, out object value))
                    result.Append(colon >= 0 && value is IFormattable formattable
                        ? formattable.ToString(placeholder.Substring(colon + 1), null)
                        : value?.ToString());
                else
                    result.Append(text, open, close - open + 1);
                i = close + 1;
            }
            return result.ToString();
        }

        bool TryGetSelectorValue(string selector, out object value)
        {
            value = null;
            if (int.TryParse(selector, out int index))
            {
                if (Arguments == null || index < 0 || index >= Arguments.Count) return false;
                value = Arguments[index];
                return true;
            }
            if (variables.TryGetValue(selector, out IVariable variable))
            {
                value = variable is LocalizedString nested ? nested.GetLocalizedString()
                    : variable is IValueVariable valueVariable ? valueVariable.BoxedValue : variable;
                return true;
            }
            if (Arguments != null)
                foreach (object argument in Arguments)
                    if (argument is IDictionary dictionary && dictionary.Contains(selector))
                    {
                        value = dictionary[selector];
                        return true;
                    }
            return false;
        }
    }
}

namespace UnityEngine.Localization.Components
{
    // Shows its string in the text on its object: the scene's wiring of the component's update event to that text, done here.
    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] LocalizedString m_StringReference = new LocalizedString();

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                if (isActiveAndEnabled && m_StringReference != null) m_StringReference.StringChanged -= UpdateString;
                m_StringReference = value;
                if (isActiveAndEnabled && m_StringReference != null) m_StringReference.StringChanged += UpdateString;
            }
        }

        public void RefreshString() => m_StringReference?.RefreshString();

        void OnEnable()
        {
            if (m_StringReference != null) m_StringReference.StringChanged += UpdateString;
        }

        void OnDisable()
        {
            if (m_StringReference != null) m_StringReference.StringChanged -= UpdateString;
        }

        void UpdateString(string value)
        {
            TMP_Text text = GetComponent<TMP_Text>();
            if (text != null) text.text = value;
        }
    }
}
