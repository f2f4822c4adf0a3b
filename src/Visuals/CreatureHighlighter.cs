/*
 * Makes a pinged creature glow for a limited time. ApplyHighlight adds this component only when
 * the Character has none and otherwise refreshes the existing one; each frame Update writes a
 * pulsing emission colour through the game's MaterialMan, fading it over the last two seconds. The
 * component removes itself when its time runs out or the creature dies, and OnDestroy unhooks the
 * death event and resets the emission.
 */
using UnityEngine;

namespace PingMaker.Visuals
{
    public class CreatureHighlighter : MonoBehaviour
    {
        private Character m_character;
        private Color m_baseColor;
        private float m_duration;
        private float m_elapsed;
        private bool m_isInitialized = false;

        /// <summary>
        /// Returns without effect for a null or destroyed character; a second ping on the same
        /// creature resets colour and timer instead of adding a second component.
        /// </summary>
        public static void ApplyHighlight(Character character, Color color, float duration)
        {
            if (character == null || character.gameObject == null)
                return;

            // Проверяем, не подсвечен ли существ уже
            CreatureHighlighter existing = character.GetComponent<CreatureHighlighter>();
            if (existing != null)
            {
                existing.Refresh(color, duration);
                return;
            }

            CreatureHighlighter hl = character.gameObject.AddComponent<CreatureHighlighter>();
            hl.Initialize(character, color, duration);
        }

        private void Initialize(Character character, Color color, float duration)
        {
            m_character = character;
            m_baseColor = color;
            // A duration of zero or less falls back to 18 seconds; Refresh applies the same rule.
            m_duration = duration > 0 ? duration : 18f;
            m_elapsed = 0f;
            m_isInitialized = true;

            // Подписываемся на событие смерти
            m_character.m_onDeath += OnDeath;

            // Подсвечиваем материалы существа свечением
            ApplyMaterialProperties(m_baseColor * 0.28f);
        }

        public void Refresh(Color newColor, float duration)
        {
            m_baseColor = newColor;
            m_duration = duration > 0 ? duration : 18f;
            m_elapsed = 0f;

            ApplyMaterialProperties(m_baseColor * 0.28f);
        }

        private void OnDeath()
        {
            Destroy(this);
        }


        private void Update()
        {
            if (!m_isInitialized || m_character == null)
            {
                Destroy(this);
                return;
            }

            if (m_character.IsDead() || m_character.gameObject == null)
            {
                Destroy(this);
                return;
            }

            m_elapsed += Time.deltaTime;
            if (m_elapsed >= m_duration)
            {
                Destroy(this);
                return;
            }

            // Затухание яркости свечения в последние 2 секунды жизни
            float fade = 1.0f;
            // Example with an 18 s duration: at 17 s elapsed, remaining is 1 s, fade is 0.5, and
            // the emission factor below swings between 0.10 and 0.18 of the base colour.
            float remaining = m_duration - m_elapsed;
            if (remaining < 2.0f)
            {
                fade = Mathf.Clamp01(remaining / 2.0f);
            }

            // Swings between 0.20 and 0.36 around the 0.28 level used when the highlight starts,
            // with a period of about 1.57 seconds.
            float pulse = 0.28f + 0.08f * Mathf.Sin(Time.time * 4f);
            Color emission = m_baseColor * (pulse * fade);

            ApplyMaterialProperties(emission);
        }

        private void ApplyMaterialProperties(Color emission)
        {
            if (m_character == null || m_character.gameObject == null)
                return;

            // Используем нативный менеджер свойств материала игры для безопасности
            if (MaterialMan.instance != null)
            {
                MaterialMan.instance.SetValue(m_character.gameObject, s_emissionColor, emission, false);
            }
        }

        /// <summary>
        /// Property id looked up once and shared by every SetValue and ResetValue call.
        /// </summary>
        private static readonly int s_emissionColor = ShaderProps._EmissionColor;

        private static readonly int s_mainColor = ShaderProps._Color;

        /// <summary>
        /// Destroy(this) in the paths above removes only this component, leaving the creature
        /// itself untouched; this then unsubscribes from its death and clears the emission value.
        /// </summary>
        private void OnDestroy()
        {
            if (m_character != null)
            {
                m_character.m_onDeath -= OnDeath;

                if (m_character.gameObject != null && MaterialMan.instance != null)
                {
                    // Сбрасываем его кастомные свойства
                    MaterialMan.instance.ResetValue(m_character.gameObject, s_emissionColor);
                }
            }
        }
    }
}
