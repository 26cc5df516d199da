/*
 * Builds a multi-line message for a game-access check: a heading chosen by offline state, one
 * translated line per reason code, then a closing line.
 */
using CalreTra.App.Services;

namespace CalreTra.App.Localization;

internal static class ProgramGameAccessText
{
    internal static string Describe(ProgramGameAccessCheck check, bool offline)
    {
        // Unrecognized reason codes map to GameAccessUnavailable, and repeated codes repeat their
        // line.
        IEnumerable<string> details = check.Reasons.Select(reason => Loc.Translate(reason switch
        {
            "username_contains_spaces" => "GameAccessSpaces",
            "username_too_long" => "GameAccessNameLength",
            "username_invalid_encoding" => "GameAccessNameEncoding",
            "password_too_long" => "GameAccessPasswordLength",
            _ => "GameAccessUnavailable"
        }));
        return Loc.Translate(offline ? "GameAccessLastKnown" : "GameAccessRepair") + "\n" + string.Join("\n", details) +
            "\n" + Loc.Translate("GameAccessSameAccount");
    }
}
