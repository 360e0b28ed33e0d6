using HarmonyLib;
using UnityEngine;

namespace TradeWind
{
    public static class TradeWindInputPatches
    {
        /// <summary>
        /// Put the game's Harmony patches in place.
        /// </summary>
        public static void Apply()
        {
            // PatchAll applies every Harmony-annotated class in this assembly under this one id,
            // not only the classes in this file.
            new Harmony("com.tradewind.tradewind.input").PatchAll(typeof(TradeWindInputPatches).Assembly);
        }

        /// <summary>
        /// Inputs we swallow while a Trade Wind window is open, so a stray key or click doesn't move or act for you.
        /// ZInput is the game's own input router, so one place covers them.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> BlockedNames =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "Forward", "Back", "Backward", "Left", "Right", "Jump", "Sneak", "Run", "Sprint",
                "Attack", "AttackHold", "SecondaryAttack", "SecondaryAttackHold", "Block", "BlockHold", "Dodge", "Use", "Hide", "Sit",
            };

        [HarmonyPatch]
        private static class ZInputSpoof
        {
            // Stacked [HarmonyPatch] attributes merge into one target, so the three button
            // methods are named here instead.
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(ZInput), "GetButton");
                yield return AccessTools.Method(typeof(ZInput), "GetButtonDown");
                yield return AccessTools.Method(typeof(ZInput), "GetButtonUp");
            }

            /// <summary>
            /// This one prefix covers GetButton, GetButtonDown and GetButtonUp. Returning false
            /// skips the game's method, so the caller sees false.
            /// </summary>
            private static bool Prefix(string name, ref bool __result)
            {
                // Only names in BlockedNames are swallowed, matched without regard to case. Every
                // other button query reaches the game unchanged.
                if (TradeWindGui.Visible && BlockedNames.Contains(name))
                {
                    __result = false;
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]
        private static class MouseDeltaPatch
        {
            private static bool Prefix(ref Vector2 __result)
            {
                // The mouse delta is zeroed while the window is visible, except when
                // MyMods.HallClient.IsOpen is true. In that case the game's own delta is returned.
                if (TradeWindGui.Visible && !MyMods.HallClient.IsOpen)
                {
                    __result = Vector2.zero;
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static class LockMovePatch
        {
            private static void Prefix(Character __instance)
            {
                // Only the local player is held. The move direction is cleared before each fixed
                // update runs, so input that came in before the window opened cannot keep moving
                // the character.
                if (TradeWindGui.Visible && __instance == Player.m_localPlayer)
                {
                    __instance.SetMoveDir(Vector3.zero);
                    __instance.StopMovement();
                }
            }
        }

        /// <summary>
        /// Interacting with a dock's chest opens the Trade Wind window instead. With the chest modifier held, the
        /// chest itself opens as usual.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
        private static class DockContainerPatch
        {
            private static bool Prefix(Container __instance, bool alt)
            {
                // While OpeningContainer is set, the game's own Interact runs, so opening the
                // chest does not turn back into OpenFor.
                if (TradeWindGui.OpeningContainer || __instance == null)
                {
                    return true;
                }

                TradeWindDock dock = __instance.GetComponent<TradeWindDock>();
                if (dock == null)
                {
                    // The dock may sit on the chest itself or on any parent of it.
                    dock = __instance.GetComponentInParent<TradeWindDock>();
                }

                if (dock == null)
                {
                    return true;
                }

                if (TradeWindGui.ChestModifier(alt))
                {
                    return true;
                }

                TradeWindGui.OpenFor(dock);
                // Returning false skips the game's Interact, so the chest does not also open.
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        private static class PlacementGhostModelPatch
        {
            private static void Postfix(GameObject ___m_placementGhost)
            {
                PlacementGhost.Dress(___m_placementGhost, "setup");
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class PlacementGhostUpdatePatch
        {
            private static void Postfix(Player __instance, GameObject ___m_placementGhost)
            {
                if (___m_placementGhost == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                PlacementGhost.Dress(___m_placementGhost, "update");
                PlacementGhost.Report(___m_placementGhost, __instance);
            }
        }

        /// <summary>
        /// The build ghost for the dock and the ship gets the same model as the placed piece.
        /// </summary>
        private static class PlacementGhost
        {
            /// <summary>
            /// Only the last reported ghost is remembered. Going back to an earlier ghost logs it
            /// again.
            /// </summary>
            private static GameObject m_reported;

            /// <summary>1 for the dock, 2 for the ship, 0 for anything else.</summary>
            private static int Kind(GameObject ghost)
            {
                string name = ghost.name;
                if (ghost.GetComponent<TradeWindDock>() != null
                    || IsNamed(name, TradeWindPlugin.DockPrefabName))
                {
                    return 1;
                }

                if (IsNamed(name, TradeWindPlugin.ShipPrefabName))
                {
                    return 2;
                }

                return 0;
            }

            private static bool IsNamed(string name, string prefab)
            {
                // An exact match or a clone name counts, so "TradeWindDock(Clone)" matches but
                // "TradeWindDockX" does not.
                return name == prefab || name.StartsWith(prefab + "(", System.StringComparison.Ordinal);
            }

            public static void Dress(GameObject ghost, string from)
            {
                if (ghost == null)
                {
                    return;
                }

                int kind = Kind(ghost);
                if (kind == 0)
                {
                    return;
                }

                string child = kind == 2 ? "TradeWindShipModel" : "TradeWindModel";
                // Dress runs on every ghost update, so an existing model child makes it return
                // without attaching a second one.
                if (ghost.transform.Find(child) != null)
                {
                    return;
                }

                if (!TradeWindModelAttacher.Attach(ghost, kind == 2))
                {
                    Jotunn.Logger.LogWarning("Trade Wind: could not dress the " + ghost.name + " ghost from " + from
                        + " (" + (kind == 2 ? "ship" : "dock") + " template " + (kind == 2 ? TradeWindAppearance.ShipTemplate != null : TradeWindAppearance.DockTemplate != null) + ").");
                }
            }

            /// <summary>
            /// Logs the ghost's renderer state once per ghost.
            /// </summary>
            public static void Report(GameObject ghost, Player player)
            {
                if (ghost == m_reported || !ghost.activeInHierarchy || Kind(ghost) == 0)
                {
                    return;
                }

                m_reported = ghost;
                int lit = 0;
                int renderers = 0;
                // The bounds start at the ghost's origin with zero size, so the reported size
                // always includes that point.
                Bounds bounds = new Bounds(ghost.transform.position, Vector3.zero);
                foreach (Renderer renderer in ghost.GetComponentsInChildren<Renderer>(true))
                {
                    renderers++;
                    // Inactive renderers are still counted in the total because of
                    // GetComponentsInChildren(true), but only enabled, active ones widen the
                    // bounds.
                    if (renderer.enabled && renderer.gameObject.activeInHierarchy)
                    {
                        lit++;
                        bounds.Encapsulate(renderer.bounds);
                    }
                }

                Jotunn.Logger.LogInfo("Trade Wind: placement ghost '" + ghost.name + "' active " + ghost.activeInHierarchy
                    + ", layer " + LayerMask.LayerToName(ghost.layer) + ", " + lit + "/" + renderers + " renderers on, size "
                    + bounds.size.ToString("0.0") + ", " + Vector3.Distance(ghost.transform.position, player.transform.position).ToString("0.0")
                    + " m from you.");
            }
        }

        /// <summary>
        /// A dock's chest stays open from further away than the game's usual auto-close distance. The distance is
        /// raised only for the duration of UpdateContainer and restored afterwards.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class DockChestReachPatch
        {
            private const float DockReach = 18f;

            private static void Prefix(InventoryGui __instance, Container ___m_currentContainer, ref float __state)
            {
                // The game's distance is saved every call, and Postfix restores it, so the raised
                // reach never outlasts UpdateContainer.
                __state = __instance.m_autoCloseDistance;
                // As in DockContainerPatch, the dock may sit on the container or on any parent of it.
                if (___m_currentContainer != null && ___m_currentContainer.GetComponentInParent<TradeWindDock>() != null)
                {
                    __instance.m_autoCloseDistance = DockReach;
                }
            }

            private static void Postfix(InventoryGui __instance, float __state)
            {
                __instance.m_autoCloseDistance = __state;
            }
        }
    }
}
