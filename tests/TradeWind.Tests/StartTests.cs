/*
 * Checks, in the one shared game, that the loaded plugin puts its dock and ship pieces on the
 * hammer table under its own tab with fixed costs, known recipes, 32 px icons and model attachers,
 * and registers the depot and both appearance templates. It then builds a ship beside the player
 * through the console, waits for the model to appear on the placed ship and finds the ship's id in
 * the web GUI's /state. Game objects are only touched inside m_world.On.
 */
using System.Linq;
using System.Net;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace TradeWind.Tests
{
    [Collection("world")]
    public class StartTests
    {
        private readonly World m_world;

        public StartTests(World world)
        {
            m_world = world;
        }

        [Fact]
        public void LoadedPluginListsItsPiecesWithModelsAndServesTheWebGui()
        {
            m_world.On(() =>
            {
                PieceTable hammer = PieceManager.Instance.GetPieceTable("Hammer");
                Piece.PieceCategory tab = PieceManager.Instance.AddPieceCategory("ELVOTIA");
                foreach ((string prefab, string cost) in new[] { ("TradeWindDock", "Wood 30, Iron 10"), ("TradeWindShip", "Wood 30, FineWood 10, Iron 10") })
                {
                    GameObject go = PrefabManager.Instance.GetPrefab(prefab);
                    Piece piece = go.GetComponent<Piece>();
                    Assert.Contains(go, hammer.m_pieces);
                    Assert.Equal(tab, piece.m_category);
                    // Each resource is rendered as its item name and amount, joined in list order,
                    // so the ship's row must read Wood 30, FineWood 10, Iron 10 in exactly that
                    // order.
                    Assert.Equal(cost, string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount)));
                    Assert.True(Player.m_localPlayer.IsRecipeKnown(piece.m_name));
                    // The built-in 32 px icon, not the flat 16 px fallback.
                    Assert.Equal(32, piece.m_icon.texture.width);
                    Assert.NotNull(go.GetComponent<TradeWindModelAttacher>());
                }
                Assert.NotNull(PrefabManager.Instance.GetPrefab("TradeWindDepot").GetComponent<TradeWindDepot>());
                Assert.NotNull(TradeWindAppearance.DockTemplate);
                Assert.NotNull(TradeWindAppearance.ShipTemplate);
            });

            m_world.Area();
            Vector3 at = m_world.On(() => Player.m_localPlayer.transform.position);
            string built = m_world.Run("build TradeWindShip " + at.x + " " + (at.z + 5f));
            // The ghost is dressed as it is placed, and the placed ship once it is in the world.
            Assert.Contains("showing TradeWindShipModel on the placement ghost", built);
            // The id is the third word of the last output line starting with "Built ", in the
            // user:id form that Find expects.
            string ship = built.Split('\n').Last(l => l.StartsWith("Built ")).Split(' ')[2];
            m_world.WaitFor(() => m_world.Find<TradeWindShip>(ship).transform.Find("TradeWindShipModel") != null);

            (HttpStatusCode status, string body) = m_world.Http("GET", "/state");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains(ship, body);
        }
    }
}
