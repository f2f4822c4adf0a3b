/*
 * Shows one ping as a screen-space marker that follows a fixed world point, a tracked transform or
 * a creature. Setup stores the ping data, tries to find the target creature by its network id,
 * hooks its death and builds the child images and texts. Update relies on those fields, so it must
 * not run before Setup; each frame it retries the creature lookup, counts down the lifetime,
 * projects the world point to the screen and either clamps it inside a padded screen rectangle or
 * pushes it to the edge with a direction arrow. A marker ends by destroying its GameObject, on
 * timeout or on the target's death.
 */
using UnityEngine;
using UnityEngine.UI;
using PingMaker.Network;
using PingMaker.Configuration;
using PingMaker.Core;
using PingMaker.UI;

namespace PingMaker.Visuals
{
    public class PingMarker3D : MonoBehaviour
    {
        /// <summary>
        /// Ping payload; colour, category, names, level, duration and target id are read from it.
        /// </summary>
        private PingPackageData m_data;
        /// <summary>
        /// Used for position only when no live creature is known; Update sets it once a creature is
        /// found by id.
        /// </summary>
        private Transform m_trackedTransform;
        private Character m_targetCharacter;
        /// <summary>
        /// Fallback position used when there is neither a creature nor a tracked transform.
        /// </summary>
        private Vector3 m_staticWorldPos;
        private float m_duration;
        /// <summary>
        /// Seconds since Setup, advanced by Update; the marker is destroyed once it reaches
        /// m_duration.
        /// </summary>
        private float m_elapsed;

        private RectTransform m_rect;
        /// <summary>
        /// Changing its alpha fades every child element together.
        /// </summary>
        private CanvasGroup m_canvasGroup;

        // Визуальные элементы
        private Image m_laserHazeImage;     // Высокий мягкий ореол лазерной точки
        private RectTransform m_laserHazeRect;

        private Image m_laserPointImage;    // Сфокусированная яркая точка
        private RectTransform m_laserPointRect;

        private RectTransform m_creatureRingRect;       // Динамическое кольцо существа
        private Image m_creatureRingImage;
        private RectTransform m_creatureArrowRect;      // Динамический указатель
        private Image m_creatureArrowImage;

        /// <summary>
        /// Off-screen pointer, hidden until Update finds the target off screen with the arrow
        /// setting on.
        /// </summary>
        private Image m_arrowImage;
        private RectTransform m_arrowRect;
        private Text m_playerText;
        private Text m_distanceText;
        private Text m_titleText;
        private Font m_font;

        public PingPackageData Data => m_data;
        public string SenderName => m_data.SenderName;
        /// <summary>
        /// Minimap pin tied to this marker; OnDestroy removes it from the minimap.
        /// </summary>
        public Minimap.PinData MapPin { get; set; }

        /// <summary>
        /// Call once, right after adding the component; Update depends on the fields and the
        /// RectTransform this sets up.
        /// </summary>
        public void Setup(PingPackageData data, Transform trackedTarget = null, Minimap.PinData mapPin = null, Character targetCharacter = null)
        {
            m_data = data;
            m_trackedTransform = trackedTarget;
            m_staticWorldPos = data.WorldPosition;
            // A non-positive duration falls back to 20 seconds.
            m_duration = data.Duration > 0f ? data.Duration : 20f;
            m_elapsed = 0f;
            MapPin = mapPin;
            m_targetCharacter = targetCharacter;

            // Подключаем обработку смерти партнерского пинга (когда игрок местный создал пинг)
            if (m_targetCharacter != null)
            {
                // A creature handed in directly takes priority over looking it up by ZDOID.
                m_targetCharacter.m_onDeath += OnTargetDied;
            }
            else if (data.TargetCreatureZDOID != ZDOID.None && ZNetScene.instance != null)
            {
                // Если пинг отправлен по сети другим игроком, существ может быть еще не заспавнен при получении!
                // Мы добавляем мониторинг регулярного сканирования Update, если цель не найдена сразу.
                GameObject obj = ZNetScene.instance.FindInstance(data.TargetCreatureZDOID);
                // If the instance is not in the local scene yet, Update keeps retrying the lookup
                // each frame.
                if (obj != null)
                {
                    m_targetCharacter = obj.GetComponent<Character>();
                    if (m_targetCharacter != null)
                    {
                        m_targetCharacter.m_onDeath += OnTargetDied;
                    }
                }
            }

            BuildUI();
        }

