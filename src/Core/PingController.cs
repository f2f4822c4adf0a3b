/*
 * Turns the ping key into one of two actions: a short press sends a ping, and holding past a
 * configured time opens a radial color menu. Each frame, Update first checks the local player and
 * open UIs, then refreshes the target reticle. It then follows the key through press, hold and
 * release, using m_pressStartTime and m_isHolding as the shared state. A release that did not open
 * the menu goes to ExecuteRaycastAndSend. That method picks either a creature found by
 * FindTargetCreature or a world point hit by a raycast, and hands the result to
 * NetworkSync.SendPing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PingMaker.Configuration;
using PingMaker.UI;
using PingMaker.Network;
using PingMaker.Visuals;

namespace PingMaker.Core
{
    /// <summary>
    /// Контроллер обработки нажатий клавиш, таймеров удержания для меню и прицеливания.
    /// </summary>
    public class PingController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it also points at a controller that was added in some way other
        /// than EnsureExists.
        /// </summary>
        public static PingController Instance { get; private set; }

        /// <summary>
        /// True only while the radial menu is open because of the current hold; it decides whether
        /// a release confirms the menu or sends a ping.
        /// </summary>
        private bool m_isHolding;
        /// <summary>
        /// Time of the last accepted ping attempt, used by the 0.25 second throttle in
        /// ExecuteRaycastAndSend.
        /// </summary>
        private float m_lastPingTime;
        private float m_lastPeriodicSyncTime;
        /// <summary>
        /// Computed once in Awake; FindTargetCreature builds the same layer list again on its own
        /// because it is static.
        /// </summary>
        private int m_layerMask;

        // Флаг для подавления атаки по колесику мыши (MouseMiddle)
        public bool IsSuppressingAltAttack => (m_pressStartTime > 0f || m_isHolding) &&
                                              (ModConfig.PingKey.Value == KeyCode.Mouse2 ||
                                               ModConfig.AlternativePingKey.Value == KeyCode.Mouse2);
        /// <summary>
        /// -1 means no press is being tracked, and any positive value is the Time.time of the
        /// press. IsSuppressingAltAttack reads this together with m_isHolding, so a tracked press
        /// or hold on Mouse2 reports suppression.
        /// </summary>
        private float m_pressStartTime = -1f;

        /// <summary>
        /// Creates the controller only if none exists; a second call returns without creating
        /// anything.
        /// </summary>
        public static void EnsureExists()
        {
            if (Instance != null)
            {
                return;
            }

            GameObject go = new GameObject("PingMaker_Controller");
            // Keeps the object across scene loads so the single Instance is not destroyed.
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<PingController>();
        }

        private void Awake()
        {
            Instance = this;

            // Layer маска для луча по миру и существам (terrain, Default, static_solid, item, character)
            m_layerMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "item", "vehicle", "Water");
        }

        /// <summary>
        /// The order matters: player checks, the 6 second sync, the UI block and the reticle all
        /// run before any key state is read, so a blocked frame never starts or finishes a ping.
        /// </summary>
        private void Update()
        {
            // With no live local player, any press or open menu is dropped and the reticle is
            // cleared.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                CancelMenu();
                TargetLockonReticle.Instance?.SetTarget(null);
                return;
            }

            // Регулярная синхронизация сетевых цветов и локального ZDO (каждые 6 сек)
            if (Time.time - m_lastPeriodicSyncTime > 6.0f)
            {
                // The timer resets before the sync call. For example, with a sync at t=10 the next
                // one runs on the first frame after t=16.
                m_lastPeriodicSyncTime = Time.time;
                NetworkSync.PeriodicSync();
            }

            // Проверяем открытые окна меню, чат, консоль, карту, инвентарь
            if (IsInputBlocked())
            {
                CancelMenu();
                TargetLockonReticle.Instance?.SetTarget(null);
                return;
            }

            // Обработка таргетинга и отрисовки HUD-таргета
            Camera cam = Utils.GetMainCamera();
            // The reticle is hidden while the menu is held open and whenever the reticle mode
            // setting is 1.
            if (cam != null && !m_isHolding && ModConfig.TargetReticleMode.Value != 1)
            {
                var targetCreature = FindTargetCreature(cam, ModConfig.MaxPingDistance.Value);
                TargetLockonReticle.Instance?.SetTarget(targetCreature);
            }
            else
            {
                TargetLockonReticle.Instance?.SetTarget(null);
            }

            // All three states are read once per frame. On a single frame, down, stay and up can
            // be handled in that order.
            bool isKeyDown = IsPingKeyDown();
            bool isKeyStay = IsPingKeyStay();
            bool isKeyUp = IsPingKeyUp();

            if (isKeyDown)
            {
                // A new press always restarts timing and clears any hold flag.
                m_pressStartTime = Time.time;
                m_isHolding = false;
            }

            if (isKeyStay && m_pressStartTime > 0f)
            {
                float held = Time.time - m_pressStartTime;
                // Example: a press at t=10 with HoldTimeForMenu 0.5 opens the menu on the first
                // frame at or after t=10.5. If the radial menu is disabled, the hold never sets
                // m_isHolding, and the release still sends a ping.
                if (!m_isHolding && held >= ModConfig.HoldTimeForMenu.Value && ModConfig.EnableRadialColorMenu.Value)
                {
                    m_isHolding = true;
                    TargetLockonReticle.Instance?.SetTarget(null);
                    // The menu is centered on the crosshair, or on the screen center if no
                    // crosshair is shown.
                    RadialMenu.Instance?.Open(GetCrosshairScreenPoint());
                }
            }

            // Releases with no tracked press are ignored, for example after CancelMenu cleared the
            // press on a blocked frame.
            if (isKeyUp && m_pressStartTime > 0f)
            {
                m_pressStartTime = -1f;
                if (m_isHolding)
                {
                    RadialMenu.Instance?.ConfirmSelection();
                    m_isHolding = false;
                }
                else
                {
                    ExecuteRaycastAndSend();
                }
            }
        }

        /// <summary>
        /// Forgets the press and hides the menu only if it was opened by a hold.
        /// </summary>
        private void CancelMenu()
        {
            m_pressStartTime = -1f;
            if (m_isHolding)
            {
                m_isHolding = false;
                RadialMenu.Instance?.Hide();
            }
            TargetLockonReticle.Instance?.SetTarget(null);
        }

        /// <summary>
        /// Uses the HUD crosshair position when it is active, else the screen center, e.g. (960,
        /// 540, 0) on a 1920x1080 screen.
        /// </summary>
        public static Vector3 GetCrosshairScreenPoint()
        {
            if (Hud.instance != null && Hud.instance.m_crosshair != null && Hud.instance.m_crosshair.gameObject.activeInHierarchy)
            {
                return Hud.instance.m_crosshair.transform.position;
            }
            return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        /// <summary>
        /// Aims through the crosshair point rather than the screen center, so targeting follows a
        /// shifted crosshair.
        /// </summary>
        public static Ray GetAimRay(Camera cam)
        {
            return cam.ScreenPointToRay(GetCrosshairScreenPoint());
        }

        /// <summary>
        /// Any of these open UIs blocks both pinging and the reticle.
        /// </summary>
        private bool IsInputBlocked()
        {
            if (PingSettingsGUI.IsOpen) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible()) return true;
            if (Minimap.IsOpen()) return true;
            if (InventoryGui.IsVisible()) return true;
            if (Menu.IsVisible()) return true;
            if (StoreGui.IsVisible()) return true;

            return false;
        }

        /// <summary>
        /// The alternative key counts only when it is set and is neither G nor T; the primary key
        /// is always checked.
        /// </summary>
        private bool IsPingKeyDown()
        {
            if (Input.GetKeyDown(ModConfig.PingKey.Value)) return true;

            KeyCode altKey = ModConfig.AlternativePingKey.Value;
            if (altKey != KeyCode.None && altKey != KeyCode.G && altKey != KeyCode.T)
            {
                if (Input.GetKeyDown(altKey)) return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same alternative key rule as IsPingKeyDown.
        /// </summary>
        private bool IsPingKeyStay()
        {
            if (Input.GetKey(ModConfig.PingKey.Value)) return true;

            KeyCode altKey = ModConfig.AlternativePingKey.Value;
            if (altKey != KeyCode.None && altKey != KeyCode.G && altKey != KeyCode.T)
            {
                if (Input.GetKey(altKey)) return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same alternative key rule as IsPingKeyDown.
        /// </summary>
        private bool IsPingKeyUp()
        {
            if (Input.GetKeyUp(ModConfig.PingKey.Value)) return true;

            KeyCode altKey = ModConfig.AlternativePingKey.Value;
            if (altKey != KeyCode.None && altKey != KeyCode.G && altKey != KeyCode.T)
            {
                if (Input.GetKeyUp(altKey)) return true;
            }

            return false;
        }

        /// <summary>
        /// Builds one ping from the aim and sends it. A creature target takes priority over a world
        /// hit.
        /// </summary>
        private void ExecuteRaycastAndSend()
        {
            // Example: a ping at t=5.0 blocks another until t=5.25.
            if (Time.time - m_lastPingTime < 0.25f)
            {
                return;
            }
            // The timestamp is stored before the camera check, so an attempt without a camera
            // still starts the 0.25 second wait.
            m_lastPingTime = Time.time;

            Camera cam = Utils.GetMainCamera();
            if (cam == null)
            {
                return;
            }

            float maxDist = ModConfig.MaxPingDistance.Value;
            Ray ray = GetAimRay(cam);

            // Uses the same search as the reticle, so the ping goes to the creature the reticle
            // showed.
            Character targetCreature = FindTargetCreature(cam, maxDist);

            Vector3 finalPos;
            ZDOID targetCreatureZDOID = ZDOID.None;
            PingCategory category;

            string targetName = "";
            int targetLevel = 1;

            // A creature ping carries its ZDOID, name and level. A world ping keeps ZDOID.None, an
            // empty name and level 1.
            if (IsValidTargetCreature(targetCreature))
            {
                category = PingCategory.Creature;
                targetCreatureZDOID = targetCreature.GetZDOID();
                targetName = targetCreature.GetHoverName();
                targetLevel = targetCreature.GetLevel();
                // Точка крепления курсора якоря — над зверушкой (голова / спина) для отображения иконки на миникарте
                finalPos = GetCreatureTargetPoint(targetCreature);
            }
            else
            {
                // Трассируем только по миру
                if (Physics.Raycast(ray, out RaycastHit hit, maxDist, m_layerMask))
                {
                    // A ray that hits the local player's own hierarchy cancels the ping entirely;
                    // it does not fall back to a far point.
                    if (Player.m_localPlayer != null && hit.collider.transform.root == Player.m_localPlayer.transform)
                    {
                        // Игнорируем попадание по самому себе
                        return;
                    }

                    category = PingCategory.World;
                    finalPos = hit.point;
                }
                else
                {
                    category = PingCategory.World;
                    // If nothing is hit, the point is placed along the ray at no more than 100 m.
                    // For example, with MaxPingDistance 300 it is 100 m out, and with 40 it is 40
                    // m out.
                    finalPos = ray.origin + ray.direction * Mathf.Min(maxDist, 100f);
                }
            }

            Color color = PlayerColors.GetActiveColor();
            string senderName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Viking";
            float duration = ModConfig.PingDuration.Value;

            // The color is the sender's active color at send time; receivers read it from the
            // package.
            PingPackageData data = new PingPackageData(finalPos, targetCreatureZDOID, category, color, senderName, duration, targetName, targetLevel);
            NetworkSync.SendPing(data);
        }

        /// <summary>
        /// Возвращает приоритетную точку крепления таргетного пинга для существа:
        /// верхняя точка коллайдера (голова/спина) с небольшим отступом для идеального отображения
        /// иконки и анимированного якоря над зверушкой на миникарте и в мире.
        /// </summary>
        public static Vector3 GetCreatureTargetPoint(Character character)
        {
            // A null character yields Vector3.zero rather than an exception.
            if (character == null)
            {
                return Vector3.zero;
            }

            // Пытаемся получить верхнюю точку хитбокса существа (голова/спина)
            try
            {
                // Tries three sources in order: the top point plus 0.2 m, then the center point
                // plus 0.4 m, then the transform position plus 1.5 m. A source that throws falls
                // through to the next one.
                return character.GetTopPoint() + Vector3.up * 0.2f;
            }
            catch { }

            try
            {
                // Fallback на геометрический центр коллайдера + вертикальный отступ
                return character.GetCenterPoint() + Vector3.up * 0.4f;
            }
            catch { }

            // Последний fallback: позиция объекта + 1.5м по вертикали
            return character.transform.position + Vector3.up * 1.5f;
        }

        /// <summary>
        /// Проверяет, является ли существо валидным диким мобом (не игроком, живым, не локальным объектом).
        /// </summary>
        public static bool IsValidTargetCreature([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] Character ch)
        {
            if (ch == null) return false;
            if (ch.gameObject == null) return false;
            if (ch.IsDead()) return false;
            // Both the IsPlayer flag and the Player type exclude a character, so no player can
            // ever be a target.
            if (ch.IsPlayer() || ch is Player) return false;

            return true;
        }

        /// <summary>
        /// Поиск лучшего существа для таргетинга по центру прицела.
        /// </summary>
        public static Character FindTargetCreature(Camera cam, float maxDistance)
        {
            // Tries three stages in order: a direct physics hit, then the game's hover creature,
            // then the nearest visible creature on screen within 38 pixels of the crosshair.
            Ray ray = GetAimRay(cam);
            Vector3 crosshairPoint = GetCrosshairScreenPoint();
            int geoLayerMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "item", "vehicle", "Water");

            // 1. Прямой физический рейкаст по прицелу
            if (Physics.Raycast(ray, out RaycastHit directHit, maxDistance, geoLayerMask))
            {
                // Hits on the local player are ignored here, and they also do not shorten the
                // search range.
                if (Player.m_localPlayer == null || directHit.collider.transform.root != Player.m_localPlayer.transform)
                {
                    Character geoChar = directHit.collider.GetComponentInParent<Character>();
                    // The character is looked up on the collider's parents first, then on its
                    // attached rigidbody.
                    if (geoChar == null && directHit.collider.attachedRigidbody != null)
                    {
                        geoChar = directHit.collider.attachedRigidbody.GetComponent<Character>();
                    }

                    // If the hit is not a valid creature, it acts as a blocker: maxDistance is cut
                    // to the hit distance, so screen candidates behind it are skipped in stage 3.
                    if (IsValidTargetCreature(geoChar))
                    {
                        return geoChar;
                    }

                    // Препятствие-блокиратор прицела найдено
                    maxDistance = Mathf.Min(maxDistance, directHit.distance);
                }
            }

            // 2. Игровая подсветка GetHoverCreature() по прицелу
            if (Player.m_localPlayer != null)
            {
                // The hover creature is not checked against the shortened distance.
                Character hoverChar = Player.m_localPlayer.GetHoverCreature();
                if (IsValidTargetCreature(hoverChar))
                {
                    return hoverChar;
                }
            }

            // 3. Ведем фоллбэк-подбор по 38-пиксельному радиусу экрана
            List<Character> allCharacters = Character.GetAllCharacters();
            if (allCharacters == null || allCharacters.Count == 0)
            {
                return null;
            }

            // Маска только протяженной физики мира (без character слоев!)
            int visMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            Character bestCandidate = null;
            // This is the pixel radius and also the running best distance. Once a candidate is
            // found at 20 px, later ones must be closer than 20 px.
            float minScreenDistance = 38.0f;

            for (int i = 0; i < allCharacters.Count; i++)
            {
                Character ch = allCharacters[i];
                if (IsValidTargetCreature(ch))
                {
                    Vector3 targetPos = ch.GetCenterPoint();
                    Vector3 screenPos = cam.WorldToScreenPoint(targetPos);

                    // screenPos.z is the depth in front of the camera in world units. Points
                    // behind or within 0.2 m of the camera are skipped, and so are points deeper
                    // than the possibly shortened maxDistance.
                    if (screenPos.z <= 0.2f || screenPos.z > maxDistance)
                    {
                        continue;
                    }

                    float pixelDist = Vector2.Distance(new Vector2(screenPos.x, screenPos.y), new Vector2(crosshairPoint.x, crosshairPoint.y));
                    if (pixelDist < minScreenDistance)
                    {
                        // 4. Проверяем линию видимости от камеры до цели
                        Vector3 toTarget = targetPos - ray.origin;
                        float dist = toTarget.magnitude;
                        // The line of sight uses only solid world layers, so other characters do
                        // not block it. The ray stops 0.2 m short of the target center.
                        if (!Physics.Raycast(ray.origin, toTarget.normalized, out RaycastHit visHit, dist - 0.2f, visMask))
                        {
                            bestCandidate = ch;
                            minScreenDistance = pixelDist;
                        }
                    }
                }
            }

            // Returns null when no creature passed any stage.
            return bestCandidate;
        }
    }
}
