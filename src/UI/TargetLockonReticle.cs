/*
 * Draws a lock-on marker made of a ring, an arrow and a name label over a `Character` chosen
 * through `SetTarget`. `SetTarget` records the target and a fade goal. Each frame, `Update` moves
 * the alpha toward that goal, projects the target's centre point to the screen, places the marker
 * on the `PingManagerUI` canvas, tints it with the active player colour, spins the ring and pulses
 * the arrow. The arrow layout depends on `ModConfig.ReticleArrowStyle`: 0 gives a diagonal corner
 * offset and any other value places it above the ring.
 */
using UnityEngine;
using UnityEngine.UI;
using PingMaker.Configuration;
using PingMaker.Core;

namespace PingMaker.UI
{
    /// <summary>
    /// 3D Локонный Прицел (Anime Lock-on) с именем и уровнем цели.
    /// </summary>
    public class TargetLockonReticle : MonoBehaviour
    {
        /// <summary>
        /// Assigned in `Awake`, so it refers to the most recently awakened instance.
        /// </summary>
        public static TargetLockonReticle Instance { get; private set; }

        private RectTransform m_rect;
        private CanvasGroup m_canvasGroup;

        private RectTransform m_circleRect;
        private Image m_circleImage;

        private RectTransform m_arrowRect;
        private Image m_arrowImage;

        private RectTransform m_textRect;
        private Text m_nameText;

        private Character m_currentTarget;
        private float m_targetAlpha;
        private float m_currentAlpha;

        /// <summary>
        /// Creates the reticle only when none exists. `AddComponent` runs `Awake`, which builds the
        /// UI right away.
        /// </summary>
        public static void EnsureExists(Transform parentCanvas)
        {
            if (Instance != null) return;
            var go = new GameObject("PingMaker_LockonReticle");
            go.transform.SetParent(parentCanvas, false);
            Instance = go.AddComponent<TargetLockonReticle>();
        }

        private void Awake()
        {
            Instance = this;
            BuildUI();
        }

