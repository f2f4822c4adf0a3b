/*
 * Carries pings and player colors between clients over routed RPCs. PingPackageData writes a ping
 * into a ZPackage field by field and reads it back in the same order, with two optional trailing
 * fields. NetworkSync registers four RPC handlers and sends pings and the local color. It keeps
 * PlayerColorsMap, a case-insensitive cache from player name to color, which is filled by incoming
 * RPCs, by ZDO lookups in PeriodicSync and GetPlayerColor, and by the local player's own sends.
 * Reset clears both the cache and the registration flag, so RegisterRPC can run again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PingMaker.Configuration;
using PingMaker.Visuals;
using PingMaker.UI;

namespace PingMaker.Network
{
    /// <summary>
    /// Сетевой кодек пакетов для пингов и RPC маршрутизации через ZRoutedRpc.
    /// </summary>
    public struct PingPackageData
    {
        public Vector3 WorldPosition;
        public ZDOID TargetCreatureZDOID;
        /// <summary>
        /// Stored as an int so it can be written straight into the package; Category casts it back.
        /// </summary>
        public int PingType;
        public Color PingColor;
        public string SenderName;
        public float Duration;

        // Имя и уровень отмеченного существа
        public string TargetName;
        public int TargetLevel;

        public PingCategory Category => (PingCategory)PingType;

        /// <summary>
        /// Normalizes the inputs: a null sender becomes "Viking", a duration of 0 or less becomes
        /// 20 seconds, and a null target name becomes empty.
        /// </summary>
        public PingPackageData(Vector3 worldPosition, ZDOID targetCreatureZDOID, PingCategory category, Color pingColor, string senderName, float duration, string targetName = "", int targetLevel = 1)
        {
            WorldPosition = worldPosition;
            TargetCreatureZDOID = targetCreatureZDOID;
            PingType = (int)category;
            PingColor = pingColor;
            SenderName = senderName ?? "Viking";
            Duration = duration > 0f ? duration : 20f;
            TargetName = targetName ?? "";
            TargetLevel = targetLevel;
        }

        /// <summary>
        /// The write order is the wire format, and TryDeserialize must read in exactly this order.
        /// The color goes as four floats, so alpha is kept.
        /// </summary>
        public ZPackage ToZPackage()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(WorldPosition);
            pkg.Write(TargetCreatureZDOID);
            pkg.Write(PingType);
            pkg.Write(PingColor.r);
            pkg.Write(PingColor.g);
            pkg.Write(PingColor.b);
            pkg.Write(PingColor.a);
            pkg.Write(SenderName ?? "");
            pkg.Write(Duration);

            // Сериализация расширенного имени существа и уровня
            pkg.Write(TargetName ?? "");
            pkg.Write(TargetLevel);

            return pkg;
        }

        /// <summary>
        /// Returns false on a null package, on any read exception (which is logged), and on a
        /// non-finite position. On failure, data may hold partly read fields.
        /// </summary>
        public static bool TryDeserialize(ZPackage pkg, out PingPackageData data)
        {
            data = default;
            if (pkg == null) return false;

            try
            {
                data.WorldPosition = pkg.ReadVector3();
                data.TargetCreatureZDOID = pkg.ReadZDOID();
                data.PingType = pkg.ReadInt();
                float r = pkg.ReadSingle();
                float g = pkg.ReadSingle();
                float b = pkg.ReadSingle();
                float a = pkg.ReadSingle();
                data.PingColor = new Color(r, g, b, a);
                data.SenderName = pkg.ReadString();
                // The name and level were appended after the base fields. A package that ends here
                // still reads, with an empty name and level 1, because each read happens only
                // while bytes remain.
                data.Duration = pkg.ReadSingle();

                // Обратная совместимость: чтение TargetName и TargetLevel, если пакет содержит остаток данных
                if (pkg.Size() > pkg.GetPos())
                {
                    data.TargetName = pkg.ReadString();
                }
                else
                {
                    data.TargetName = "";
                }

                if (pkg.Size() > pkg.GetPos())
                {
                    data.TargetLevel = pkg.ReadInt();
                }
                else
                {
                    data.TargetLevel = 1;
                }

                // Страховка от выбросов и NaN координат
                Vector3 p = data.WorldPosition;
                // A NaN or infinite coordinate in any axis rejects the whole ping.
                if (float.IsNaN(p.x) || float.IsInfinity(p.x) || float.IsNaN(p.y) || float.IsInfinity(p.y) || float.IsNaN(p.z) || float.IsInfinity(p.z)) return false;
                return true;
            }
            catch (Exception ex)
            {
                PingMakerPlugin.Log.LogError($"[PingMaker] Ошибка десериализации PingPackage: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// All state is static, so it lives for the whole process until Reset is called.
    /// </summary>
    public static class NetworkSync
    {
        /// <summary>
        /// These names are the RPC keys. Sender and receivers must register and invoke the same
        /// strings, or the calls do not match.
        /// </summary>
        public const string RPC_PING_NAME = "PingMaker_WorldPing";
        public const string RPC_SYNC_COLOR = "PingMaker_SyncColor";
        public const string RPC_SYNC_HEX = "PingMaker_SyncHex";
        public const string RPC_REQUEST_COLORS = "PingMaker_RequestColors";

        /// <summary>
        /// Guards against registering the handlers twice in one session; only Reset clears it.
        /// </summary>
        private static bool s_isRegistered = false;

        /// <summary>
        /// Names compare case-insensitively, so "Erik" and "ERIK" share one entry.
        /// </summary>
        public static readonly Dictionary<string, Color> PlayerColorsMap = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Регистрирует RPC обработчики в ZRoutedRpc.instance (вызывается при входе в мир).
        /// </summary>
        public static void RegisterRPC()
        {
            // A missing router is checked before the flag, so a call that finds no router can be
            // retried later.
            if (ZRoutedRpc.instance == null)
            {
                PingMakerPlugin.Log.LogWarning("[PingMaker] Невозможно зарегистрировать RPC: ZRoutedRpc.instance == null");
                return;
            }

            if (s_isRegistered)
            {
                return;
            }

            // Each handler's parameter types must match what the matching InvokeRoutedRPC calls
            // send.
            ZRoutedRpc.instance.Register<ZPackage>(RPC_PING_NAME, RPC_PingMaker_WorldPing);
            ZRoutedRpc.instance.Register<string, int>(RPC_SYNC_COLOR, RPC_PingMaker_SyncColor);
            ZRoutedRpc.instance.Register<string, string>(RPC_SYNC_HEX, RPC_PingMaker_SyncHex);
            ZRoutedRpc.instance.Register(RPC_REQUEST_COLORS, RPC_PingMaker_RequestColors);

            s_isRegistered = true;
            PingMakerPlugin.Log.LogInfo("[PingMaker] Сетевые RPC зарегистрированы (PingMaker_WorldPing, PingMaker_SyncColor, PingMaker_SyncHex, PingMaker_RequestColors).");

            // When a player already exists, the local color is announced and all others are
            // requested right away.
            if (Player.m_localPlayer != null)
            {
                BroadcastLocalPlayerColor();
                RequestAllPlayerColors();
            }
        }

        /// <summary>
        /// Отправляет данные пинга всем игрокам на сервере и локально.
        /// </summary>
        public static void SendPing(PingPackageData data)
        {
            // The sender's own color is cached first, so the local map matches what receivers will
            // store.
            if (!string.IsNullOrEmpty(data.SenderName))
            {
                PlayerColorsMap[data.SenderName] = data.PingColor;
            }

            // With no router, the ping is shown only locally through the same path incoming pings
            // use.
            if (ZRoutedRpc.instance == null)
            {
                HandleIncomingPing(data);
                return;
            }

            ZPackage pkg = data.ToZPackage();
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_PING_NAME, pkg);
        }

        /// <summary>
        /// Отправляет цвет и оттенок игрока в сеть и обновляет ZDO владельца.
        /// </summary>
        public static void BroadcastLocalPlayerColor()
        {
            // Returns without doing anything when there is no player or the player name is empty.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            string playerName = Player.m_localPlayer.GetPlayerName();
            if (string.IsNullOrEmpty(playerName))
            {
                return;
            }

            int colorIndex = ModConfig.ActiveColorIndex.Value;
            Color c = PlayerColors.GetActiveColor();
            string hex = ColorUtility.ToHtmlStringRGB(c);

            // Updates the local cache before anything else, so local lookups see the new color
            // even if the ZDO write or the RPCs fail.
            PlayerColorsMap[playerName] = c;

            // Обновляем локальное ZDO, чтобы другие клиенты могли оперативно опрашивать цвет из ZDO
            try
            {
                // Both the palette index and the hex are stored in the ZDO, so other clients can
                // read the color without an RPC; any exception here is swallowed.
                ZDO zdo = Player.m_localPlayer.GetComponent<ZNetView>()?.GetZDO();
                if (zdo != null)
                {
                    zdo.Set("PingMaker_Color", colorIndex);
                    zdo.Set("PingMaker_ColorHex", hex);
                }
            }
            catch { }

            // The index and hex go out as two separate RPCs; receivers keep whichever arrives
            // last.
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_SYNC_COLOR, playerName, colorIndex);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_SYNC_HEX, playerName, hex);
            }

            // Обновляем локальную карту
            if (Minimap.instance != null)
            {
                PlayerMapTracker.UpdateLocalPlayer(Minimap.instance);
            }
        }

        /// <summary>
        /// Запрашивает синхронизацию цветов всех друзей в группе.
        /// </summary>
        public static void RequestAllPlayerColors()
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_REQUEST_COLORS);
            }
        }

        /// <summary>
        /// Checks the color against every other listed player's color, including hash fallback
        /// colors for players whose color is unknown. Returns the first match's name, and returns
        /// false when there is no network.
        /// </summary>
        public static bool IsColorTakenByOtherPlayer(Color testColor, int testPresetIdx, out string takenByName)
        {
            takenByName = "";
            string localPlayerName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";

            if (ZNet.instance != null)
            {
                List<ZNet.PlayerInfo> playerList = ZNet.instance.GetPlayerList();
                if (playerList != null)
                {
                    for (int i = 0; i < playerList.Count; i++)
                    {
                        var pInfo = playerList[i];
                        string name = pInfo.m_name;
                        // Empty names and the local player, matched by case-insensitive name, are
                        // skipped.
                        if (string.IsNullOrEmpty(name) || string.Equals(name, localPlayerName, StringComparison.OrdinalIgnoreCase)) continue;

                        Color playerCol = GetPlayerColor(name);
                        if (AreColorsTooSimilar(testColor, playerCol))
                        {
                            takenByName = name;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static bool AreColorsTooSimilar(Color a, Color b)
        {
            // Разница в цветовом пространстве RGB
            float dr = a.r - b.r;
            float dg = a.g - b.g;
            float db = a.b - b.b;
            float distSq = dr * dr + dg * dg + db * db;
            // Compares squared RGB distance and ignores alpha. Example: (1,0,0) and (0.9,0.1,0)
            // give 0.01+0.01=0.02, which is below 0.035, so they count as too similar.
            return distSq < 0.035f; // Порог чувствительности ~0.18
        }

        /// <summary>
        /// Called every 6 seconds from PingController. It repairs the local ZDO color and fills in
        /// players missing from the cache; any exception ends the pass silently.
        /// </summary>
        public static void PeriodicSync()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            try
            {
                // 1. Синхронно проверяем и обновляем свое локальное ZDO
                ZDO localZdo = Player.m_localPlayer.GetComponent<ZNetView>()?.GetZDO();
                if (localZdo != null)
                {
                    int zdoIdx = localZdo.GetInt("PingMaker_Color", -1);
                    string zdoHex = localZdo.GetString("PingMaker_ColorHex", "");
                    string curHex = ColorUtility.ToHtmlStringRGB(PlayerColors.GetActiveColor());

                    // A mismatch in either the index or the hex triggers a rewrite and a full
                    // broadcast. When both match, nothing is sent.
                    if (zdoIdx != ModConfig.ActiveColorIndex.Value || zdoHex != curHex)
                    {
                        localZdo.Set("PingMaker_Color", ModConfig.ActiveColorIndex.Value);
                        localZdo.Set("PingMaker_ColorHex", curHex);
                        BroadcastLocalPlayerColor();
                    }
                }

                // 2. Синхронизируем друзей в группе рейда
                if (ZNet.instance != null && ZDOMan.instance != null)
                {
                    List<ZNet.PlayerInfo> group = ZNet.instance.GetPlayerList();
                    if (group != null)
                    {
                        bool any = false;
                        for (int i = 0; i < group.Count; i++)
                        {
                            string name = group[i].m_name;
                            // Only players not yet cached are looked up, so cached entries are
                            // never refreshed here; they change only through RPCs or sends.
                            if (!string.IsNullOrEmpty(name) && !PlayerColorsMap.ContainsKey(name))
                            {
                                ZDO zdo = ZDOMan.instance.GetZDO(group[i].m_characterID);
                                if (zdo != null)
                                {
                                    string hex = zdo.GetString("PingMaker_ColorHex", "");
                                    // Hex is tried before the palette index. A leading '#' is
                                    // trimmed and added back, so both stored forms parse.
                                    if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString("#" + hex.TrimStart('#'), out Color c))
                                    {
                                        PlayerColorsMap[name] = c;
                                        continue;
                                    }

                                    int idx = zdo.GetInt("PingMaker_Color", -1);
                                    if (idx >= 0 && idx < PlayerColors.Palette.Length)
                                    {
                                        PlayerColorsMap[name] = PlayerColors.Palette[idx].Color;
                                        continue;
                                    }
                                }
                                // Reached when the ZDO is missing or holds no usable color. One
                                // such player is enough to send a single request to everyone.
                                any = true;
                            }
                        }

                        if (any)
                        {
                            RequestAllPlayerColors();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Возвращает цвет игрока по его нику. Для совпадающих ников - возвращает постоянный цвет. 
        /// Если цвет неизвестен - дет. на основе хэша.
        /// </summary>
        public static Color GetPlayerColor(string playerName)
        {
            // Looks the color up in this order: the local player's active color, the cache, the
            // player list ZDO, player objects in the scene, and finally a hash of the name. Every
            // result except the first and last is written to the cache.
            if (string.IsNullOrEmpty(playerName))
            {
                return Color.white;
            }

            // 1. Если это текущий локальный игрок - возвращаем его актуальный цвет
            if (Player.m_localPlayer != null && string.Equals(playerName, Player.m_localPlayer.GetPlayerName(), StringComparison.OrdinalIgnoreCase))
            {
                // The local player always gets the live config color, never the cache, so a color
                // change shows at once.
                return PlayerColors.GetActiveColor();
            }

            // 2. Возвращаем из сетевого кэша, если он уже известен
            if (PlayerColorsMap.TryGetValue(playerName, out Color cachedColor))
            {
                return cachedColor;
            }

            // 3. Пытаемся получить цвет по ZDO из групповой информации
            if (ZNet.instance != null && ZDOMan.instance != null)
            {
                // Reads the same two ZDO keys as PeriodicSync, hex first and index second.
                List<ZNet.PlayerInfo> playerInfos = ZNet.instance.GetPlayerList();
                if (playerInfos != null)
                {
                    for (int i = 0; i < playerInfos.Count; i++)
                    {
                        var pInfo = playerInfos[i];
                        if (string.Equals(pInfo.m_name, playerName, StringComparison.OrdinalIgnoreCase))
                        {
                            ZDO targetPlayerZDO = ZDOMan.instance.GetZDO(pInfo.m_characterID);
                            if (targetPlayerZDO != null)
                            {
                                string colorHex = targetPlayerZDO.GetString("PingMaker_ColorHex", "");
                                if (!string.IsNullOrEmpty(colorHex) && ColorUtility.TryParseHtmlString("#" + colorHex.TrimStart('#'), out Color parsedColor))
                                {
                                    PlayerColorsMap[playerName] = parsedColor;
                                    return parsedColor;
                                }

                                int colorIdx = targetPlayerZDO.GetInt("PingMaker_Color", -1);
                                if (colorIdx >= 0 && colorIdx < PlayerColors.Palette.Length)
                                {
                                    Color zdoColor = PlayerColors.Palette[colorIdx].Color;
                                    PlayerColorsMap[playerName] = zdoColor;
                                    return zdoColor;
                                }
                            }
                        }
                    }
                }
            }

            // 4. Пытаемся получить цвет из активных представлений игроков в сцене
            List<Player> localPlayers = Player.GetAllPlayers();
            // Covers players whose ZDO is not reachable through the player list ID but whose
            // object is loaded nearby.
            if (localPlayers != null)
            {
                for (int i = 0; i < localPlayers.Count; i++)
                {
                    Player p = localPlayers[i];
                    if (p != null && string.Equals(p.GetPlayerName(), playerName, StringComparison.OrdinalIgnoreCase))
                    {
                        ZDO zdo = p.GetComponent<ZNetView>()?.GetZDO();
                        if (zdo != null)
                        {
                            string colorHex = zdo.GetString("PingMaker_ColorHex", "");
                            if (!string.IsNullOrEmpty(colorHex) && ColorUtility.TryParseHtmlString("#" + colorHex.TrimStart('#'), out Color parsedColor))
                            {
                                PlayerColorsMap[playerName] = parsedColor;
                                return parsedColor;
                            }

                            int colorIdx = zdo.GetInt("PingMaker_Color", -1);
                            if (colorIdx >= 0 && colorIdx < PlayerColors.Palette.Length)
                            {
                                Color zdoColor = PlayerColors.Palette[colorIdx].Color;
                                PlayerColorsMap[playerName] = zdoColor;
                                return zdoColor;
                            }
                        }
                    }
                }
            }

            // 5. Если цвет неизвестен - возвращаем детерминированный цвет (Deterministic Hash)
            int hashIdx = GetDeterministicColorIndex(playerName);
            // The hash fallback is not cached, so a later RPC or ZDO value replaces it without any
            // clearing.
            return PlayerColors.Palette[hashIdx].Color;
        }

        /// <summary>
        /// Хэш-функция для детерминированного распределения цветов без центрального сервера.
        /// </summary>
        public static int GetDeterministicColorIndex(string name)
        {
            // An empty name maps to palette index 0.
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }

            // FNV-1a over the uppercased characters, so names that differ only in case get the
            // same index, matching the case-insensitive cache.
            uint hash = 2166136261U;
            for (int i = 0; i < name.Length; i++)
            {
                hash = (hash ^ char.ToUpperInvariant(name[i])) * 16777619U;
            }

            // The modulo picks a palette slot; for example, with 8 palette entries the index is
            // hash % 8, between 0 and 7.
            return (int)(hash % (uint)PlayerColors.Palette.Length);
        }

        // === Обработчики входящих RPC ===

        private static void RPC_PingMaker_WorldPing(long sender, ZPackage pkg)
        {
            // Malformed packages are dropped without touching the cache.
            if (!PingPackageData.TryDeserialize(pkg, out PingPackageData data))
            {
                return;
            }

            // Обновляем кэш цвета отправителя на клиенте
            if (!string.IsNullOrEmpty(data.SenderName))
            {
                // A ping also acts as a color update for its sender.
                PlayerColorsMap[data.SenderName] = data.PingColor;
            }

            HandleIncomingPing(data);

            if (Minimap.instance != null)
            {
                PlayerMapTracker.UpdateMinimap(Minimap.instance);
            }
        }

        private static void RPC_PingMaker_SyncColor(long sender, string playerName, int colorIndex)
        {
            if (string.IsNullOrEmpty(playerName))
            {
                return;
            }

            // Fallback обработчик: если получен числовой индекс вместо HEX
            if (colorIndex >= 0 && colorIndex < PlayerColors.Palette.Length)
            {
                // Out-of-range indices are ignored, which leaves any cached color unchanged.
                PlayerColorsMap[playerName] = PlayerColors.GetColorById(colorIndex).Color;

                if (Minimap.instance != null)
                {
                    PlayerMapTracker.UpdateMinimap(Minimap.instance);
                }
            }
        }

        private static void RPC_PingMaker_SyncHex(long sender, string playerName, string hexColor)
        {
            if (string.IsNullOrEmpty(playerName) || string.IsNullOrEmpty(hexColor))
            {
                return;
            }

            // Высокоточный парсинг Hex строки (без потери точности 1/255 шага)
            if (ColorUtility.TryParseHtmlString("#" + hexColor.TrimStart('#'), out Color parsedColor))
            {
                // Hex is parsed with or without a leading '#'. A string that does not parse is
                // ignored.
                PlayerColorsMap[playerName] = parsedColor;

                if (Minimap.instance != null)
                {
                    PlayerMapTracker.UpdateMinimap(Minimap.instance);
                }
            }
        }

        private static void RPC_PingMaker_RequestColors(long sender)
        {
            // Отвечаем запросившему своим текущим цветом
            if (Player.m_localPlayer != null && ZRoutedRpc.instance != null)
            {
                string playerName = Player.m_localPlayer.GetPlayerName();
                string hex = ColorUtility.ToHtmlStringRGB(PlayerColors.GetActiveColor());
                // The reply goes only to the requesting peer and carries both the index and the
                // hex, as in BroadcastLocalPlayerColor.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_SYNC_COLOR, playerName, ModConfig.ActiveColorIndex.Value);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_SYNC_HEX, playerName, hex);
            }
        }

        /// <summary>
        /// The ping is dropped when no PingManagerUI exists.
        /// </summary>
        private static void HandleIncomingPing(PingPackageData data)
        {
            if (PingManagerUI.Instance != null)
            {
                PingManagerUI.Instance.SpawnPing(data);
            }
        }

        /// <summary>
        /// Сброс состояния RPC (при выходе в главное меню).
        /// </summary>
        public static void Reset()
        {
            // Clearing the flag lets RegisterRPC register the handlers again on the next entry.
            s_isRegistered = false;
            PlayerColorsMap.Clear();
        }
    }
}
