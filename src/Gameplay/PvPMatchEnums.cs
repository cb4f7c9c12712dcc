namespace _9_Kings_Mod.Gameplay
{
    /// <summary>
    /// The format travels as its number. BuildAndClash is the every-N-years format, also named
    /// SimultaneousHearts; EveryYearDuel clashes every year, also named FullRunKingdomComparison.
    /// </summary>
    public enum PvPGameMode
    {
        BuildAndClash = 0,
        SimultaneousHearts = BuildAndClash,
        EveryYearDuel = 1,
        FullRunKingdomComparison = EveryYearDuel
    }

    public enum PvPTieBreakerMode
    {
        DrawOnDoubleWin = 0,
        BothLoseOnDoubleWin = 1
    }

    public enum PvPTurnPhase
    {
        Idle,
        PvEBuilding,
        PvEInBattle,
        ClashWaitingForOpponent,
        ClashReadyToStart,
        ClashInBattle,
        MatchOver
    }

    public enum PvPMatchOutcome
    {
        None,
        Victory,
        Defeat,
        Draw
    }

    public enum ClashAutoSpeedMode
    {
        Off,
        Normal1x,
        Fast2x
    }
}