        /// <summary>
        /// Subscribed to the target's death event; destroying the GameObject runs OnDestroy, which
        /// removes this subscription and the map pin.
        /// </summary>
        private void OnTargetDied()
        {
            // Немедленно уничтожаем пинг, когда выбранный существо погибает
            Destroy(gameObject);
        }

        private void BuildUI()
        {
            // A new GameObject has a plain Transform; AddComponent<RectTransform> replaces it so
            // the marker can be laid out as UI. Centre anchors and pivot make the anchoredPosition
            // written in Update refer to the marker's centre.
            m_rect = gameObject.AddComponent<RectTransform>();
            m_rect.sizeDelta = new Vector2(100f, 100f);
            m_rect.anchorMin = new Vector2(0.5f, 0.5f);
            m_rect.anchorMax = new Vector2(0.5f, 0.5f);
            m_rect.pivot = new Vector2(0.5f, 0.5f);

            m_canvasGroup = gameObject.AddComponent<CanvasGroup>();

            // Лазерный Ореол
            GameObject hazeObj = new GameObject("LaserHaze", typeof(RectTransform), typeof(Image));
            // SetParent with false keeps the child's local values, so the sizes and offsets below
            // are relative to the marker.
            hazeObj.transform.SetParent(transform, false);
            m_laserHazeRect = hazeObj.GetComponent<RectTransform>();
            m_laserHazeRect.sizeDelta = new Vector2(72f, 72f);
            m_laserHazeRect.anchoredPosition = Vector2.zero;
            m_laserHazeImage = hazeObj.GetComponent<Image>();
            m_laserHazeImage.sprite = ProceduralIcons.GetLaserHazeSprite();
            Color hazeColor = m_data.PingColor;
            // hazeColor is a copy, so only the halo gets the 0.65 alpha; the point, ring and
            // arrows keep the ping's own alpha.
            hazeColor.a = 0.65f;
            m_laserHazeImage.color = hazeColor;
            m_laserHazeImage.raycastTarget = false;

            // Лазерный Фокус
            GameObject pointObj = new GameObject("LaserPoint", typeof(RectTransform), typeof(Image));
            pointObj.transform.SetParent(transform, false);
            m_laserPointRect = pointObj.GetComponent<RectTransform>();
            m_laserPointRect.sizeDelta = new Vector2(26f, 26f);
            m_laserPointRect.anchoredPosition = Vector2.zero;
            m_laserPointImage = pointObj.GetComponent<Image>();
            m_laserPointImage.sprite = ProceduralIcons.GetLaserPointSprite();
            m_laserPointImage.color = m_data.PingColor;
            m_laserPointImage.raycastTarget = false;

            // Динамическое кольцо для существ и боссов
            if (m_data.Category == PingCategory.Creature && ModConfig.TargetReticleMode.Value != 2)
            {
                // Built only for creature pings outside reticle mode 2; for other pings
                // m_creatureRingRect and m_creatureArrowRect stay null and Update skips their
                // animation. Siblings created later draw on top, so the ring covers the point and
                // halo.
                GameObject ringObj = new GameObject("CreatureRing", typeof(RectTransform), typeof(Image));
                ringObj.transform.SetParent(transform, false);
                m_creatureRingRect = ringObj.GetComponent<RectTransform>();
                m_creatureRingRect.sizeDelta = new Vector2(62f, 62f);
                m_creatureRingRect.anchoredPosition = Vector2.zero;
                m_creatureRingImage = ringObj.GetComponent<Image>();
                m_creatureRingImage.sprite = ProceduralIcons.GetLockonCircleSprite();
                m_creatureRingImage.color = m_data.PingColor;
                m_creatureRingImage.raycastTarget = false;

                // Индикатор/Стрелка цели
                GameObject creatureArrowObj = new GameObject("CreatureArrow", typeof(RectTransform), typeof(Image));
                creatureArrowObj.transform.SetParent(transform, false);
                m_creatureArrowRect = creatureArrowObj.GetComponent<RectTransform>();
                m_creatureArrowRect.sizeDelta = new Vector2(24f, 24f);

                int arrowStyle = ModConfig.ReticleArrowStyle.Value;
                if (arrowStyle == 0)
                {
                    // Style 0 puts the arrow at the upper right, 36 units along both axes, turned
                    // 45 degrees clockwise; any other value puts it 44 units straight above.
                    m_creatureArrowRect.anchoredPosition = new Vector2(36f, 36f);
                    m_creatureArrowRect.localRotation = Quaternion.Euler(0f, 0f, -45f); // 45 градусов наклон
                }
                else
                {
                    m_creatureArrowRect.anchoredPosition = new Vector2(0f, 44f);
                    m_creatureArrowRect.localRotation = Quaternion.identity; // Чистый вертикальный указатель снизу вверх
                }

                m_creatureArrowImage = creatureArrowObj.GetComponent<Image>();
                m_creatureArrowImage.sprite = ProceduralIcons.GetLockonArrowSprite();
                m_creatureArrowImage.color = m_data.PingColor;
                m_creatureArrowImage.raycastTarget = false;
            }

            // Стрелка направления (когда за пределами экрана)
            GameObject arrowObj = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
            arrowObj.transform.SetParent(transform, false);
            m_arrowRect = arrowObj.GetComponent<RectTransform>();
            m_arrowRect.sizeDelta = new Vector2(24f, 24f);
            m_arrowRect.anchoredPosition = new Vector2(0f, 32f);
            m_arrowImage = arrowObj.GetComponent<Image>();
            m_arrowImage.sprite = ProceduralIcons.GetPointerArrowSprite();
            m_arrowImage.color = m_data.PingColor;
            // Starts hidden; Update turns it on only while the target is off screen and
            // ShowOffscreenArrow is set.
            arrowObj.SetActive(false);

            // Each marker makes its own font, and OnDestroy releases it.
            m_font = Font.CreateDynamicFontFromOSFont("Arial", 14);

            // Имя игрока
            if (ModConfig.ShowPlayerName.Value && !string.IsNullOrEmpty(m_data.SenderName))
            {
                // Name text, 30 units above centre, built only when ShowPlayerName is on and the
                // sender name is non-empty; otherwise m_playerText stays null.
                GameObject playerObj = new GameObject("PlayerText", typeof(RectTransform), typeof(Text), typeof(Outline));
                playerObj.transform.SetParent(transform, false);
                RectTransform playerRect = playerObj.GetComponent<RectTransform>();
                playerRect.sizeDelta = new Vector2(180f, 22f);
                playerRect.anchoredPosition = new Vector2(0f, 30f);
                m_playerText = playerObj.GetComponent<Text>();
                m_playerText.font = m_font;
                m_playerText.fontSize = 13;
                m_playerText.fontStyle = FontStyle.Bold;
                m_playerText.alignment = TextAnchor.MiddleCenter;
                m_playerText.text = m_data.SenderName;
                m_playerText.color = m_data.PingColor;
                Outline playerOutline = playerObj.GetComponent<Outline>();
                playerOutline.effectColor = new Color(0f, 0f, 0f, 0.9f);
                playerOutline.effectDistance = new Vector2(1f, -1f);
            }

            // Заголовок (например, имя существа)
            if (!string.IsNullOrEmpty(m_data.TargetName))
            {
                GameObject titleObj = new GameObject("TitleText", typeof(RectTransform), typeof(Text), typeof(Outline));
                titleObj.transform.SetParent(transform, false);
                RectTransform titleRect = titleObj.GetComponent<RectTransform>();
                titleRect.sizeDelta = new Vector2(200f, 22f);
                // Sits 46 units above centre, above the player name.
                titleRect.anchoredPosition = new Vector2(0f, 46f);
                m_titleText = titleObj.GetComponent<Text>();
                m_titleText.font = m_font;
                m_titleText.fontSize = 12;
                m_titleText.fontStyle = FontStyle.Bold;
                m_titleText.alignment = TextAnchor.MiddleCenter;
                // Level 1 adds nothing and each level above it adds one star: level 3 gives the
                // suffix (★2) after the name.
                string levelSuffix = m_data.TargetLevel > 1 ? $" (★{m_data.TargetLevel - 1})" : "";
                m_titleText.text = m_data.TargetName + levelSuffix;
                
                // Цвет текста заголовка белый, контур выделяющий — в стиле живописного красного
                m_titleText.color = Color.white;
                Outline titleOutline = titleObj.GetComponent<Outline>();
                titleOutline.effectColor = new Color(0.8f, 0.1f, 0.1f, 0.95f); // выделяющий контур заголовка в красных тонах
                titleOutline.effectDistance = new Vector2(1f, -1f);
            }

            // Расстояние
            if (ModConfig.ShowDistance.Value)
            {
                // Distance text, 28 units below centre, built only when ShowDistance is on.
                GameObject distObj = new GameObject("DistanceText", typeof(RectTransform), typeof(Text), typeof(Outline));
                distObj.transform.SetParent(transform, false);
                RectTransform distRect = distObj.GetComponent<RectTransform>();
                distRect.sizeDelta = new Vector2(140f, 20f);
                distRect.anchoredPosition = new Vector2(0f, -28f);
                m_distanceText = distObj.GetComponent<Text>();
                m_distanceText.font = m_font;
                m_distanceText.fontSize = 12;
                m_distanceText.fontStyle = FontStyle.Bold;
                m_distanceText.alignment = TextAnchor.MiddleCenter;
                // Placeholder until the first Update writes the real distance.
                m_distanceText.text = "[0m]";
                // Цвет текста расстояния белый, выделяющий контур соответствует оригинальному стилю
                m_distanceText.color = Color.white;
                Outline distOutline = distObj.GetComponent<Outline>();
                distOutline.effectColor = new Color(0f, 0f, 0f, 0.9f);
                distOutline.effectDistance = new Vector2(1f, -1f);
            }
        }

