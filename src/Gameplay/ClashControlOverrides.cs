/*
 * Temporarily overrides two settings during a PvP clash and later puts them back: it forces
 * auto-attack on for both castles and switches the game speed to the chosen clash speed. Each
 * override saves the earlier value once, behind a flag. The matching restore writes that value
 * back and clears the flag, so enforce or apply calls must be paired with
 * RestoreAutoAttackAfterClash, RestoreSpeedAfterClash or RestoreAll. ResetForNewWave clears the
 * per-wave flag and ResetState clears all three.
 */
using System;
using BepInEx.Logging;
using Core;

namespace _9_Kings_Mod.Gameplay;

internal sealed class ClashControlOverrides
{
    /// <summary>
    /// Player castle's auto-attack value captured before the first forced enable; it is meaningful
    /// only while _restorableAutoAttack is true.
    /// </summary>
    private bool _savedPrevAutoAttack;
    private bool _restorableAutoAttack;

    // Auto speed override state (when Auto Speed mode is enabled)
    private GameplayUI_ChangeSpeedView.Speed _savedPreClashSpeed;
    /// <summary>
    /// True from the first ApplyClashAutoSpeed that reaches the save step until
    /// RestoreSpeedAfterClash or ResetState, so later applies cannot overwrite the saved pre-clash
    /// speeds with the clash speed.
    /// </summary>
    private bool _hasSavedPreClashSpeed;
    /// <summary>
    /// Lets ApplyClashAutoSpeed succeed at most once per wave; cleared by ResetForNewWave,
    /// RestoreSpeedAfterClash and ResetState.
    /// </summary>
    private bool _appliedClashSpeedThisWave;
    private GameplayUI_ChangeSpeedView.Speed _savedPreferredSpeed;

    public ClashAutoSpeedMode AutoSpeedMode { get; set; } = ClashAutoSpeedMode.Normal1x;

    /// <summary>
    /// Boolean view of AutoSpeedMode: it reads true for both 1x and 2x, and setting it true always
    /// picks Normal1x, so writing true while in Fast2x drops the mode to 1x.
    /// </summary>
    public bool AutoSlowClashTo1x
    {
        get => AutoSpeedMode != ClashAutoSpeedMode.Off;
        set => AutoSpeedMode = value ? ClashAutoSpeedMode.Normal1x : ClashAutoSpeedMode.Off;
    }

    public string AutoSpeedDisplayLabel => AutoSpeedMode switch
    {
        ClashAutoSpeedMode.Normal1x => "1x",
        ClashAutoSpeedMode.Fast2x => "2x",
        _ => "OFF"
    };

    /// <summary>
    /// Cycles 1x to 2x to OFF and back to 1x; any other enum value also goes to 1x.
    /// </summary>
    public void CycleAutoSpeedMode()
    {
        AutoSpeedMode = AutoSpeedMode switch
        {
            ClashAutoSpeedMode.Normal1x => ClashAutoSpeedMode.Fast2x,
            ClashAutoSpeedMode.Fast2x => ClashAutoSpeedMode.Off,
            _ => ClashAutoSpeedMode.Normal1x,
        };
    }

    /// <summary>
    /// Clears the flags without touching the game, so a later restore call finds nothing to restore
    /// and the saved values are abandoned.
    /// </summary>
    public void ResetState()
    {
        _restorableAutoAttack = false;
        _hasSavedPreClashSpeed = false;
        _appliedClashSpeedThisWave = false;
    }

    public void ResetForNewWave()
    {
        _appliedClashSpeedThisWave = false;
    }

    /// <summary>
    /// Does nothing when forceAutoAttack is false; failures are logged as warnings and not
    /// rethrown.
    /// </summary>
    public void EnforceAutoAttackForClash(bool forceAutoAttack)
    {
        if (!forceAutoAttack)
        {
            return;
        }

        try
        {
            // Save the current state once before enabling so we can restore the player's
            // original preference after the clash.
            if (!_restorableAutoAttack && Wave.PlayerBase != null)
            {
                // If PlayerBase is null on the first call, nothing is saved and the save is
                // retried on a later call.
                _savedPrevAutoAttack = Wave.PlayerBase.forceAutoAttack;
                _restorableAutoAttack = true;
            }

            // Force Auto-Attack ON symmetrically for BOTH sides.
            global::Gameplay.GameplayManager.SetAutoAttack(true);
            if (Wave.PlayerBase != null)
            {
                Wave.PlayerBase.forceAutoAttack = true;
            }

            if (Wave.MultiplayerEnemyBase != null)
            {
                Wave.MultiplayerEnemyBase.forceAutoAttack = true;
            }

            Plugin.Log?.LogInfo("[PvPMatch] Auto-Attack forced ON symmetrically for both castles in PvP Clash.");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[PvPMatch] EnforceAutoAttackForClash warning: {ex.Message}");
        }
    }

    public void RestoreAutoAttackAfterClash()
    {
        if (!_restorableAutoAttack)
        {
            return;
        }

        // The flag is cleared before the write, so a restore that throws is not retried and the
        // saved value is dropped.
        _restorableAutoAttack = false;

        try
        {
            // Only the player castle's flag is written back; the enemy castle's flag and the
            // SetAutoAttack call are not touched here.
            if (Wave.PlayerBase != null)
            {
                Wave.PlayerBase.forceAutoAttack = _savedPrevAutoAttack;
            }
        }
        catch
        {
            // Swallow; best-effort restore.
        }
    }

