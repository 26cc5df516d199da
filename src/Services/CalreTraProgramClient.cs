/*
 * Immutable records carrying account profile and reward figures, a per-day account snapshot,
 * connection codes with expiry and interval, and support tickets; being records, each compares by
 * value.
 */
namespace CalreTra.App.Services
{
    internal sealed record ProgramAccountProfile(long Id, string DisplayName, int CreditPoints, long Xp, int Level, int WeeklyXp, int WeeklyLimit);
    internal sealed record ProgramReward(int CreditPoints, int Xp, bool Credited);
    internal sealed record ProgramRewards(ProgramReward First, ProgramReward Daily);
    internal sealed record ProgramAward(int CreditPoints, int Xp);
    internal sealed record ProgramAccountSnapshot(ProgramAccountProfile Account, ProgramRewards Rewards, string Day, ProgramAward AwardedNow, long CheckedAt);
    internal sealed record ProgramConnection(string RequestId, string DeviceCode, string DisplayCode, string VerificationUri, int ExpiresIn, int Interval);
    internal sealed record ProgramSupportTicket(uint Id, string Title, string Status)
    {
        /// <summary>
        /// Prefixes the id with "#" and joins the fields with middle dots, so Id 7, Title "Login",
        /// Status "Open" gives "#7 · Login · Open".
        /// </summary>
        public string Display => $"#{Id} · {Title} · {Status}";
    }
}
