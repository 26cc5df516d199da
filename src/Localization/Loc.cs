/*
 * Provides one shared English/Czech text lookup plus culture-aware number and size formatting.
 * Translate looks keys up in Strings.All and falls back to the key itself, recording it in
 * MissingKeys. Setting Language raises PropertyChanged for the indexer and for Language, then the
 * static LanguageChanged event, so bindings made by TExtension against the single Instance reread
 * their text.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace CalreTra.App.Localization;

public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();
    public static event EventHandler? LanguageChanged;
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");
    private static readonly CultureInfo Czech = CultureInfo.GetCultureInfo("cs-CZ");
    /// <summary>
    /// Translate adds to this set only while locking the set itself.
    /// </summary>
    internal static HashSet<string> MissingKeys { get; } = new(StringComparer.Ordinal);

    private AppLanguage _language;
    public static AppLanguage Language
    {
        get => Instance._language;
        set
        {
            // Assigning the current language returns early, so no events fire.
            if (Instance._language == value) return;
            Instance._language = value;
            // "Item[]" is the name WPF uses to refresh every indexer binding, so each [key]
            // binding rereads its text.
            Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));
            Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs(nameof(Language)));
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }
    public static CultureInfo Culture => Language == AppLanguage.Czech ? Czech : English;
    public event PropertyChangedEventHandler? PropertyChanged;
    public string this[string key] => Translate(key);

    public static string Translate(string key)
    {
        if (Strings.All.TryGetValue(key, out var value))
            return Language == AppLanguage.Czech ? value.Cs : value.En;
        // An unknown key is recorded and shown as-is, e.g. Translate("Foo") returns "Foo".
        lock (MissingKeys) MissingKeys.Add(key);
        return key;
    }
    public static string FormatText(string key, params object[] values) => string.Format(Culture, Translate(key), values);
    /// <summary>
    /// Any culture whose two-letter name is "cs" maps to Czech, e.g. cs-CZ gives Czech and de-DE
    /// gives English.
    /// </summary>
    public static AppLanguage DefaultFor(CultureInfo culture) => culture.TwoLetterISOLanguageName == "cs" ? AppLanguage.Czech : AppLanguage.English;
    /// <summary>
    /// N0 adds group separators, e.g. 1234567 prints as "1,234,567" in en-US.
    /// </summary>
    public static string Number(long value) => value.ToString("N0", Culture);
    public static string Decimal(double value) => value.ToString("0.0", Culture);
    /// <summary>
    /// Sizes below 1 KB print as bytes, KB uses integer division, and MB/GB show one decimal.
    /// </summary>
    public static string Size(long bytes) => bytes >= 1024L * 1024 * 1024 ? Decimal(bytes / 1024.0 / 1024 / 1024) + " GB" : bytes >= 1024 * 1024 ? Decimal(bytes / 1024.0 / 1024) + " MB" : bytes >= 1024 ? (bytes / 1024).ToString("0", Culture) + " KB" : bytes.ToString(Culture) + " B";
}

[System.Windows.Markup.MarkupExtensionReturnTypeAttribute(typeof(object))]
public sealed class TExtension(string key) : System.Windows.Markup.MarkupExtension
{
    public string Key { get; } = key;
    /// <summary>
    /// Binds OneWay to the "[Key]" indexer path on Loc.Instance, so the Item[] notification updates
    /// the text.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new System.Windows.Data.Binding($"[{Key}]")
        {
            Source = Loc.Instance,
            Mode = System.Windows.Data.BindingMode.OneWay
        }.ProvideValue(serviceProvider);
}
