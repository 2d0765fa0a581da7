// Stand-in for the loader's settings entries: ConfigDefinition, ConfigDescription, acceptable values and ConfigEntry<T>.
using System;

namespace BepInEx.Configuration;

public class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType)
    {
        ValueType = valueType;
    }

    public Type ValueType { get; }

    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// Takes any pair, even a minimum above the maximum, unlike BepInEx, which throws when the
    /// minimum is not below the maximum.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0)
        {
            return MinValue;
        }

        return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

    public override string ToDescriptionString() => "# Acceptable value range: From "
        + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to "
        + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting)
    {
        ChangedSetting = changedSetting;
    }

    public ConfigEntryBase ChangedSetting { get; }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    // Throws when the text does not parse as the setting's type; the value is then left as it was.
    public void SetSerializedValue(string value)
    {
        // Unlike BepInEx, which catches the parse failure and logs a warning, this stub lets the
        // exception reach the caller.
        BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    protected object ClampValue(object value) =>
        Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    // Read and written by name (ConfigSync.SetRaw) to change the value without the setter's
    // clamp and events, so it must stay a private field declared here.
    private T _typedValue;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
        ConfigDescription description, T value)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _typedValue = (T)ClampValue(value);
    }

    public event EventHandler SettingChanged;

    public T Value
    {
        get => _typedValue;
        set
        {
            // Raises SettingChanged and, through ConfigFile.OnSettingChanged, may save even when
            // the clamped value equals the old one; BepInEx returns early in that case and raises
            // nothing.
            _typedValue = (T)ClampValue(value);
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => _typedValue;
        set => Value = (T)value;
    }
}