    /// <summary>
    /// Acts only while a match is active, the mode is not OFF, and the phase is ClashInBattle or
    /// ClashReadyToStart.
    /// </summary>
    public void OnChangeSpeedViewShown(bool isMatchActive, PvPTurnPhase phase, GameplayUI_ChangeSpeedView speedView, string source)
    {
        if (!isMatchActive || AutoSpeedMode == ClashAutoSpeedMode.Off)
        {
            return;
        }

        if (phase != PvPTurnPhase.ClashInBattle && phase != PvPTurnPhase.ClashReadyToStart)
        {
            return;
        }

        ApplyClashAutoSpeed(speedView, source);
    }

    public void ApplyClashAutoSpeed(GameplayUI_ChangeSpeedView speedView, string source)
    {
        if (AutoSpeedMode == ClashAutoSpeedMode.Off)
        {
            return;
        }

        // After a successful apply, further calls return until the flag is cleared; an exception
        // thrown before the flag is set leaves it false, so a later call can retry.
        if (_appliedClashSpeedThisWave)
        {
            return;
        }

        try
        {
            // A null argument falls back to the view held by GameplayUI; if that is also null,
            // nothing is saved or changed.
            speedView ??= GameplayInterface.GameplayUI.ChangeSpeedView;
            if (speedView == null)
            {
                return;
            }

            // Example: in Fast2x mode the target is _2x, and in Normal1x it is _1x; Off has
            // already returned above.
            GameplayUI_ChangeSpeedView.Speed targetSpeed = AutoSpeedMode == ClashAutoSpeedMode.Fast2x
                ? GameplayUI_ChangeSpeedView.Speed._2x
                : GameplayUI_ChangeSpeedView.Speed._1x;

            float beforeTimeScale = UnityEngine.Time.timeScale;

            // Both the active and the preferred speed are saved only on the first apply since the
            // last restore, so a later wave's apply does not record the clash speed as the
            // player's own.
            if (!_hasSavedPreClashSpeed)
            {
                _savedPreClashSpeed = GameplayUI_ChangeSpeedView.FastingForward;
                _savedPreferredSpeed = speedView.m_PreferredFastingForward;
                _hasSavedPreClashSpeed = true;
            }

            speedView.EnableFastingForward(targetSpeed);

            // Keep the visible speed-button selection in sync, if the view exposes buttons.
            SyncSpeedButtonSelection(speedView, targetSpeed);

            _appliedClashSpeedThisWave = true;
            Plugin.Log?.LogInfo(
                $"[PvPMatch] Clash Auto-Speed ({source}): speed -> {GameplayUI_ChangeSpeedView.FastingForward} (target={targetSpeed}), " +
                $"timeScale {beforeTimeScale:0.00} -> {UnityEngine.Time.timeScale:0.00} " +
                $"(saved PvE={_savedPreClashSpeed}, pref={_savedPreferredSpeed}).");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[PvPMatch] ApplyClashAutoSpeed({source}) warning: {ex.Message}");
        }
    }

    public void RestoreSpeedAfterClash()
    {
        // Cleared even when nothing was saved, which allows the next ApplyClashAutoSpeed to run.
        _appliedClashSpeedThisWave = false;
        if (!_hasSavedPreClashSpeed)
        {
            return;
        }

        _hasSavedPreClashSpeed = false;

        try
        {
            GameplayUI_ChangeSpeedView? speedView = GameplayInterface.GameplayUI.ChangeSpeedView;
            if (speedView != null)
            {
                // The preferred speed is put back, both the field and through SetPreferred, before
                // the active speed is re-enabled and the button highlight is matched to it.
                speedView.m_PreferredFastingForward = _savedPreferredSpeed;
                speedView.SetPreferred(_savedPreferredSpeed);
                speedView.EnableFastingForward(_savedPreClashSpeed);
                SyncSpeedButtonSelection(speedView, _savedPreClashSpeed);

                Plugin.Log?.LogInfo($"[PvPMatch] Clash ended: restored PvE speed -> {_savedPreClashSpeed} " +
                    $"(pref={_savedPreferredSpeed}, timeScale={UnityEngine.Time.timeScale:0.00}).");
            }
        }
        catch
        {
            // Swallow; best-effort restore back to user's regular PvE preference.
        }
    }

    /// <summary>
    /// Selects at most one control, the one whose speed equals activeSpeed, and deselects the rest;
    /// missing controls are skipped.
    /// </summary>
    private static void SyncSpeedButtonSelection(GameplayUI_ChangeSpeedView speedView, GameplayUI_ChangeSpeedView.Speed activeSpeed)
    {
        if (speedView == null)
        {
            return;
        }

        try
        {
            speedView.m_PauseGameControl?.SetSelected(activeSpeed == GameplayUI_ChangeSpeedView.Speed._0x);
            speedView.m_NormalControl?.SetSelected(activeSpeed == GameplayUI_ChangeSpeedView.Speed._1x);
            speedView.m_FastControl?.SetSelected(activeSpeed == GameplayUI_ChangeSpeedView.Speed._2x);
            speedView.m_SuperFastControl?.SetSelected(activeSpeed == GameplayUI_ChangeSpeedView.Speed._3x);
        }
        catch
        {
            // Best-effort visual sync only.
        }
    }

    /// <summary>
    /// Auto-attack is restored first, then speed; each restore catches its own errors, so a failure
    /// in one does not stop the other.
    /// </summary>
    public void RestoreAll()
    {
        RestoreAutoAttackAfterClash();
        RestoreSpeedAfterClash();
    }
}
