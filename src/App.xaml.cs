/*
 * Routes the process by its command-line arguments before any window exists. It may first redirect
 * settings, update and add-on folders to a local test root, then sets the UI language and handles
 * two helper modes that return an exit code without UI. Otherwise it records the startup arguments
 * and, for a single-file build started with no arguments, may hand off to a prepared update before
 * running the main window.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using CalreTra.App.Localization;
using CalreTra.App.Services;

namespace CalreTra.App;

public partial class App : Application
{
    internal static string? StartupUpdateError { get; private set; }

    internal static ProgramStart Start { get; private set; } = new();

    [STAThread]
    private static int Main(string[] args)
    {
        // Runs first because it can change AppSettings.FilePath, which the language lookup on the
        // next step reads.
        ConfigureLocalUpdateTest(
            Environment.GetEnvironmentVariable("CALRETRA_UPDATE_TEST_ROOT"),
            ProgramUpdateService.FeedUri(null));

        Loc.Language = AppSettings.LoadLanguage() ?? Loc.DefaultFor(CultureInfo.CurrentUICulture);

        if (args is ["--apply-update", var updateArgument])
        {
            return (int)ProgramUpdateApplier.Apply(updateArgument, new SystemUpdateHost());
        }

        if (args is ["--self-check", var selfCheckArgument])
        {
            return PortableSelfCheck.Run(selfCheckArgument);
        }

        Start = ProgramStart.From(args);

        if (args.Length == 0 && ProgramUpdateService.IsSingleFile)
        {
            using var client = new HttpClient();
            var updateService = new ProgramUpdateService(client);
            if (updateService.TryStartPreparedUpdate(
                    Environment.ProcessPath,
                    Environment.ProcessId,
                    new SystemUpdateHost(),
                    out var error))
            {
                // Exit code 0 means the prepared update started, so this process shows no window.
                return 0;
            }

            StartupUpdateError = error;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run(new MainWindow());
    }

    internal static void ConfigureLocalUpdateTest(string? root, Uri feed)
    {
        if (string.IsNullOrWhiteSpace(root) || !feed.IsLoopback || !Path.IsPathFullyQualified(root))
        {
            return;
        }

        var fullRoot = Path.GetFullPath(root);
        var tempPrefix = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // A root outside the temp directory leaves every default path unchanged.
        if (!fullRoot.StartsWith(tempPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        AppSettings.FilePath = Path.Combine(fullRoot, "settings.json");
        ProgramUpdateService.DefaultRoot = Path.Combine(fullRoot, "Updates");
        AddonPayloadSource.ExtractionParent = Path.Combine(fullRoot, "AddonPackages");
    }
}
