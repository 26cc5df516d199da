/*
 * Wraps one news item for display, exposing its title, summary, link and a publish date formatted
 * in Prague time. The image can arrive after construction through SetImage, which raises a change
 * notice so bound views update. The card created at index 0 is the featured one.
 */
using CalreTra.App.Models;
using CalreTra.App.Services;
using CalreTra.App.Localization;
using System.Net.Http;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using File = System.IO.File;

namespace CalreTra.App.ViewModels;

internal sealed class NewsCard : INotifyPropertyChanged
{
    public NewsCard(NewsItem item, int index, BitmapSource? image = null)
    {
        Item = item;
        _index = index;
        Image = image;
    }

    internal NewsItem Item { get; }
    public string Title => Item.Title;
    public string Summary => Item.Summary;
    public string Date => Item.Published is { } value ? PublishedLabel(value) : "";

    // Display news times in Prague civil time instead of the viewer's
    // machine clock.
    internal static string PublishedLabel(DateTimeOffset value)
    {
        // FindSystemTimeZoneById throws if the machine has no time zone with this ID.
        var prague = TimeZoneInfo.FindSystemTimeZoneById("Europe/Prague");
        var local = TimeZoneInfo.ConvertTime(value, prague);
        // The suffix follows daylight saving at the converted time, so a July timestamp reads CEST
        // and a January one CET.
        return local.ToString(
            Loc.Language == AppLanguage.Czech ? "d. MMMM yyyy · HH:mm" : "MMMM d, yyyy · HH:mm",
            Loc.Culture) + (prague.IsDaylightSavingTime(local) ? " CEST" : " CET");
    }
    public Uri Link => Item.Link;
    public BitmapSource? Image { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    internal void SetImage(BitmapSource image)
    {
        Image = image;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
    }

    private readonly int _index;
    public bool IsFeatured => _index == 0;
    public double TitleSize => 17;
}
