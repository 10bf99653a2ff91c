/*
 * Reads, checks, spends and formats costs in three goods held in the settlement's main storage.
 * Each cost is a GoodCost value made by the factory methods, which pair the game's internal good
 * name with a short display label. CanAfford and TrySpend share one rule: both fail when storages
 * are missing or empty or the main storage is null, and both skip entries whose amount is zero or
 * negative. TrySpend checks every entry before it removes any. FormatCostSummary and
 * GetUpgradeGoodsSignature read the same stored amounts, for display and for change detection.
 */
using System.Collections.Generic;
using System.Linq;
using Eremite.Model;
using Eremite.Model.State;
using Eremite.Services;
using UnityEngine;

namespace ATS_ImperialLogistics.Helpers;

/// <summary>
/// Immutable cost entry holding a good's internal name, the label shown in cost text, and the
/// quantity required; every method below treats an amount at or below zero as no cost.
/// </summary>
public readonly struct GoodCost
{
    public readonly string GoodName;
    public readonly string ShortLabel;
    public readonly int Amount;
    public GoodCost(string goodName, string shortLabel, int amount)
    {
        GoodName = goodName;
        ShortLabel = shortLabel;
        Amount = amount;
    }
}

public static class EconomyHelper
{
    /// <summary>
    /// Resolved through the API's goods enum on each access; nothing is cached.
    /// </summary>
    public static string BuildPacksName => ATS_API.Helpers.GoodsTypesExtensions.ToName(ATS_API.Helpers.GoodsTypes.BuildPack);
    public static string TradePacksName => ATS_API.Helpers.GoodsTypesExtensions.ToName(ATS_API.Helpers.GoodsTypes.TradePack);
    public static string WildfireEssenceName => ATS_API.Helpers.GoodsTypesExtensions.ToName(ATS_API.Helpers.GoodsTypes.WildfireEssence);

    public static GoodCost BuildPacks(int amount) => new GoodCost(BuildPacksName, "Build Packs", amount);
    public static GoodCost TradePacks(int amount) => new GoodCost(TradePacksName, "Trade Packs", amount);
    public static GoodCost WildfireEssence(int amount) => new GoodCost(WildfireEssenceName, "Wildfire", amount);

    /// <summary>
    /// Returns 0 for an empty name, when no storage building exists, or when main storage is
    /// missing, so callers always get a number instead of a null access.
    /// </summary>
    public static int GetStored(string goodName)
    {
        if (string.IsNullOrEmpty(goodName) ||
            Svc.Buildings?.Storages == null ||
            Svc.Buildings.Storages.Count == 0 ||
            Svc.Storage?.Main == null)
        {
            return 0;
        }
        return Svc.Storage.Main.GetAmount(goodName);
    }

    /// <summary>
    /// Folds the three stored amounts into one hash that starts at 17 and multiplies by 31 at each
    /// step, with unchecked letting it wrap rather than throw. For stored amounts 2, 0 and 1:
    /// 17*31+2 = 529, then 529*31+0 = 16399, then 16399*31+1 = 508370.
    /// </summary>
    public static int GetUpgradeGoodsSignature()
    {
        unchecked
        {
            var sig = 17;
            sig = (sig * 31) + GetStored(BuildPacksName);
            sig = (sig * 31) + GetStored(TradePacksName);
            sig = (sig * 31) + GetStored(WildfireEssenceName);
            return sig;
        }
    }

    public static bool CanAfford(IList<GoodCost> costs)
    {
        if (costs == null)
        {
            return false;
        }
        // Fails before looking at entries, so even a list holding only zero amounts is reported as
        // unaffordable when there is no storage.
        if (Svc.Buildings?.Storages == null ||
            Svc.Buildings.Storages.Count == 0 ||
            Svc.Storage?.Main == null)
        {
            return false;
        }
        for (int i = 0; i < costs.Count; i++)
        {
            var c = costs[i];
            if (c.Amount <= 0)
            {
                continue;
            }
            if (GetStored(c.GoodName) < c.Amount)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// ownerModel and ownerId are passed straight through to each storage removal; a null owner
    /// falls back to a fixed mod label.
    /// </summary>
    public static bool TrySpend(string ownerModel, int ownerId, IList<GoodCost> costs)
    {
        if (costs == null || !CanAfford(costs))
        {
            return false;
        }
        for (int i = 0; i < costs.Count; i++)
        {
            var c = costs[i];
            if (c.Amount > 0)
            {
                Svc.Storage.Remove(new Good(c.GoodName, c.Amount), ownerModel ?? "ImperialLogistics", ownerId, StorageOperationType.Other);
            }
        }
        return true;
    }

    /// <summary>
    /// For each positive entry, appends the stored count, then the required count, then the label,
    /// with entries joined by " + ", for example "3/5 Build Packs" wrapped in a color tag.
    /// </summary>
    public static string FormatCostSummary(IList<GoodCost> costs)
    {
        if (costs == null || costs.Count == 0)
        {
            return "Free";
        }
        var sb = new System.Text.StringBuilder();
        bool first = true;
        for (int i = 0; i < costs.Count; i++)
        {
            var c = costs[i];
            if (c.Amount <= 0)
            {
                continue;
            }
            if (!first)
            {
                sb.Append(" + ");
            }
            first = false;
            int stored = GetStored(c.GoodName);
            // Color: green if can afford, red if not.
            string color = stored >= c.Amount ? "#A8E6A1" : "#FF9494";
            sb.Append($"<color={color}>{stored}/{c.Amount}</color> {c.ShortLabel}");
        }
        // A non-empty list whose amounts are all non-positive leaves the builder empty, so it also
        // reads "Free".
        return sb.Length > 0 ? sb.ToString() : "Free";
    }
}
