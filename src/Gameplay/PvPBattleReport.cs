/*
 * Carries one side's result of a clash wave as an immutable value, converts it to a pipe-separated
 * key=value text and back, and settles a round from two such results. Serialize and TryParse are
 * paired: TryParse reads the keys Serialize writes, ignores unknown or malformed tokens, and fails
 * without a usable wave. PvPRoundArbiter.Resolve takes the local and opponent reports, the current
 * heart counts and a tie-breaker mode, and returns heart changes plus a summary line in a
 * PvPRoundResolution. Each side's heart change is always 0 or -1, and applying it is left to the
 * caller.
 */
using System;
using System.Globalization;

namespace _9_Kings_Mod.Gameplay
{
    /// <summary>
    /// Readonly, so a report never changes after construction; default(PvPBattleReport) has wave 0,
    /// not won and all counts zero, which is what TryParse hands back on failure.
    /// </summary>
    public readonly struct PvPBattleReport
    {
        public int Wave { get; }
        public bool Won { get; }
        public float DurationSeconds { get; }
        public int AlliesAlive { get; }
        public int TotalAllies { get; }

        /// <summary>
        /// Negative duration and ally counts are clamped to zero, so a passed-in -3 becomes 0; wave
        /// is stored as given, and alive is not checked against total.
        /// </summary>
        public PvPBattleReport(int wave, bool won, float durationSeconds, int alliesAlive, int totalAllies)
        {
            Wave = wave;
            Won = won;
            DurationSeconds = Math.Max(0f, durationSeconds);
            AlliesAlive = Math.Max(0, alliesAlive);
            TotalAllies = Math.Max(0, totalAllies);
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator is always '.', and writes dur with
        /// two decimals, so 3.14159 goes out as "3.14" and TryParse returns that rounded value. Won
        /// is written as 1 or 0, giving text such as "wave=6|won=1|dur=3.14|alive=4|total=5".
        /// </summary>
        public string Serialize()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "wave={0}|won={1}|dur={2:0.00}|alive={3}|total={4}",
                Wave,
                Won ? 1 : 0,
                DurationSeconds,
                AlliesAlive,
                TotalAllies);
        }

