namespace CalreTra.App.Models;

/// <summary>Live state of a game setup, shown while it runs. <paramref name="Steps" /> carries one
/// state and progress value per milestone.</summary>
internal sealed record GameSetupProgress(
    double Percent,
    IReadOnlyList<(SetupStepState State, double Percent)> Steps,
    long DownloadedBytes,
    double? BytesPerSecond,
    TimeSpan? TimeLeft,
    bool Paused);

/// <summary>The fixed inventory of a game setup.</summary>
internal static class GameSetupPlan
{
    /// <summary>
    /// Must equal the number of StepRanges entries and of Steps in each progress record, one per
    /// milestone.
    /// </summary>
    public const int StepCount = 5;

    /// <summary>Portion of the overall percentage each milestone owns, in setup order.</summary>
    public static readonly (double Low, double High)[] StepRanges =
    {
        (0, 55),
        (55, 74),
        (74, 88),
        (88, 96),
        (96, 100),
    };

    /// <summary>Size of the disc installation.</summary>
    public const long DiscBytes = 8_279_148_544;

    public const long UpdateBytes = 2_895_387_536;
    /// <summary>
    /// Sum of DiscBytes and UpdateBytes, so update it whenever either changes.
    /// </summary>
    public const long DownloadBytes = 11_174_536_080;

    /// <summary>Number of update archives.</summary>
    public const int UpdateCount = 11;

    public const int RebuiltSounds = 15_967;
    public const int ClientFiles = 169;
    public const long ClientBytes = 17_790_260_581;
}

/// <summary>Where one setup milestone stands.</summary>
internal enum SetupStepState
{
    Waiting,
    Active,
    Done
}
