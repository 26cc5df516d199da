/*
 * Holds the fixed web addresses the launcher uses for the game server: the versioned client folder
 * and its manifest, the realmlist host, the updater feed, and the website's pages and feeds. Every
 * member is static. The manifest address is a property that is built from the client folder on
 * each read, so it does not depend on the order in which the static fields are initialised.
 */
namespace CalreTra.App.Services;

/// <summary>Points to the recreated Ascension 3.3.5a server.</summary>
internal static class BralalorServer
{
    /// <summary>Manifest entry-point (versioned client folder).</summary>
    internal static Uri ClientManifestUri => new(ClientBaseUri, "manifest.json");

    /// <summary>Address the realmlist file should point at.</summary>
    internal static readonly string RealmlistAddress = "gameportal.example";

    /// <summary>Versioned client folder.</summary>
    internal static readonly Uri ClientBaseUri = new("https://gameportal.example/client/3.3.5a/");

    /// <summary>Standalone updater manifest.</summary>
    internal static readonly Uri ProgramUpdateFeedUri = new("https://www.gameportal.example/downloads/launcher/update.json");
    /// <summary>
    /// The client folder address ends with a slash, so "manifest.json" resolves inside that folder
    /// instead of replacing its last path segment.
    /// </summary>
    internal static readonly Uri WebsiteUri = new("https://www.gameportal.example/");
    internal static readonly Uri NewsFeedUri = new("https://www.gameportal.example/news/rss");
    /// <summary>
    /// CountdownService appends its query by string concatenation, so this address must carry no
    /// query of its own.
    /// </summary>
    internal static readonly Uri EventsFeedUri = new("https://www.gameportal.example/program/events");
    internal static readonly Uri BugTrackerUri = new("https://www.gameportal.example/bugtracker");
    internal static readonly Uri ProgramPageUri = new("https://www.gameportal.example/page/launcher");
    internal static readonly Uri ConnectionGuideUri = new("https://www.gameportal.example/page/connect");
    internal static readonly Uri CommunityPointsUri = new("https://www.gameportal.example/community-points");
    internal static readonly Uri ChangelogUri = new("https://www.gameportal.example/changelog");
    internal static readonly Uri DiscordUri = new("https://discord.gg/INVITE_CODE");
}
