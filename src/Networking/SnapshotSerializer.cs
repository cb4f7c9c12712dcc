/*
 * Converts game snapshots to and from JSON so they can travel over the PvP transport. Capture
 * first checks that a run is active, then takes the game's snapshot and serializes it with the
 * game's multiplayer serializer settings, or with default settings when those are null.
 * Deserialization builds the object through the Il2Cpp type system and casts it back to
 * GameSnapshot. It accepts the result only if both the game's snapshot validator and the
 * multiplayer required-data check pass. Every Try method reports failure through an error string
 * instead of throwing.
 */
using Gameplay;
using Il2CppInterop.Runtime;
using MultiplayerSystems;
using Newtonsoft.Json;

namespace _9_Kings_Mod.Networking
{
    /// <summary>
    /// Bridges <see cref="global::Gameplay.GameSnapshot"/> capture/apply with a plain JSON string
    /// suitable for carrying over the PvP transport. Uses the game's multiplayer serializer settings
    /// (<see cref="Multiplayer.m_SerializerSettings"/>) when available.
    /// </summary>
    public static class SnapshotSerializer
    {
        /// <summary>
        /// Read fresh on every call rather than cached, so each caller must handle a null result.
        /// </summary>
        private static JsonSerializerSettings GetSettings()
        {
            return Multiplayer.m_SerializerSettings;
        }

        /// <summary>
        /// Captures the current live run's snapshot and serializes it to JSON. Returns false if not
        /// currently in an active gameplay run (e.g. main menu) or capture/serialize fails.
        /// </summary>
        public static bool TryCaptureAndSerialize(out GameSnapshot snapshot, out string json, out string error)
        {
            snapshot = null;
            json = null;
            error = null;

            try
            {
                // Both the wave instance and its data must exist. If either is null, no run is in
                // progress and nothing is captured.
                if (Core.Wave.Instance == null || Core.Wave.Data == null)
                {
                    error = "Not currently in an active gameplay run (Core.Wave.Instance/Data is null).";
                    return false;
                }

                snapshot = GameSnapshot.CaptureSnapshot();
                if (snapshot == null)
                {
                    error = "GameSnapshot.CaptureSnapshot() returned null.";
                    return false;
                }

                // Serialize returns an empty string only for a null snapshot, which is already
                // excluded. This check therefore catches the serializer itself producing nothing.
                json = Serialize(snapshot);
                if (string.IsNullOrEmpty(json))
                {
                    error = "Serialized snapshot JSON was empty.";
                    return false;
                }

                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception during capture or serialization becomes an error message with the
                // exception's type and text, and the full exception goes to the log. If
                // serialization threw, snapshot is already set at this point.
                error = "Capture/Serialize failed: " + ex.GetType().Name + ": " + ex.Message;
                Plugin.Log?.LogError($"[SnapshotSerializer] {ex}");
                return false;
            }
        }

        public static string Serialize(GameSnapshot snapshot)
        {
            if (snapshot == null)
                return string.Empty;

            var settings = GetSettings();
            // Without the game's settings, the default Json.NET settings are used instead.
            if (settings == null)
                return JsonConvert.SerializeObject(snapshot);
            return JsonConvert.SerializeObject(snapshot, settings);
        }

        public static bool TryDeserializeAndValidate(string json, out GameSnapshot snapshot, out string error)
        {
            snapshot = null;
            error = null;

            if (string.IsNullOrWhiteSpace(json))
            {
                error = "Snapshot JSON is empty.";
                return false;
            }

            try
            {
                var settings = GetSettings();
                // Deserialization targets the Il2Cpp runtime type rather than a managed Type,
                // yielding an Il2Cpp object that TryCast converts back to GameSnapshot. A null
                // result and a failed cast end in the same error.
                var il2cppType = Il2CppType.Of<GameSnapshot>();
                var result = JsonConvert.DeserializeObject(json, il2cppType, settings);
                snapshot = result?.TryCast<GameSnapshot>();

                if (snapshot == null)
                {
                    error = "JsonConvert.DeserializeObject returned null or could not cast to GameSnapshot.";
                    return false;
                }

                // Both checks run before either result is examined. The validator's message is
                // reported first, so a snapshot that fails both checks yields only the validation
                // error.
                var isValid = GameSnapshotFiles.TryValidateSnapshotData(snapshot, out var validateError);
                var hasRequiredData = MultiplayerGameSnapshots.HasRequiredSnapshotData(snapshot);

                if (!isValid)
                {
                    error = $"TryValidateSnapshotData failed: {validateError}";
                    return false;
                }

                if (!hasRequiredData)
                {
                    error = "MultiplayerGameSnapshots.HasRequiredSnapshotData returned false.";
                    return false;
                }

                return true;
            }
            catch (System.Exception ex)
            {
                error = "Deserialize failed: " + ex.GetType().Name + ": " + ex.Message;
                Plugin.Log?.LogError($"[SnapshotSerializer] {ex}");
                return false;
            }
        }

        /// <summary>A brief human-readable summary of a snapshot, for logging only.</summary>
        public static string DescribeSnapshot(GameSnapshot snapshot)
        {
            if (snapshot == null)
                return "<null>";

            // Missing parts fall back to placeholders (wave -1, king "?", zero areas), so a
            // partial snapshot still produces a line.
            var waveNumber = snapshot.WaveData?.WaveNumber ?? -1;
            var playerKing = snapshot.Kings?.PlayerKing ?? "?";
            var areaCount = snapshot.Areas?.Count ?? 0;
            var placed = 0;
            if (snapshot.Areas != null)
            {
                for (var i = 0; i < snapshot.Areas.Count; i++)
                {
                    var area = snapshot.Areas[i];
                    // A plot counts as placed when it has a non-empty card name; null areas are
                    // skipped.
                    if (area != null && !string.IsNullOrEmpty(area.PlacedCardName))
                        placed++;
                }
            }

            // The wave number is labelled Year. For example, wave 7 with 3 of 12 plots filled
            // gives "Year=7" and "PlacedPlots=3/12".
            return $"Year={waveNumber}, King={playerKing}, PlacedPlots={placed}/{areaCount}";
        }
    }
}
