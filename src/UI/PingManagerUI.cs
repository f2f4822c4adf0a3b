/*
 * Owns a persistent screen-space overlay canvas that turns each received ping into a PingMarker3D,
 * optionally with a creature highlight, a minimap pin and a sound. EnsureExists creates the root
 * object once, and Awake builds the canvas and the lock-on reticle. SpawnPing first trims the
 * sender's existing markers to make room, then resolves the target creature, adds the map pin,
 * creates the marker and plays audio. m_activeMarkers is the shared list: SpawnPing appends to it,
 * CleanupPlayerPings trims it, and UpdateMapPinsColor walks it to reapply the white sprite and
 * each ping's color.
 */
using System;
using System.Collections.Generic;
using PingMaker.Configuration;
using PingMaker.Core;
using PingMaker.Network;
using PingMaker.Visuals;
using UnityEngine;
using UnityEngine.UI;

namespace PingMaker.UI
{
    public class PingManagerUI : MonoBehaviour
    {
        public static PingManagerUI Instance { get; private set; }

        /// <summary>
        /// Appended in spawn order, so lower indices hold older markers. Entries compare equal to
        /// null once Unity destroys a marker elsewhere.
        /// </summary>
        private readonly List<PingMarker3D> m_activeMarkers = new List<PingMarker3D>();
        private Canvas m_canvas;
        private CanvasScaler m_scaler;
        public RectTransform CanvasRect => (RectTransform)transform;

        public static void EnsureExists()
        {
            if (Instance != null) return;

            var go = new GameObject("PingMaker_UI_Root");
            DontDestroyOnLoad(go);
            // Awake has already run inside AddComponent and set Instance; this assignment sets the
            // same object.
            Instance = go.AddComponent<PingManagerUI>();
        }

        private void Awake()
        {
            Instance = this;
            m_canvas = gameObject.AddComponent<Canvas>();
            m_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 450 draws this canvas above overlay canvases with a lower order.
            m_canvas.sortingOrder = 450;

            m_scaler = gameObject.AddComponent<CanvasScaler>();
            m_scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            m_scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales against 1920x1080 and weights width and height equally.
            m_scaler.matchWidthOrHeight = 0.5f;

            gameObject.AddComponent<GraphicRaycaster>();

            TargetLockonReticle.EnsureExists(transform);
        }

