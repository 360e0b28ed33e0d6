/*
 * Opens a dock's windows when a player interacts with it, using the TradeWindDock on the root of
 * this hierarchy. When TradeWindGui.ChestModifier(alt) is true it opens outgoing storage, and
 * otherwise it opens the trade route window. The hover name falls back to "Trade dock" when the
 * dock has no nickname.
 */
using UnityEngine;

namespace TradeWind
{
    public class TradeWindDockInteract : MonoBehaviour, Interactable, Hoverable
    {
        public bool Interact(Humanoid character, bool hold, bool alt)
        {
            TradeWindDock dock = transform.root != null ? transform.root.GetComponent<TradeWindDock>() : null;
            // Without a dock on the root, the interaction is reported as not handled.
            if (dock == null) { return false; }
            if (TradeWindGui.ChestModifier(alt))
            {
                TradeWindGui.OpenStorage(dock);
            }
            else
            {
                TradeWindGui.OpenFor(dock);
            }
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Using an item on the dock is never accepted.
            return false;
        }
        public string GetHoverText()
        {
            return "[E] Trade routes\n[Shift+E] Outgoing storage";
        }
        public string GetHoverName()
        {
            TradeWindDock dock = transform.root != null ? transform.root.GetComponent<TradeWindDock>() : null;
            if (dock != null && !string.IsNullOrEmpty(dock.Nickname)) { return dock.Nickname; }
            return "Trade dock";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
