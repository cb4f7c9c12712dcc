/*
 * Applies a one-wave shop penalty after a PvE defeat: once armed, the next non-treasure shop is
 * trimmed to one random card, its reroll button is hidden and disabled, and its title is replaced.
 * The calls follow the shop's lifecycle: ArmSingleCardRestriction, then OnShopCreateStoreCards,
 * then OnShopShown and ShouldBlockShopReroll while the shop is open, then OnShopHidden, which
 * restores the UI and ends the penalty. Treasure shops are never restricted, and only the controls
 * this class changed are put back.
 */
using System;
using BepInEx.Logging;
using GameplayInterface;
using UnityEngine;
using UnityEngine.UI;

namespace _9_Kings_Mod.Gameplay;

internal sealed class PvEShopPenaltyController
{
    /// <summary>
    /// Armed by ArmSingleCardRestriction; it means the next non-treasure shop should be restricted.
    /// </summary>
    private bool _restrictShopToSingleCardThisWave;
    /// <summary>
    /// Set once a restricted shop has actually been built; OnShopHidden uses it to end the penalty.
    /// </summary>
    private bool _activeRestrictedShop;
    /// <summary>
    /// Together with _savedShopTitleText, records what ApplyRestrictedShopUI changed so the restore
    /// undoes only that; a null title means nothing was saved.
    /// </summary>
    private bool _hidShopRerollButton;
    private string? _savedShopTitleText;

    public void Reset()
    {
        _restrictShopToSingleCardThisWave = false;
        _activeRestrictedShop = false;
        _hidShopRerollButton = false;
        _savedShopTitleText = null;
    }

    public void ArmSingleCardRestriction()
    {
        _restrictShopToSingleCardThisWave = true;
    }

    public void ClearWaveRestriction()
    {
        _restrictShopToSingleCardThisWave = false;
        _activeRestrictedShop = false;
    }

    public void OnShopCreateStoreCards(bool isMatchActive, GameplayUI_ShopView shop)
    {
        if (!isMatchActive || shop == null)
        {
            return;
        }

        // When the penalty is not armed, or the shop is a treasure shop, any changes left over
        // from an earlier restricted shop are undone instead.
        if (!_restrictShopToSingleCardThisWave || shop.m_IsTreasureShop)
        {
            RestoreShopControlsIfModified(shop);
            return;
        }

        try
        {
            _activeRestrictedShop = true;

            Il2CppSystem.Collections.Generic.List<Cards.HandCard>? cards = shop.m_Cards;
            int beforeCount = cards != null ? cards.Count : 0;
            string selectedCardName = "none";

            // With zero or one card nothing is trimmed, but the UI restriction below is still
            // applied.
            if (cards != null && cards.Count > 1)
            {
                // Integer Random.Range excludes the upper bound, so keepIndex runs from 0 to
                // Count-1.
                int keepIndex = UnityEngine.Random.Range(0, cards.Count);
                Cards.HandCard? keepCard = cards[keepIndex];
                selectedCardName = keepCard?.Card != null ? keepCard.Card.name : $"slot#{keepIndex}";

                // Walks backwards so RemoveAt does not shift indices still to be visited. Example:
                // with 4 cards and keepIndex 2 it removes indices 3, 1 and 0, which leaves the
                // kept card at index 0.
                for (int i = cards.Count - 1; i >= 0; i--)
                {
                    if (i == keepIndex)
                    {
                        continue;
                    }

                    Cards.HandCard? card = cards[i];
                    cards.RemoveAt(i);
                    if (card != null && card.gameObject != null)
                    {
                        card.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(card.gameObject);
                    }
                }

                shop.Update_HolderPosition();
                shop.UpdateNavigations();
            }

            ApplyRestrictedShopUI(shop);

            Plugin.Log?.LogInfo(
                $"[PvPMatch] PvE defeat penalty applied: trimmed shop from {beforeCount} cards -> 1 random card ('{selectedCardName}'), rerolls disabled.");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[PvPMatch] OnShopCreateStoreCards penalty warning: {ex.Message}");
        }
    }

    public void OnShopShown(bool isMatchActive, GameplayUI_ShopView shop)
    {
        if (!isMatchActive || shop == null)
        {
            return;
        }

        // A restricted shop that is shown again gets the reroll and title changes again.
        if (_activeRestrictedShop && !shop.m_IsTreasureShop)
        {
            ApplyRestrictedShopUI(shop);
            return;
        }

        if (!_restrictShopToSingleCardThisWave || shop.m_IsTreasureShop)
        {
            RestoreShopControlsIfModified(shop);
        }
    }

    public bool ShouldBlockShopReroll(bool isMatchActive, GameplayUI_ShopView shop)
    {
        if (!isMatchActive || shop == null || shop.m_IsTreasureShop)
        {
            return false;
        }

        // Blocks a reroll while the penalty is armed or a restricted shop is open.
        if (!_activeRestrictedShop && !_restrictShopToSingleCardThisWave)
        {
            return false;
        }

        Plugin.Log?.LogInfo("[PvPMatch] Blocked shop reroll due to PvE Build defeat penalty.");
        return true;
    }

    public void OnShopHidden(GameplayUI_ShopView? shop)
    {
        if (shop != null)
        {
            RestoreShopControlsIfModified(shop);
        }

        // The penalty ends only if a restricted shop was built; a shop hidden while the penalty is
        // merely armed leaves it armed for the next shop.
        if (_activeRestrictedShop)
        {
            _activeRestrictedShop = false;
            _restrictShopToSingleCardThisWave = false;
        }
    }

    private void ApplyRestrictedShopUI(GameplayUI_ShopView shop)
    {
        try
        {
            if (shop.m_RerollButton != null)
            {
                shop.m_RerollButton.interactable = false;
                shop.m_RerollButton.gameObject.SetActive(false);
                _hidShopRerollButton = true;
            }

            if (shop.m_Title != null)
            {
                // The title is saved only on the first apply, so reapplying does not replace the
                // original title with the penalty text.
                if (_savedShopTitleText == null)
                {
                    _savedShopTitleText = shop.m_Title.text;
                }
                shop.m_Title.text = "PvE DEFEAT - 1 CARD ONLY";
            }
        }
        catch
        {
            // Best-effort restriction only.
        }
    }

    private void RestoreShopControlsIfModified(GameplayUI_ShopView shop)
    {
        try
        {
            // Each control is restored only if it was changed and still exists; when the reroll
            // button is null, _hidShopRerollButton stays set for a later attempt.
            if (_hidShopRerollButton && shop.m_RerollButton != null)
            {
                shop.m_RerollButton.gameObject.SetActive(true);
                shop.m_RerollButton.interactable = true;
                _hidShopRerollButton = false;
            }

            if (_savedShopTitleText != null && shop.m_Title != null)
            {
                shop.m_Title.text = _savedShopTitleText;
                _savedShopTitleText = null;
            }
        }
        catch
        {
            // Best-effort restore only.
        }
    }
}
