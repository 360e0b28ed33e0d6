/*
 * Plain serializable-shaped data for trade routes: each route names an origin and destination
 * harbor, its ship, its phase and timing, cost, and a cargo list. TradeWindFile wraps all routes
 * with a version number.
 */
using System.Collections.Generic;

namespace TradeWind
{
    public class TradeWindCargoItem
    {
        public string Prefab;
        public int Stack;

        /// <summary>
        /// Allows creation without arguments, with fields set afterwards.
        /// </summary>
        public TradeWindCargoItem()
        {
        }

        public TradeWindCargoItem(string prefab, int stack)
        {
            Prefab = prefab;
            Stack = stack;
        }
    }

    public class TradeWindHarborData
    {
        public string Name;
        public float X;
        public float Y;
        public float Z;
        public string DockZdo;
    }

    public class TradeWindRouteData
    {
        public string Id;
        public string Name;
        public TradeWindHarborData Origin;
        public TradeWindHarborData Destination;
        public string ShipName;
        public float ShipX;
        public float ShipY;
        public float ShipZ;
        public string ShipZdo;
        public TradeWindPhase Phase;
        public float RemainingSeconds;
        public float TotalSeconds;
        public float PathMeters;
        public int CoinCost;
        public bool OneWay;
        /// <summary>
        /// Starts as an empty list, so routes never hold a null cargo list.
        /// </summary>
        public List<TradeWindCargoItem> Cargo = new List<TradeWindCargoItem>();
    }

    public class TradeWindFile
    {
        /// <summary>
        /// Defaults to 1 on new files.
        /// </summary>
        public int Version = 1;
        public List<TradeWindRouteData> Routes = new List<TradeWindRouteData>();
    }
}
