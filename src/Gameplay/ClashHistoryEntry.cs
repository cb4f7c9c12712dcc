/*
 * Immutable record of one PvP clash result for both players: the wave, who won, each side's
 * duration, the hearts left afterwards and a summary text.
 */
namespace _9_Kings_Mod.Gameplay;

public readonly struct ClashHistoryEntry
{
    public int Wave { get; }
    /// <summary>
    /// LocalWon and OpponentWon are stored independently; nothing here keeps them mutually
    /// exclusive.
    /// </summary>
    public bool LocalWon { get; }
    public bool OpponentWon { get; }
    public float LocalDuration { get; }
    public float OpponentDuration { get; }
    public int LocalHeartsAfter { get; }
    public int OpponentHeartsAfter { get; }
    public string Summary { get; }

    public ClashHistoryEntry(int wave, bool localWon, bool opponentWon, float localDuration, float opponentDuration, int localHeartsAfter, int opponentHeartsAfter, string summary)
    {
        Wave = wave;
        LocalWon = localWon;
        OpponentWon = opponentWon;
        LocalDuration = localDuration;
        OpponentDuration = opponentDuration;
        LocalHeartsAfter = localHeartsAfter;
        OpponentHeartsAfter = opponentHeartsAfter;
        Summary = summary;
    }
}