        private void BuildUI()
        {
            // The `GameObject` from `EnsureExists` has a plain `Transform`, and adding a
            // `RectTransform` turns it into a UI element.
            m_rect = gameObject.AddComponent<RectTransform>();
            m_rect.sizeDelta = new Vector2(120, 120);
            m_rect.anchorMin = new Vector2(0.5f, 0.5f);
            m_rect.anchorMax = new Vector2(0.5f, 0.5f);
            m_rect.pivot = new Vector2(0.5f, 0.5f);

            // Starts fully transparent and lets raycasts pass through, so the marker never takes
            // clicks.
            m_canvasGroup = gameObject.AddComponent<CanvasGroup>();
            m_canvasGroup.alpha = 0f;
            m_canvasGroup.blocksRaycasts = false;
            m_canvasGroup.interactable = false;

            // Кольцо
            var circleObj = new GameObject("Circle", typeof(RectTransform), typeof(Image));
            circleObj.transform.SetParent(transform, false);
            m_circleRect = circleObj.GetComponent<RectTransform>();
            m_circleRect.sizeDelta = new Vector2(74, 74);
            m_circleRect.anchoredPosition = Vector2.zero;
            m_circleImage = circleObj.GetComponent<Image>();
            m_circleImage.sprite = ProceduralIcons.GetLockonCircleSprite();
            m_circleImage.raycastTarget = false;

            // Прицельная стрелка
            var arrowObj = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
            arrowObj.transform.SetParent(transform, false);
            m_arrowRect = arrowObj.GetComponent<RectTransform>();
            m_arrowRect.sizeDelta = new Vector2(28, 28);

            // Initial arrow layout only. `Update` reapplies the style every visible frame, so a
            // config change shows up while a target is locked.
            if (ModConfig.ReticleArrowStyle.Value == 0)
            {
                m_arrowRect.anchoredPosition = new Vector2(38, 38);
                m_arrowRect.localRotation = Quaternion.Euler(0f, 0f, -45f);
            }
            else
            {
                m_arrowRect.anchoredPosition = new Vector2(0, 48);
                m_arrowRect.localRotation = Quaternion.identity;
            }
            m_arrowImage = arrowObj.GetComponent<Image>();
            m_arrowImage.sprite = ProceduralIcons.GetLockonArrowSprite();
            m_arrowImage.raycastTarget = false;

            // Плашка имени
            var font = Font.CreateDynamicFontFromOSFont("Arial", 14);
            var textObj = new GameObject("TargetName", typeof(RectTransform), typeof(Text), typeof(Outline));
            textObj.transform.SetParent(transform, false);
            m_textRect = textObj.GetComponent<RectTransform>();
            m_textRect.sizeDelta = new Vector2(220, 22);
            m_textRect.anchoredPosition = new Vector2(0, 72);
            
            m_nameText = textObj.GetComponent<Text>();
            m_nameText.font = font;
            m_nameText.fontSize = 13;
            m_nameText.fontStyle = FontStyle.Bold;
            m_nameText.alignment = TextAnchor.MiddleCenter;
            m_nameText.color = Color.white;
            m_nameText.raycastTarget = false;

            var outline = textObj.GetComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        /// <summary>
        /// A null, dead or destroyed character clears the target and starts a fade-out. The label
        /// keeps its last text while it fades.
        /// </summary>
        public void SetTarget(Character character)
        {
            if (character == null || character.IsDead() || character.gameObject == null)
            {
                m_currentTarget = null;
                m_targetAlpha = 0f;
                return;
            }

            m_currentTarget = character;
            m_targetAlpha = 1f;

            // Название и уровень цели
            string name = character.GetHoverName();
            int level = character.GetLevel();
            // Level 1 has no suffix, and higher levels show level − 1 stars, for example level 3
            // gives " (★2)".
            string lvlStr = level > 1 ? $" (★{level - 1})" : "";
            m_nameText.text = name + lvlStr;
        }

        private void Update()
        {
            // At 8 units per second, a full fade between 0 and 1 takes 0.125 s.
            m_currentAlpha = Mathf.MoveTowards(m_currentAlpha, m_targetAlpha, Time.deltaTime * 8f);
            m_canvasGroup.alpha = m_currentAlpha;

            // Position and effects stop updating once the marker is invisible or the target is
            // cleared, so a fade-out after `SetTarget(null)` happens where the marker last was.
            if (m_currentAlpha <= 0.001f || m_currentTarget == null)
            {
                return;
            }

            // Covers a target that dies or is destroyed after `SetTarget`, starting the same
            // fade-out.
            if (m_currentTarget.IsDead() || m_currentTarget.gameObject == null)
            {
                m_currentTarget = null;
                m_targetAlpha = 0f;
                return;
            }

            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;

            Vector3 centerPoint = m_currentTarget.GetCenterPoint();
            Vector3 screenPos = cam.WorldToScreenPoint(centerPoint);

            // Скрываем если за спиной
            if (screenPos.z <= 0.1f)
            {
                m_canvasGroup.alpha = 0f;
                return;
            }

            // Позиционируем
            if (PingManagerUI.Instance != null)
            {
                // The null camera assumes a screen-space overlay canvas. Otherwise the raw screen
                // coordinates are used as a position.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(PingManagerUI.Instance.CanvasRect, screenPos, null, out Vector2 localPoint))
                {
                    m_rect.anchoredPosition = localPoint;
                }
                else
                {
                    m_rect.position = new Vector2(screenPos.x, screenPos.y);
                }
            }
            else
            {
                m_rect.position = new Vector2(screenPos.x, screenPos.y);
            }

            // The colour is read every frame, so a new personal colour shows without locking the
            // target again.
            Color activeColor = PlayerColors.GetActiveColor();
            m_circleImage.color = activeColor;
            m_arrowImage.color = activeColor;

            // Эффекты вращения и пульсации
            m_circleRect.Rotate(0f, 0f, -25f * Time.deltaTime);
            // The offset swings between −4 and +4 units, with a period of about 0.785 s.
            float pulse = Mathf.Sin(Time.time * 8f) * 4f;

            if (ModConfig.ReticleArrowStyle.Value == 0)
            {
                // Multiplying by 0.707 (about cos 45°) spreads the pulse along the diagonal. A
                // pulse of 4 gives about (40.8, 40.8).
                m_arrowRect.anchoredPosition = new Vector2(38 + pulse * 0.707f, 38 + pulse * 0.707f);
                m_arrowRect.localRotation = Quaternion.Euler(0f, 0f, -45f);
            }
            else
            {
                m_arrowRect.anchoredPosition = new Vector2(0, 48f + pulse);
                m_arrowRect.localRotation = Quaternion.identity;
            }
        }
    }
}