        /// <summary>
        /// Target checks and the lifetime come before any drawing, so a destroyed marker returns at
        /// once; position then comes from the creature, else the tracked transform, else the fixed
        /// point.
        /// </summary>
        private void Update()
        {
            if (m_targetCharacter != null)
            {
                // A dead or destroyed target ends the marker immediately, before the lifetime is
                // checked.
                if (m_targetCharacter.IsDead() || m_targetCharacter.gameObject == null)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            else if (m_data.TargetCreatureZDOID != ZDOID.None && ZNetScene.instance != null)
            {
                // Runs every frame until the networked creature shows up in the local scene; a
                // ping that never resolves keeps using the tracked transform or m_staticWorldPos
                // until its lifetime ends.
                GameObject targetObj = ZNetScene.instance.FindInstance(m_data.TargetCreatureZDOID);
                if (targetObj != null)
                {
                    m_targetCharacter = targetObj.GetComponent<Character>();
                    if (m_targetCharacter != null)
                    {
                        m_trackedTransform = m_targetCharacter.transform;
                        // Subscribed once here, since this branch runs only while
                        // m_targetCharacter is null.
                        m_targetCharacter.m_onDeath += OnTargetDied;

                        if (m_targetCharacter.IsDead())
                        {
                            Destroy(gameObject);
                            return;
                        }
                    }
                }
            }

            // Time.deltaTime follows the game's time scale, so the lifetime does not advance while
            // the time scale is zero.
            m_elapsed += Time.deltaTime;
            if (m_elapsed >= m_duration)
            {
                Destroy(gameObject);
                return;
            }

            // Плавное затухание в последние 2 секунды
            float remaining = m_duration - m_elapsed;
            // With a 20 s duration, at 18.5 s remaining is 1.5 and alpha is 0.75; before the last
            // 2 seconds alpha is left at 1.
            if (remaining < 2f && m_canvasGroup != null)
            {
                m_canvasGroup.alpha = Mathf.Clamp01(remaining / 2f);
            }

            // Without a main camera the frame ends after the lifetime update, leaving the marker
            // where it was.
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;

            // Вычисляем актуальную позицию в мире
            Vector3 worldPos;
            if (m_targetCharacter != null && m_targetCharacter.gameObject != null)
            {
                try
                {
                    // 0.2 above the creature's centre point.
                    worldPos = m_targetCharacter.GetCenterPoint() + Vector3.up * 0.2f;
                }
                catch
                {
                    // If GetCenterPoint throws, the marker falls back to 1.2 above the creature's
                    // root position.
                    worldPos = m_targetCharacter.transform.position + Vector3.up * 1.2f;
                }
            }
            else if (m_trackedTransform != null)
            {
                // A tracked transform without a creature gets a fixed 0.8 lift above its pivot.
                worldPos = m_trackedTransform.position + Vector3.up * 0.8f;
            }
            else
            {
                worldPos = m_staticWorldPos;
            }

            // Measured from the camera, not from the player model.
            float dist = Vector3.Distance(cam.transform.position, worldPos);

            // Обновляем расстояние
            if (m_distanceText != null)
            {
                // Rounded to whole metres: 12.6 shows as [13m].
                m_distanceText.text = $"[{Mathf.RoundToInt(dist)}m]";
            }

            // Ориентация экранных координат
            Vector3 screenPos = cam.WorldToScreenPoint(worldPos);
            // When z is 0 or less, the projection comes out mirrored through the screen centre, so
            // x and y are mirrored back, and isBehind alone sends the marker down the edge-arrow
            // path.
            bool isBehind = screenPos.z <= 0f;
            if (isBehind)
            {
                screenPos.x = cam.pixelWidth - screenPos.x;
                screenPos.y = cam.pixelHeight - screenPos.y;
            }

            // Falls back to the screen size if the camera reports zero pixel dimensions.
            float screenW = cam.pixelWidth > 0 ? cam.pixelWidth : Screen.width;
            float screenH = cam.pixelHeight > 0 ? cam.pixelHeight : Screen.height;
            // The inset scales with the marker: MarkerScale 1.2 gives 60 pixels on each side.
            float padding = 50f * ModConfig.MarkerScale.Value;

            // Off screen means behind the camera or within the padding of any edge; on a 1920 by
            // 1080 screen with 60 padding, any x above 1860 counts.
            bool isOffscreen = isBehind || screenPos.x < padding || screenPos.x > screenW - padding ||
                               screenPos.y < padding || screenPos.y > screenH - padding;

            Vector2 targetScreenPoint;
            Vector2 dir = Vector2.up;
            // With the arrow setting off, an off-screen target in front of the camera is clamped
            // instead and shows no arrow.
            bool showArrow = isOffscreen && ModConfig.ShowOffscreenArrow.Value;

            // A target behind the camera takes the edge point even without the arrow: clamped, its
            // mirrored point could land mid-screen, as if it lay ahead.
            if (showArrow || isBehind)
            {
                // Вычисляем вектор направления к краю экрана
                Vector2 centerScreen = new Vector2(screenW * 0.5f, screenH * 0.5f);
                Vector2 rawPos = new Vector2(screenPos.x, screenPos.y);
                // dir points from the screen centre toward the projected target.
                dir = rawPos - centerScreen;

                // A target exactly at the centre would give a zero vector that cannot be
                // normalised, so straight up is used.
                if (dir.sqrMagnitude < 0.001f) dir = Vector2.up;
                dir.Normalize();

                // Расчет пересечения луча с границами плашки
                float halfX = screenW * 0.5f - padding;
                float halfY = screenH * 0.5f - padding;

                // Distances along dir to the vertical and horizontal inset edges; a zero component
                // divides to infinity, which Mathf.Min passes over. On 1920 by 1080 with 60
                // padding, halfX is 900 and halfY 480, so dir (0.6, 0.8) gives tX 1500 and tY 600,
                // t is 600 and the point is (1320, 1020) on the top inset edge.
                float tX = Mathf.Abs(halfX / dir.x);
                float tY = Mathf.Abs(halfY / dir.y);
                float t = Mathf.Min(tX, tY);

                targetScreenPoint = centerScreen + dir * t;
            }
            else
            {
                // On-screen targets pass through unchanged; off-screen ones in front of the camera
                // stick to the nearest inset edge, so on the same screen x 2500 becomes 1860.
                targetScreenPoint = new Vector2(Mathf.Clamp(screenPos.x, padding, screenW - padding), Mathf.Clamp(screenPos.y, padding, screenH - padding));
            }

            if (showArrow)
            {
                // Активируем стрелку наведения
                if (m_arrowImage != null && m_arrowRect != null)
                {
                    m_arrowImage.gameObject.SetActive(true);
                    // Atan2 measures from the +x axis and subtracting 90 measures from +y, so a
                    // target straight up leaves the arrow unrotated and one to the right turns it
                    // by -90 degrees.
                    float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
                    m_arrowRect.localRotation = Quaternion.Euler(0, 0, angle);
                    // Placed 30 units from the marker centre toward the target, before the
                    // marker's own scale is applied.
                    m_arrowRect.anchoredPosition = dir * 30f;
                }
                // Name and title are hidden while the arrow shows; the distance text stays
                // visible.
                if (m_playerText != null) m_playerText.gameObject.SetActive(false);
                if (m_titleText != null) m_titleText.gameObject.SetActive(false);
            }
            else
            {
                if (m_arrowImage != null) m_arrowImage.gameObject.SetActive(false);
                if (m_playerText != null) m_playerText.gameObject.SetActive(true);
                if (m_titleText != null) m_titleText.gameObject.SetActive(true);
            }

            if (PingManagerUI.Instance != null)
            {
                // Converts the screen point into the canvas's local space; the null camera
                // argument is the form Unity uses for screen-space overlay canvases.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(PingManagerUI.Instance.CanvasRect, targetScreenPoint, null, out Vector2 localPos))
                {
                    m_rect.anchoredPosition = localPos;
                }
                else
                {
                    // If conversion fails, the screen point is written directly as the world
                    // position.
                    m_rect.position = targetScreenPoint;
                }
            }
            else
            {
                m_rect.position = targetScreenPoint;
            }

            // Пульсация масштаба
            float pulse = 1.0f + 0.07f * Mathf.Sin(Time.time * 5f);
            // MarkerScale 1.2 pulses between about 1.12 and 1.28, one cycle every 1.26 seconds.
            float scale = ModConfig.MarkerScale.Value * pulse;
            m_rect.localScale = new Vector3(scale, scale, 1f);

            // Пульсация Лазерного Ореола
            if (m_laserHazeRect != null)
            {
                // The halo adds its own 0.85 to 1.15 pulse on top of the marker scale.
                float haloPulse = 1.0f + 0.15f * Mathf.Sin(Time.time * 4f);
                m_laserHazeRect.localScale = new Vector3(haloPulse, haloPulse, 1f);
            }

            // Вращение кольца вокруг цели (только для существ)
            if (m_creatureRingRect != null)
            {
                // 20 degrees per second clockwise, one full turn every 18 seconds.
                m_creatureRingRect.Rotate(0f, 0f, -20f * Time.deltaTime);
            }

            // Динамическое перемещение маркера/стрелки (динамика мощи)
            if (m_creatureArrowRect != null)
            {
                // Bobs 3 units either way; on the diagonal, 0.707 splits that offset equally over
                // x and y so the arrow moves along its 45 degree line.
                float sineMove = Mathf.Sin(Time.time * 8f) * 3f;
                int arrowStyle = ModConfig.ReticleArrowStyle.Value;
                if (arrowStyle == 0)
                {
                    m_creatureArrowRect.anchoredPosition = new Vector2(36f + sineMove * 0.707f, 36f + sineMove * 0.707f);
                    m_creatureArrowRect.localRotation = Quaternion.Euler(0f, 0f, -45f);
                }
                else
                {
                    m_creatureArrowRect.anchoredPosition = new Vector2(0f, 44f + sineMove);
                    m_creatureArrowRect.localRotation = Quaternion.identity;
                }
            }
        }

        /// <summary>
        /// Runs on every removal path, so the death unsubscribe, map pin removal and font release
        /// need no other call site.
        /// </summary>
        private void OnDestroy()
        {
            // Снимаем подписку на смерть цели
            if (m_targetCharacter != null)
            {
                m_targetCharacter.m_onDeath -= OnTargetDied;
                m_targetCharacter = null;
            }

            // Удаляем локальный пин сквозного маркера 3D прицела командой RemovePin
            if (MapPin != null && Minimap.instance != null)
            {
                // The pin created alongside this ping disappears from the minimap together with
                // the marker.
                Minimap.instance.RemovePin(MapPin);
                MapPin = null;
            }

            if (m_font != null)
            {
                Destroy(m_font);
                m_font = null;
            }
        }
    }
}