        /// <summary>
        /// Returns false with a default report for null, empty or whitespace text, or when no token
        /// holds a parsable wave; every other key falls back to 0 or false when missing or
        /// unparsable.
        /// </summary>
        public static bool TryParse(string payload, out PvPBattleReport report)
        {
            report = default(PvPBattleReport);
            if (string.IsNullOrWhiteSpace(payload))
            {
                return false;
            }

            int wave = 0;
            bool won = false;
            float duration = 0f;
            int alive = 0;
            int total = 0;
            bool gotWave = false;

            string[] parts = payload.Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                string token = parts[i];
                int eq = token.IndexOf('=');
                // Skips tokens with no '=' (index -1) or with '=' as the first character (index
                // 0), so an empty key never reaches the switch.
                if (eq <= 0)
                {
                    continue;
                }

                string key = token.Substring(0, eq).Trim();
                string value = token.Substring(eq + 1).Trim();

                // Keys are case-sensitive and unknown keys are ignored; a repeated key overwrites
                // the earlier value whenever its new value parses.
                switch (key)
                {
                    case "wave":
                        {
                            int parsedWave;
                            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedWave))
                            {
                                wave = parsedWave;
                                // Only a wave that parses counts, so "wave=abc" with every other
                                // key valid still makes TryParse fail.
                                gotWave = true;
                            }
                        }
                        break;
                    case "won":
                        // Any value other than exactly "1" after trimming, including "true", is
                        // read as lost.
                        won = value == "1";
                        break;
                    case "dur":
                        {
                            float parsedDuration;
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedDuration))
                            {
                                duration = parsedDuration;
                            }
                        }
                        break;
                    case "alive":
                        {
                            int parsedAlive;
                            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedAlive))
                            {
                                alive = parsedAlive;
                            }
                        }
                        break;
                    case "total":
                        {
                            int parsedTotal;
                            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedTotal))
                            {
                                total = parsedTotal;
                            }
                        }
                        break;
                }
            }

            if (!gotWave)
            {
                return false;
            }

            // Going through the constructor applies the clamping again, so negative dur, alive or
            // total values in the text end up as 0.
            report = new PvPBattleReport(wave, won, duration, alive, total);
            return true;
        }
    }

    /// <summary>
    /// Heart changes for both sides plus a display line; Resolve fills the deltas with 0 or -1
    /// only.
    /// </summary>
    public readonly struct PvPRoundResolution
    {
        public int LocalHeartDelta { get; }
        public int OpponentHeartDelta { get; }
        public string Summary { get; }

        public PvPRoundResolution(int localHeartDelta, int opponentHeartDelta, string summary)
        {
            LocalHeartDelta = localHeartDelta;
            OpponentHeartDelta = opponentHeartDelta;
            Summary = summary;
        }
    }

    public static class PvPRoundArbiter
    {
        /// <summary>
        /// Double wins or double losses whose durations differ by at most this many seconds are
        /// drawn, for example 20.2s against 20.6s.
        /// </summary>
        private const float TieDurationToleranceSeconds = 0.5f;

        /// <summary>
        /// Checks the cases in order: only local won, only opponent won, both won, then both lost;
        /// the heart counts matter only in the last case, and only local.Wave appears in the
        /// summary.
        /// </summary>
        public static PvPRoundResolution Resolve(
            PvPBattleReport local,
            PvPBattleReport opponent,
            int currentLocalHearts,
            int currentOpponentHearts,
            PvPTieBreakerMode tieBreaker)
        {
            if (local.Won && !opponent.Won)
            {
                return new PvPRoundResolution(0, -1, "Clash Y" + local.Wave + " WON! Opponent -1 Heart");
            }

            if (!local.Won && opponent.Won)
            {
                return new PvPRoundResolution(-1, 0, "Clash Y" + local.Wave + " LOST! You -1 Heart");
            }

            if (local.Won && opponent.Won)
            {
                // DrawOnDoubleWin turns every double win into a draw; any other mode compares
                // durations.
                if (tieBreaker == PvPTieBreakerMode.DrawOnDoubleWin)
                {
                    return new PvPRoundResolution(0, 0, "Clash Y" + local.Wave + " DRAW (both defended)");
                }

                // Positive when the local side finished sooner: local 20.0s against opponent 21.0s
                // gives 1.0, beyond the 0.5 tolerance, so the opponent loses a heart.
                float delta = opponent.DurationSeconds - local.DurationSeconds;
                if (Math.Abs(delta) <= TieDurationToleranceSeconds)
                {
                    return new PvPRoundResolution(0, 0, "Clash Y" + local.Wave + " DRAW (" + local.DurationSeconds.ToString("0.0") + "s vs " + opponent.DurationSeconds.ToString("0.0") + "s)");
                }

                if (delta > 0f)
                {
                    return new PvPRoundResolution(0, -1, "Clash Y" + local.Wave + " WON (faster " + local.DurationSeconds.ToString("0.0") + "s vs " + opponent.DurationSeconds.ToString("0.0") + "s)! Opp -1");
                }

                return new PvPRoundResolution(-1, 0, "Clash Y" + local.Wave + " LOST (slower " + local.DurationSeconds.ToString("0.0") + "s vs " + opponent.DurationSeconds.ToString("0.0") + "s)! You -1");
            }

            // Both lost: sudden death applies only when neither side has more than one heart left;
            // otherwise both lose a heart.
            if (currentLocalHearts <= 1 && currentOpponentHearts <= 1)
            {
                if (tieBreaker == PvPTieBreakerMode.DrawOnDoubleWin)
                {
                    return new PvPRoundResolution(0, 0, "Clash Y" + local.Wave + " SUDDEN DEATH DRAW (both fell at 1 Heart)");
                }

                // The subtraction is the reverse of the double-win case: local 30.0s against
                // opponent 25.0s gives 5.0, so the local side loses the heart.
                float delta = local.DurationSeconds - opponent.DurationSeconds;
                if (Math.Abs(delta) <= TieDurationToleranceSeconds)
                {
                    return new PvPRoundResolution(0, 0, "Clash Y" + local.Wave + " SUDDEN DEATH DRAW!");
                }

                if (delta > 0f)
                {
                    return new PvPRoundResolution(-1, 0, "Clash Y" + local.Wave + " SUDDEN DEATH LOSS! You -1");
                }

                return new PvPRoundResolution(0, -1, "Clash Y" + local.Wave + " SUDDEN DEATH WIN! Opp -1");
            }

            // Reached when both lost and at least one side still has two or more hearts.
            return new PvPRoundResolution(-1, -1, "Clash Y" + local.Wave + " DOUBLE KO! Both -1 Heart");
        }
    }
}
