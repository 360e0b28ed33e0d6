/*
 * Plain holder for one candidate dock, with connection and loaded flags, distance, time and coin
 * cost.
 */
namespace TradeWind
{
    public class TradeWindOffer
    {
        public string DockZdo;
        public string Name;
        public bool Connected;
        public bool Loaded;
        public float Meters;
        public float Seconds;
        public int Coins;
    }
}
