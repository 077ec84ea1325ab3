/*
 * Builds one status row for a hovered piece, or null when there is nothing to add (InfoLines.Add
 * drops nulls). Plants get their growth status, plus an estimate of time left when healthy.
 * Fireplaces get their fuel level and any problem FireStatusPatch reports, but only when the
 * ShowFireStatus setting is on. Two Plant methods are bound once as delegates through Harmony's
 * AccessTools. If binding fails, only the time estimate is lost.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    // The game already computes every fact this needs -- a sapling's reason for not growing,
    // a fireplace's fuel count -- but shows almost none of it.
    internal static class HoverInfo
    {
        /// <summary>
        /// Bound when the class initializes; null if the method can't be found or bound.
        /// </summary>
        private static readonly Func<Plant, float> GetGrowTime = Create<Func<Plant, float>>("GetGrowTime");
        private static readonly Func<Plant, double> TimeSincePlanted = Create<Func<Plant, double>>("TimeSincePlanted");

        private static T Create<T>(string name) where T : Delegate
        {
            try
            {
                var method = AccessTools.Method(typeof(Plant), name);
                return AccessTools.MethodDelegate<T>(method);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Norse Sense] Plant timing unavailable (" + name + "): " + e.Message);
                // Logged once per method name, since the delegates are created only once.
                return null;
            }
        }

        internal static InfoRow Describe(Piece piece)
        {
            if (piece == null) return null;
            var plant = piece.GetComponent<Plant>();
            // Plants are checked first, so a piece that is both a plant and a fireplace reports
            // only as a plant.
            if (plant != null) return PlantRow(plant, piece);
            var fire = piece.GetComponent<Fireplace>();
            return fire != null && Plugin.ShowFireStatus.Value ? FireRow(fire, piece) : null;
        }

        // Plant.Status already knows *why* it isn't growing; one line with the reason beats
        // making the player parse the hover text every time.
        private static InfoRow PlantRow(Plant plant, Piece piece)
        {
            string name = Localization.instance.Localize(plant.m_name);
            // Any status not listed falls to default and gives no row.
            switch (plant.GetStatus())
            {
                case Plant.Status.Healthy:
                    return new InfoRow(name, "Growing", ReadyIn(plant), Tone.Good, piece.m_icon);
                case Plant.Status.NoSun:
                    return Bad(plant, name, "no open sky", piece);
                case Plant.Status.NotEnoughSpace:
                    return Bad(plant, name, "too close to something", piece);
                case Plant.Status.WrongBiome:
                    return Bad(plant, name, "wrong biome", piece);
                case Plant.Status.NotCultivated:
                    return Bad(plant, name, "ground isn't cultivated", piece);
                case Plant.Status.NoAttachPiece:
                    return Bad(plant, name, "nothing to climb on", piece);
                case Plant.Status.TooHot:
                    return Bad(plant, name, "too hot", piece);
                case Plant.Status.TooCold:
                    return Bad(plant, name, "too cold", piece);
                default:
                    return null;
            }
        }

        private static InfoRow Bad(Plant plant, string name, string why, Piece piece)
        {
            // m_destroyIfCantGrow decides whether a stalled plant is described as dying or as
            // waiting.
            string detail = plant.m_destroyIfCantGrow ? "dies when it should be grown" : "waits until fixed";
            return new InfoRow(name, "Not growing, " + why, detail, Tone.Bad, piece.m_icon);
        }

        // Plant's own methods, reached through optional delegates. Failure omits the item.
        private static string ReadyIn(Plant plant)
        {
            if (GetGrowTime == null || TimeSincePlanted == null) return null;
            try
            {
                // Seconds left: a grow time of 1000 with 850 elapsed leaves 150, which shows as
                // "ready in about 3 min" (150/60 = 2.5, rounded up). 30 seconds shows "ready in
                // under a minute".
                double left = GetGrowTime(plant) - TimeSincePlanted(plant);
                if (left <= 0) return "ready any moment";
                if (left < 60) return "ready in under a minute";
                return $"ready in about {Math.Ceiling(left / 60.0):0} min";
            }
            catch (Exception) { return null; }
        }

        private static InfoRow FireRow(Fireplace fire, Piece piece)
        {
            string name = Localization.instance.Localize(piece.m_name);
            // Infinite-fuel fires give no row.
            if (fire.m_infiniteFuel) return null; // infinite fuel: the hover already says it

            // Only read the fuel once the view is valid.
            var nview = FireStatusPatch.NView(fire);
            // The ZDO is read only when the network view is valid.
            if (nview == null || !nview.IsValid()) return null;
            // A missing fuel value reads as 0, which shows "Out of fuel".
            float fuel = nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

            // 4 fuel in a 10-fuel fire shows "fuel 4 / 10".
            string burning = $"fuel {fuel:0.#} / {fire.m_maxFuel:0}";
            if (fuel <= 0f) return new InfoRow(name, "Out of fuel", null, Tone.Warn, piece.m_icon);

            // This states a fact, it doesn't start or stop anything.
            string why = FireStatusPatch.Problem(fire, out Tone tone);
            return why == null ? new InfoRow(name, "Burning", burning, Tone.Good, piece.m_icon)
                               : new InfoRow(name, why, burning, tone, piece.m_icon);
        }
    }
}
