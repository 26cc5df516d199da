/*
 * Presents one catalog addon as a row in a WPF list, pairing its fixed definition with a selection
 * flag and the latest AddonDetection. Until ApplyDetection is called, the row shows not-installed
 * defaults. ApplyDetection stores the new detection, updates State, Status and StatusBrush, then
 * calls RefreshLanguage, which raises change notices for the computed properties. Those properties
 * read _state, _detection, the current language and the approved package from
 * AddonPackageRepository each time they are read, so they hold no cached text.
 */
using CalreTra.App.Models;
using CalreTra.App.Localization;
using CalreTra.App.Services;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace CalreTra.App.ViewModels;

public sealed class AddonItemViewModel : INotifyPropertyChanged
{
    private bool _isSelected;
    private AddonState _state;
    private string _status = Loc.Translate("AddonNotInstalled");
    private Brush _statusBrush = new SolidColorBrush(Color.FromRgb(184, 170, 143));
    private AddonDetection _detection = new(AddonState.NotInstalled, Loc.Translate("AddonNotInstalled"));

    public AddonItemViewModel(AddonDefinition definition, bool isSelected)
    {
        Definition = definition;
        _isSelected = isSelected;
    }

    public AddonDefinition Definition { get; }
    public string Name => Definition.Name;
    public string Description => Loc.Language == AppLanguage.Czech ? Definition.DescriptionCs : Definition.Description;
    /// <summary>
    /// Falls back to the description in the same language when that language's summary is null.
    /// </summary>
    public string Summary => Loc.Language == AppLanguage.Czech ? Definition.SummaryCs ?? Description : Definition.Summary ?? Description;
    /// <summary>
    /// Yields DateOnly.MinValue when no approved package exists for this ID.
    /// </summary>
    public DateOnly PackageDate => AddonPackageRepository.ApprovedFor(Definition.Id)?.CapturedOn ?? DateOnly.MinValue;
    /// <summary>
    /// Czech uses cs-CZ short dates; every other language uses en-GB.
    /// </summary>
    public string PackageDateText => Loc.FormatText("AddonPackageDate", PackageDate.ToString("d", Loc.Language == AppLanguage.Czech ? CultureInfo.GetCultureInfo("cs-CZ") : CultureInfo.GetCultureInfo("en-GB")));
    public string InstalledVersionValue => _state == AddonState.NotInstalled ? Loc.Translate("AddonNotInstalled") : _detection.InstalledVersion ?? Loc.Translate("AddonUnknownVersion");
    public string AvailableVersionValue => Version;
    /// <summary>
    /// A legacy revision of 3 shows as "DL3"; without one, managed folders show the pre-DL label
    /// and all others the external label.
    /// </summary>
    public string InstalledEdition => _detection.InstalledLegacyRevision.HasValue ? $"DL{_detection.InstalledLegacyRevision.Value}" : Loc.Translate(_detection.Managed ? "AddonPreDL" : "AddonExternal");
    public string AvailableEdition
    {
        get
        {
            // The detection's value wins; the approved package is consulted only when detection
            // has none, and an empty string hides the edition.
            var revision = _detection.AvailableLegacyRevision ?? AddonPackageRepository.ApprovedFor(Definition.Id)?.LegacyRevision;
            return revision.HasValue ? $"DL{revision.Value}" : "";
        }
    }
    public Visibility InstalledEditionVisibility => _detection.HasFolders ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RemoveVisibility => _detection.Managed ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The or pattern binds to _state, so removal needs managed folders and a state of Installed or
    /// UpdateAvailable.
    /// </summary>
    public bool CanRemove => _detection.Managed && _state is AddonState.Installed or AddonState.UpdateAvailable;
    public string AvailableVersionHeading => Loc.Translate(_state == AddonState.UpdateAvailable ? "AddonNewRevisionHeading" : "AddonAvailableHeading");

    private (Color Background, Color Border, Color Text) VersionPalette => _state switch
    {
        AddonState.Installed => (Color.FromRgb(29, 36, 18), Color.FromRgb(105, 125, 57), Color.FromRgb(198, 225, 141)),
        AddonState.UpdateAvailable => (Color.FromRgb(42, 21, 18), Color.FromRgb(165, 86, 74), Color.FromRgb(241, 160, 155)),
        _ => (Color.FromRgb(25, 22, 16), Color.FromRgb(75, 61, 37), Color.FromRgb(231, 216, 182))
    };

