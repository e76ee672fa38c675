// Stand-in for BepInEx's config entries and value limits (BepInEx.Configuration.ConfigEntryBase, ConfigEntry<T>, AcceptableValueBase, AcceptableValueRange<T>); written for this project.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>One bound setting, without its value type.</summary>
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>Sets the value from its text form; text that does not parse is logged and ignored, as BepInEx does.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Warn("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
            {
                return (T)Description.AcceptableValues.Clamp(value);
            }
            return value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>The comment lines BepInEx writes above the setting's "Key = value" line.</summary>
        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                text.Append("## " + Description.Description.Replace("\n", "\n## ")).Append('\n');
            }
            text.Append("# Setting type: " + SettingType.Name).Append('\n');
            text.Append("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
            {
                text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
            else if (SettingType.IsEnum)
            {
                text.Append("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            }
        }
    }

    /// <summary>A bound setting of type T: setting Value clamps, and a real change raises SettingChanged and saves.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
            // The file's event is forwarded to this entry's own event when this entry is the one changed.
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this)
                {
                    SettingChanged?.Invoke(sender, args);
                }
            };
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    /// <summary>Limits on a setting's values, written into the file's comment.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>An inclusive range: values outside it are clamped to its ends.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override string ToDescriptionString()
        {
            // Numbers in invariant culture so the file reads the same on every machine.
            return "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
                + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Text form of the value types the config supports (BepInEx's TomlTypeConverter, reduced to what is used).</summary>
    internal static class TomlTypeConverter
    {
        internal static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool))
            {
                return ((bool)value).ToString().ToLowerInvariant();
            }
            if (type == typeof(int))
            {
                return ((int)value).ToString(NumberFormatInfo.InvariantInfo);
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString(NumberFormatInfo.InvariantInfo);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            if (type.IsEnum)
            {
                return value.ToString();
            }
            throw new InvalidOperationException("Cannot convert from type " + type);
        }

        internal static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (type == typeof(int))
            {
                return int.Parse(value, NumberFormatInfo.InvariantInfo);
            }
            if (type == typeof(float))
            {
                return float.Parse(value, NumberFormatInfo.InvariantInfo);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(value);
            }
            if (type.IsEnum)
            {
                // The enum may belong to the plug-in's assembly; Enum.Parse works with any of them.
                return Enum.Parse(type, value, true);
            }
            throw new InvalidOperationException("Cannot convert to type " + type.Name);
        }
    }
}
