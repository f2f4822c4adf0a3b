/*
 * Recolors minimap player markers while ColorizeMapPlayers is on. The local player's small and
 * large markers take the active color. Other players' pins get the procedural arrow sprite, their
 * synced color and a rotation. Pins are read from Minimap's m_playerPins through a Harmony field
 * reference. Rotation follows a loaded Player's yaw when one has the pin's name; otherwise it is
 * estimated from how far the pin moved since the previous call, using positions kept in
 * s_lastPlayerPositions.
 */
using HarmonyLib;
using PingMaker.Configuration;
using PingMaker.Core;
using PingMaker.Network;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PingMaker.Visuals
{
    public static class PlayerMapTracker
    {
        /// <summary>
        /// Resolved once by field name and reused on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_playerPinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_playerPins");

        /// <summary>
        /// Pin names are matched ignoring case; entries are overwritten in place rather than
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, Vector3> s_lastPlayerPositions = new(System.StringComparer.OrdinalIgnoreCase);

        public static void UpdateMinimap(Minimap map)
        {
            if (map == null) return;
            if (!ModConfig.ColorizeMapPlayers.Value)
            {
                return;
            }

            UpdateLocalPlayer(map);

            UpdateOtherPlayers(map);
        }

        /// <summary>
        /// Public and checks the config itself, so it can be called without UpdateMinimap.
        /// </summary>
        public static void UpdateLocalPlayer(Minimap map)
        {
            if (map == null) return;
            if (!ModConfig.ColorizeMapPlayers.Value)
            {
                return;
            }

            Color targetColor = PlayerColors.GetActiveColor();

            if (map.m_smallMarker != null)
            {
                // Includes inactive children, so hidden parts of the marker are recolored too.
                var graphics = map.m_smallMarker.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < graphics.Length; i++)
                {
                    graphics[i].color = targetColor;
                }
            }

            if (map.m_largeMarker != null)
            {
                var graphics = map.m_largeMarker.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < graphics.Length; i++)
                {
                    graphics[i].color = targetColor;
                }
            }
        }

        private static void UpdateOtherPlayers(Minimap map)
        {
            List<Minimap.PinData> playerPins;
            try
            {
                playerPins = s_playerPinsRef(map);
            }
            catch
            {
                // Any failure reading the field skips the other players' pins without affecting
                // the local markers.
                return;
            }

            if (playerPins == null || playerPins.Count == 0) return;
            var arrowSprite = ProceduralIcons.GetPlayerArrowMarkerSprite();

            // Fetched once per call rather than once per pin.
            var players = Player.GetAllPlayers();

            for (int i = 0; i < playerPins.Count; i++)
            {
                var pin = playerPins[i];
                if (pin == null || string.IsNullOrEmpty(pin.m_name)) continue;

                Color customColor = NetworkSync.GetPlayerColor(pin.m_name);

                if (pin.m_iconElement != null)
                {
                    if (pin.m_iconElement.sprite != arrowSprite)
                    {
                        pin.m_iconElement.sprite = arrowSprite;
                    }
                    pin.m_iconElement.color = customColor;
                }

                if (pin.m_NamePinData?.PinNameText != null)
                {
                    pin.m_NamePinData.PinNameText.color = customColor;
                }

                if (pin.m_uiElement != null)
                {
                    Player matchedPlayer = null;
                    if (players != null)
                    {
                        for (int j = 0; j < players.Count; j++)
                        {
                            // This name comparison is exact, unlike the case-insensitive position
                            // dictionary.
                            if (players[j] != null && players[j].GetPlayerName() == pin.m_name)
                            {
                                matchedPlayer = players[j];
                                break;
                            }
                        }
                    }

                    if (matchedPlayer != null)
                    {
                        float playerYaw = matchedPlayer.transform.eulerAngles.y;
                        // Negated because a positive UI z rotation turns counterclockwise on
                        // screen, while a positive yaw turns clockwise seen from above.
                        pin.m_uiElement.rotation = Quaternion.Euler(0f, 0f, -playerYaw);
                    }
                    else
                    {
                        if (s_lastPlayerPositions.TryGetValue(pin.m_name, out Vector3 lastPos))
                        {
                            Vector3 velocity = pin.m_pos - lastPos;
                            // 0.04 is a squared distance, so the pin must move more than 0.2
                            // units. A move of 0.1 keeps the previous rotation.
                            if (velocity.sqrMagnitude > 0.04f)
                            {
                                // Atan2(x, z) measures from +z. For example, movement along +x
                                // gives 90 degrees.
                                float yaw = Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg;
                                pin.m_uiElement.rotation = Quaternion.Euler(0f, 0f, -yaw);
                            }
                        }
                    }

                    // Stored even when a Player matched, so the movement-based fallback has a
                    // baseline if that player later stops matching.
                    s_lastPlayerPositions[pin.m_name] = pin.m_pos;
                }
            }
        }
    }
}
