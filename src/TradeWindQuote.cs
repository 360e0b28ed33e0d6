/*
 * Pure helpers that price a shipment, time a voyage from distance and speed, and turn seconds or
 * meters into short display strings.
 */
using UnityEngine;

namespace TradeWind
{
    public static class TradeWindQuote
    {
        /// <summary>
        /// Distance is charged per started 100 m, and negative rates count as zero. Example: 250 m,
        /// 3 stacks, base 10, 5 per 100 m and 2 per stack give 10 + 3·5 + 3·2 = 31. No stacks costs
        /// 0, and any other shipment costs at least 1.
        /// </summary>
        public static int Cost(float meters, int stacks, int baseCoins, int coinsPer100m, int coinsPerStack)
        {
            if (stacks <= 0)
            {
                return 0;
            }
            int distance = Mathf.CeilToInt(Mathf.Max(0f, meters) / 100f) * Mathf.Max(0, coinsPer100m);
            int total = Mathf.Max(0, baseCoins) + distance + stacks * Mathf.Max(0, coinsPerStack);
            return Mathf.Max(1, total);
        }

        public static float Seconds(float meters, float metersPerSecond)
        {
            // Speed is raised to at least 0.5 m/s, so 100 m at 0 m/s takes 200 s instead of
            // dividing by zero.
            float speed = Mathf.Max(0.5f, metersPerSecond);
            return Mathf.Max(0f, meters) / speed;
        }

        /// <summary>
        /// 90 s gives 1m 30s, and 3725 s gives 1h 2m, since seconds are dropped once hours show.
        /// </summary>
        public static string FormatDuration(float seconds)
        {
            int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
            if (total < 60)
            {
                return total + "s";
            }
            int minutes = total / 60;
            int secs = total % 60;
            if (minutes < 60)
            {
                return secs == 0 ? minutes + "m" : minutes + "m " + secs + "s";
            }
            int hours = minutes / 60;
            minutes = minutes % 60;
            return minutes == 0 ? hours + "h" : hours + "h " + minutes + "m";
        }

        public static string FormatDistance(float meters)
        {
            if (meters < 1000f)
            {
                return Mathf.RoundToInt(meters) + " m";
            }
            return (meters / 1000f).ToString("0.0") + " km";
        }
    }
}
