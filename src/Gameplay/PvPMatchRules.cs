/*
 * Holds the settings of a 1v1 match, works out from them which waves are clashes, and copies them
 * to and from a pipe-separated key=value text. Serialize writes every setting plus an armed flag
 * that is not stored on the class; ApplyFromWire reads such text back into the same instance,
 * keeps the current value for any key that is missing or fails its check, and returns armed
 * separately. EffectiveClashInterval feeds both IsClashWave and GetNextClashWave, so the mode can
 * override the configured interval.
 */
using System;
using System.Globalization;

namespace _9_Kings_Mod.Gameplay
{
    public sealed class PvPMatchRules
    {
        public PvPGameMode Mode { get; set; }
        public int ClashInterval { get; set; } = 3;
        public int StartingHearts { get; set; } = 5;
        public bool ForceAutoAttackOnClash { get; set; } = true;
        public PvPTieBreakerMode TieBreaker { get; set; } = PvPTieBreakerMode.DrawOnDoubleWin;
        /// <summary>
        /// Sent as the seed key; ApplyFromWire accepts only positive values, so a received zero or
        /// negative seed leaves this value unchanged.
        /// </summary>
        public int SharedSeed { get; set; } = 123456789;
        public bool UseSharedSeed { get; set; } = false;
        public int PvEDifficultyIndex { get; set; } = 2;

        /// <summary>
        /// EveryYearDuel always gives 1; other modes use ClashInterval with anything below 1 raised
        /// to 1, which keeps the modulo in IsClashWave and GetNextClashWave from dividing by zero.
        /// </summary>
        public int EffectiveClashInterval
        {
            get
            {
                return Mode == PvPGameMode.EveryYearDuel ? 1 : Math.Max(1, ClashInterval);
            }
        }

        /// <summary>
        /// With an interval of 3, waves 3, 6 and 9 are clashes; wave 0 and negative waves never
        /// are.
        /// </summary>
        public bool IsClashWave(int waveNumber)
        {
            return waveNumber > 0 && waveNumber % EffectiveClashInterval == 0;
        }

        /// <summary>
        /// Rounds up to the next multiple of the interval, or returns the wave itself if it already
        /// is one: with interval 3, wave 7 gives 9, wave 6 gives 6, and wave 0 is raised to 1 and
        /// gives 3.
        /// </summary>
        public int GetNextClashWave(int currentOrUpcomingWave)
        {
            int interval = EffectiveClashInterval;
            int start = Math.Max(1, currentOrUpcomingWave);
            int remainder = start % interval;
            return remainder == 0 ? start : start + (interval - remainder);
        }

        public string ModeDisplayName
        {
            get
            {
                switch (Mode)
                {
                    case PvPGameMode.BuildAndClash:
                        return "Build & Clash (Every " + EffectiveClashInterval + "y)";
                    case PvPGameMode.EveryYearDuel:
                        return "Every-Year Duel";
                    default:
                        return Mode.ToString();
                }
            }
        }

        /// <summary>
        /// The placeholders are not in positional order: {8} is UseSharedSeed, written second in
        /// the text. ClashInterval is written raw rather than as the effective value, and both
        /// enums go out as their integer values.
        /// </summary>
        public string Serialize(bool armed)
        {
            return string.Format(CultureInfo.InvariantCulture, "seed={0}|sharedseed={8}|armed={1}|mode={2}|interval={3}|hearts={4}|auto={5}|tie={6}|diff={7}",
                SharedSeed, armed ? 1 : 0, (int)Mode, ClashInterval, StartingHearts,
                ForceAutoAttackOnClash ? 1 : 0, (int)TieBreaker, PvEDifficultyIndex, UseSharedSeed ? 1 : 0);
        }

        /// <summary>
        /// Changes this instance in place. armed stays null unless an armed key is present, so the
        /// caller can tell a flag that was not sent from one sent as 0.
        /// </summary>
        public void ApplyFromWire(string payload, out bool? armed)
        {
            armed = null;
            if (string.IsNullOrWhiteSpace(payload))
            {
                return;
            }

            string[] parts = payload.Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                string token = parts[i];
                int eq = token.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                string key = token.Substring(0, eq).Trim();
                string value = token.Substring(eq + 1).Trim();
                int parsed;
                switch (key)
                {
                    case "seed":
                        // Zero or negative seeds are ignored and the old seed stays.
                        if (int.TryParse(value, out parsed) && parsed > 0)
                        {
                            SharedSeed = parsed;
                        }
                        break;
                    case "sharedseed":
                        UseSharedSeed = value == "1";
                        break;
                    case "armed":
                        // Only "1" means true; any other value gives false, not null.
                        armed = value == "1";
                        break;
                    case "mode":
                        // Enum.IsDefined rejects integers that name no member, so an unknown mode
                        // number leaves Mode unchanged.
                        if (int.TryParse(value, out parsed) && Enum.IsDefined(typeof(PvPGameMode), parsed))
                        {
                            Mode = (PvPGameMode)parsed;
                        }
                        break;
                    case "interval":
                        // Accepts 1 to 10; hearts accept 1 to 20 and diff 0 to 15, and values
                        // outside these ranges are dropped without any message.
                        if (int.TryParse(value, out parsed) && parsed >= 1 && parsed <= 10)
                        {
                            ClashInterval = parsed;
                        }
                        break;
                    case "hearts":
                        if (int.TryParse(value, out parsed) && parsed >= 1 && parsed <= 20)
                        {
                            StartingHearts = parsed;
                        }
                        break;
                    case "auto":
                        ForceAutoAttackOnClash = value == "1";
                        break;
                    case "tie":
                        if (int.TryParse(value, out parsed) && Enum.IsDefined(typeof(PvPTieBreakerMode), parsed))
                        {
                            TieBreaker = (PvPTieBreakerMode)parsed;
                        }
                        break;
                    case "diff":
                        if (int.TryParse(value, out parsed) && parsed >= 0 && parsed <= 15)
                        {
                            PvEDifficultyIndex = parsed;
                        }
                        break;
                }
            }
        }
    }
}
