/*
 * Lets a player open a rename dialog from a sign attached to a depot or ship. On interaction it
 * reads the sign's root object, checks for a depot first and then a ship, and passes the owner's
 * uid string, a kind label and the current name to the rename GUI. Hover text is fixed, and using
 * items on the sign is refused.
 */
using UnityEngine;

namespace TradeWind
{
    /// <summary>
    /// Hover target for the name signs. Any client may rename the depot or ship the sign belongs to.
    /// </summary>
    public class TradeWindNameInteract : MonoBehaviour, Interactable, Hoverable
    {
        public bool Interact(Humanoid character, bool hold, bool alt)
        {
            Transform root = transform.root;
            if (root == null) return false;

            // The depot is checked before the ship, so a root carrying both components is renamed
            // as a container.
            var depot = root.GetComponent<TradeWindDepot>();
            if (depot != null)
            {
                string uid = TradeWindZdo.ToString(depot.Uid);
                // A depot's current name is looked up in the registry by uid string, while a
                // ship's name is read from its own component.
                string name = TradeWindRegistry.ContainerName(uid);

                TradeWindGui.OpenRename(uid, "container", name);
                return true;
            }

            var ship = root.GetComponent<TradeWindShip>();
            if (ship != null)
            {
                TradeWindGui.OpenRename(TradeWindZdo.ToString(ship.Uid), "ship", ship.Nickname);
                return true;
            }

            // Returning false leaves the interaction unhandled when the root has neither
            // component.
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            return "Rename [E]";
        }

        public string GetHoverName()
        {
            return "Name sign";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