        public void SpawnPing(PingPackageData data)
        {
            // Passing the limit minus one leaves room for the marker added below. For example,
            // with a limit of 3 and 3 existing markers, the oldest is destroyed, 2 remain, and the
            // new one makes 3. A limit of 0 or less is clamped to 0, which removes all of the
            // sender's markers, but the new one is still added.
            CleanupPlayerPings(data.SenderName, ModConfig.MaxActivePingsPerPlayer.Value - 1);

            var markerGO = new GameObject($"PingMarker_{data.SenderName}_{Time.time}");
            markerGO.transform.SetParent(transform, false);

            Transform trackedTransform = null;
            Character targetCreature = null;

            // Without a creature id or a loaded scene, the marker gets a null tracked transform
            // and no creature, and no highlight is applied.
            if (data.TargetCreatureZDOID != ZDOID.None && ZNetScene.instance != null)
            {
                var creatureGo = ZNetScene.instance.FindInstance(data.TargetCreatureZDOID);
                if (creatureGo != null)
                {
                    targetCreature = creatureGo.GetComponent<Character>();
                    if (targetCreature != null)
                    {
                        trackedTransform = targetCreature.transform;
                        CreatureHighlighter.ApplyHighlight(targetCreature, data.PingColor, ModConfig.CreatureHighlightDuration.Value);
                    }
                }
            }

            Minimap.PinData mapPin = null;
            if (ModConfig.SyncToMinimap.Value && Minimap.instance != null)
            {
                try
                {
                    // Names the target when one is given; otherwise the label holds only the
                    // sender.
                    string pinName = !string.IsNullOrEmpty(data.TargetName)
                        ? $"{data.SenderName} ({data.TargetName})"
                        : $"{data.SenderName}: Пинг";

                    mapPin = Minimap.instance.AddPin(
                        data.WorldPosition,
                        Minimap.PinType.Ping,
                        pinName,
                        false,
                        false,
                        0L,
                        default);

                    if (mapPin != null)
                    {
                        mapPin.m_animate = true;
                        mapPin.m_doubleSize = true;

                        // The white sprite lets the icon element's color tint the pin to the ping
                        // color.
                        var whiteSprite = ProceduralIcons.GetWhiteMapPingSprite();
                        mapPin.m_icon = whiteSprite;
                        if (mapPin.m_iconElement != null)
                        {
                            mapPin.m_iconElement.sprite = whiteSprite;
                            mapPin.m_iconElement.color = data.PingColor;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here leaves mapPin null, but the 3D marker is still spawned and
                    // the sound still plays.
                    PingMakerPlugin.Log.LogWarning($"[PingMaker] Ошибка создания метки на карте: {ex.Message}");
                }
            }

            var marker = markerGO.AddComponent<PingMarker3D>();
            marker.Setup(data, trackedTransform, mapPin, targetCreature);
            m_activeMarkers.Add(marker);

            PlayPingAudio(data);
        }

        /// <summary>
        /// Reapplies the white sprite and each marker's own PingColor to its map pin and name text.
        /// Sprites are assigned only when they differ.
        /// </summary>
        public void UpdateMapPinsColor()
        {
            var whiteSprite = ProceduralIcons.GetWhiteMapPingSprite();
            for (int i = 0; i < m_activeMarkers.Count; i++)
            {
                var marker = m_activeMarkers[i];
                if (marker != null && marker.MapPin != null)
                {
                    if (marker.MapPin.m_icon != whiteSprite) marker.MapPin.m_icon = whiteSprite;
                    if (marker.MapPin.m_iconElement != null)
                    {
                        if (marker.MapPin.m_iconElement.sprite != whiteSprite) marker.MapPin.m_iconElement.sprite = whiteSprite;
                        marker.MapPin.m_iconElement.color = marker.Data.PingColor;
                    }
                    if (marker.MapPin.m_NamePinData?.PinNameText != null)
                    {
                        marker.MapPin.m_NamePinData.PinNameText.color = marker.Data.PingColor;
                    }
                }
            }
        }

        private void CleanupPlayerPings(string senderName, int maxAllowed)
        {
            if (maxAllowed < 0) maxAllowed = 0;
            var playerMarkers = new List<PingMarker3D>();
            // Walks backward so RemoveAt never shifts indices not yet visited. As a result,
            // playerMarkers collects the sender's markers newest first.
            for (int i = m_activeMarkers.Count - 1; i >= 0; i--)
            {
                if (m_activeMarkers[i] == null)
                {
                    m_activeMarkers.RemoveAt(i);
                    continue;
                }
                if (m_activeMarkers[i].SenderName == senderName)
                {
                    playerMarkers.Add(m_activeMarkers[i]);
                }
            }

            while (playerMarkers.Count > maxAllowed)
            {
                // The last collected entry is the sender's oldest marker, because collection ran
                // from the end of the list.
                var oldest = playerMarkers[playerMarkers.Count - 1];
                playerMarkers.RemoveAt(playerMarkers.Count - 1);
                m_activeMarkers.Remove(oldest);
                if (oldest != null)
                {
                    Destroy(oldest.gameObject);
                }
            }
        }

        private void PlayPingAudio(PingPackageData data)
        {
            // Volumes at or below 0.001 are treated as silent, and nothing plays.
            if (ModConfig.AudioVolume.Value <= 0.001f) return;

            // Ownership is decided by exact player name. Without a local player, every ping counts
            // as another player's.
            bool isMine = Player.m_localPlayer != null && data.SenderName == Player.m_localPlayer.GetPlayerName();
            if (!isMine && ModConfig.MuteOtherPlayersPings.Value) return;

            float volumeScale = isMine ? ModConfig.MyPingVolume.Value : ModConfig.OthersPingVolume.Value;
            // The per-source scale multiplies the master volume. For example, a per-source scale
            // of 0.5 and AudioVolume 0.8 give 0.4.
            float finalVolume = volumeScale * ModConfig.AudioVolume.Value;

            ProceduralAudio.PlayPing(ModConfig.PingSoundPreset.Value, finalVolume, data.WorldPosition);
        }

        private void OnDestroy()
        {
            // Cleared only if Instance still points here, so a newer instance is not unset.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
