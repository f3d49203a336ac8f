// Stand-in for BepInEx configuration entries, their definitions, descriptions and value ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting; compared ordinally, as BepInEx does.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            CheckName(section, nameof(section));
            CheckName(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        private static void CheckName(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim().Length != value.Length) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (value.IndexOfAny(InvalidChars) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        /// <summary>The "# ..." line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigValueText.ToText(MinValue, typeof(T)) + " to " + ConfigValueText.ToText(MaxValue, typeof(T));
        }
    }

    public abstract class ConfigEntryBase
    {
        private string _descriptionText;

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            if (configDescription?.AcceptableValues != null && !settingType.IsAssignableFrom(configDescription.AcceptableValues.ValueType))
            {
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            }

            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        /// <summary>The default given to Bind, before any clamping.</summary>
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return ConfigValueText.ToText(BoxedValue, SettingType);
        }

        /// <summary>Parses a value from the file; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigValueText.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        /// <summary>The "##"/"#" comment lines written above the setting; they never change, so they are built once.</summary>
        internal string DescriptionText
        {
            get
            {
                if (_descriptionText != null) return _descriptionText;
                var writer = new StringBuilder();
                if (!string.IsNullOrEmpty(Description.Description))
                {
                    writer.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).AppendLine();
                }

                writer.Append("# Setting type: ").Append(SettingType.Name).AppendLine();
                writer.Append("# Default value: ").Append(ConfigValueText.ToText(DefaultValue, SettingType)).AppendLine();
                if (Description.AcceptableValues != null)
                {
                    writer.Append(Description.AcceptableValues.ToDescriptionString()).AppendLine();
                }
                else if (SettingType.IsEnum)
                {
                    writer.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).AppendLine();
                    if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    {
                        writer.Append("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)").AppendLine();
                    }
                }

                return _descriptionText = writer.ToString();
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        /// <summary>Setting clamps to the acceptable range; a change is saved.</summary>
        public T Value
        {
            get => _typedValue;
            // A change here only saves the file, and only outside a reload; in BepInEx the setter
            // also raises the entry's and the file's SettingChanged events, and saves only when
            // the file's SaveOnConfigSet is on.
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>Text form of setting values in the file: BepInEx's converters for the types the plug-in binds.</summary>
    internal static class ConfigValueText
    {
        /// <summary>
        /// Only string, bool, int, float and enum types convert in this stub; BepInEx's converter
        /// also handles others such as double, long and Unity colours and vectors, so binding those
        /// throws here but not in BepInEx.
        /// </summary>
        public static bool CanConvert(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum;
        }

        public static string ToText(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type.IsEnum) return value.ToString();
            throw new InvalidOperationException("Cannot convert from type " + type);
        }

        /// <summary>Throws on text that is not a value of the type.</summary>
        public static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new InvalidOperationException("Cannot convert to type " + type);
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0) return text ?? "";
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i == text.Length - 1)
                {
                    builder.Append(c);
                    continue;
                }

                char next = text[++i];
                switch (next)
                {
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case '\\': builder.Append('\\'); break;
                    case '"': builder.Append('"'); break;
                    // A backslash before anything else is kept, so a hand-written Windows path survives.
                    default: builder.Append('\\').Append(next); break;
                }
            }

            return builder.ToString();
        }
    }
}