    /// <summary>
    /// Each read creates a new brush from the palette for the current state.
    /// </summary>
    public Brush AvailableVersionBackground => new SolidColorBrush(VersionPalette.Background);
    public Brush AvailableVersionBorder => new SolidColorBrush(VersionPalette.Border);
    public Brush AvailableVersionBrush => new SolidColorBrush(VersionPalette.Text);
    /// <summary>
    /// Arms are tried in order, so Checking, ModifiedFiles and ContentUnavailable take precedence
    /// over the folder and ownership checks.
    /// </summary>
    public string BackupSummary => Loc.Translate(_state switch
    {
        AddonState.Checking => "AddonChecking",
        AddonState.ModifiedFiles => "AddonBackupBlocked",
        AddonState.ContentUnavailable => "AddonBackupUnreadable",
        _ when !_detection.HasFolders => "AddonBackupNew",
        _ when _detection.Managed => "AddonRemoveKeepsSettings",
        _ => "AddonRemoveExternalHint"
    });
    public string BackupDetail => Loc.Translate(_detection.Managed ? "AddonBackupManagedDetail" : "AddonBackupOriginalDetail");
    /// <summary>
    /// Lower values go to states that need attention: an ascending sort puts ModifiedFiles first
    /// and Installed last, with unlisted states sharing Installed's value.
    /// </summary>
    public int StatusOrder => _state switch
    {
        AddonState.ModifiedFiles => 0,
        AddonState.ContentUnavailable => 1,
        AddonState.UpdateAvailable => 2,
        AddonState.DifferentVersion => 3,
        AddonState.PartiallyInstalled => 4,
        AddonState.NotInstalled => 5,
        AddonState.SimilarAddonInstalled => 6,
        AddonState.Checking => 7,
        AddonState.Installed => 8,
        _ => 8
    };
    public string Version => Definition.Version;
    public AddonState State => _state;
    public AddonDetection Detection => _detection;
    /// <summary>
    /// With version "1.2" and revision 4 the inserted text is "1.2 · r4"; with no revision from
    /// detection or package it is just "1.2".
    /// </summary>
    public string AvailableVersion => Loc.FormatText("AddonAvailableLabel", VersionWithRevision(Version, _detection.AvailableRevision ?? AddonPackageRepository.ApprovedFor(Definition.Id)?.PackageRevision));
    public string InstalledVersion => Loc.FormatText("AddonInstalledLabel", _state == AddonState.NotInstalled ? Loc.Translate("AddonNotInstalled") : VersionWithRevision(_detection.InstalledVersion ?? Loc.Translate("AddonUnknownVersion"), _detection.InstalledRevision));
    /// <summary>
    /// Text supplied by the detection takes priority; states without a dedicated message show
    /// counts of changed, missing and added files.
    /// </summary>
    public string Detail => _detection.Detail ?? (_state switch
    {
        AddonState.Checking => Loc.Translate("AddonCheckingDetail"),
        AddonState.Installed => Loc.Translate("AddonVerifiedDetail"),
        AddonState.NotInstalled => Loc.Translate("AddonNewInstallDetail"),
        AddonState.SimilarAddonInstalled => Loc.Translate("AddonSimilarDetail"),
        _ => Loc.FormatText("AddonDifferences", _detection.ChangedFiles, _detection.MissingFiles, _detection.AddedFiles)
    });
    private static string VersionWithRevision(string version, int? revision)
        => revision is { } value ? $"{version} · r{value}" : version;

    public bool IsSelected
    {
        get => _isSelected;
        // Notifies only on a real change, so setting the same value raises nothing.
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Setters are private; ApplyDetection is their only writer.
    /// </summary>
    public string Status { get => _status; private set { _status = value; OnPropertyChanged(); } }
    public Brush StatusBrush { get => _statusBrush; private set { _statusBrush = value; OnPropertyChanged(); } }

    public void ApplyDetection(AddonDetection detection)
    {
        _detection = detection;
        // State is announced only when it changes, while Status, StatusBrush and Detection are
        // announced on every call.
        if (_state != detection.State) { _state = detection.State; OnPropertyChanged(nameof(State)); }
        Status = detection.Status;
        var color = detection.State switch
        {
            AddonState.Installed => Color.FromRgb(132, 175, 67),
            AddonState.UpdateAvailable => Color.FromRgb(241, 160, 155),
            AddonState.DifferentVersion or AddonState.PartiallyInstalled or AddonState.ModifiedFiles or AddonState.ContentUnavailable => Color.FromRgb(211, 157, 55),
            AddonState.SimilarAddonInstalled => Color.FromRgb(102, 154, 190),
            _ => Color.FromRgb(184, 170, 143)
        };
        StatusBrush = new SolidColorBrush(color);
        OnPropertyChanged(nameof(Detection));
        RefreshLanguage();
    }

    public void RefreshLanguage()
    {
        // Every computed property that depends on state, detection or language must be listed
        // here, or bindings keep showing old values; Status and StatusBrush notify from their own
        // setters instead.
        foreach (var property in new[] { nameof(Description), nameof(Summary), nameof(AvailableVersion), nameof(InstalledVersion), nameof(Detail), nameof(InstalledVersionValue), nameof(AvailableVersionValue), nameof(AvailableVersionHeading), nameof(AvailableVersionBackground), nameof(AvailableVersionBorder), nameof(AvailableVersionBrush), nameof(BackupSummary), nameof(BackupDetail), nameof(PackageDateText), nameof(StatusOrder), nameof(InstalledEdition), nameof(AvailableEdition), nameof(InstalledEditionVisibility), nameof(RemoveVisibility), nameof(CanRemove) })
            OnPropertyChanged(property);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
