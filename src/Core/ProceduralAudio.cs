/*
 * Synthesizes short mono notification sounds in memory as decaying sine tones and plays them as
 * one-shot clips. GetClip builds a preset's clip once through one of four generators and keeps it
 * in a static dictionary keyed by preset index. PlayPing and PlayPreview both go through
 * PlayDirect, which fetches the clip and plays it. Preset 4 is silence: it yields a null clip, and
 * both play methods return early for it. Only PlayPing is throttled, through a shared timestamp.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PingMaker.Core
{
    /// <summary>Синтез мягких короткозвучных мелодий (пресетов) в памяти без внешних файлов.</summary>
    public static class ProceduralAudio
    {
        public const int PresetCount = 5;
        private static float s_lastPlayTime = 0f;
        /// <summary>
        /// Any index other than 4 gets a clip. Unknown indices fall back to Soft Click but are
        /// cached under their own key, so each one holds a separate copy.
        /// </summary>
        private static readonly Dictionary<int, AudioClip> s_clipCache = new Dictionary<int, AudioClip>();

        public static string GetPresetName(int presetIndex)
        {
            switch (presetIndex)
            {
                case 0: return "Мягкий щелчок (Soft Click)";
                case 1: return "Кристальный звон (Classic Chime)";
                case 2: return "Рог викингов (Nordic Horn)";
                case 3: return "Деревянный стук (Wood Knock)";
                case 4: return "Без звука (Mute)";
                default: return "По умолчанию";
            }
        }

        public static AudioClip GetClip(int presetIndex)
        {
            if (presetIndex == 4) return null;
            // The `cached != null` check uses Unity's object equality, so a destroyed clip counts
            // as missing and is generated again.
            if (s_clipCache.TryGetValue(presetIndex, out AudioClip cached) && cached != null) return cached;

            AudioClip clip;
            switch (presetIndex)
            {
                case 0: clip = GenerateSoftClick(); break;
                case 1: clip = GenerateClassicChime(); break;
                case 2: clip = GenerateNordicHorn(); break;
                case 3: clip = GenerateWoodKnock(); break;
                default: clip = GenerateSoftClick(); break;
            }
            s_clipCache[presetIndex] = clip;
            return clip;
        }

        public static void PlayPing(int presetIndex, float volume, Vector3? worldPos = null)
        {
            // Muted or near-zero calls return before the timestamp is touched, so they never block
            // a following ping.
            if (presetIndex == 4 || volume <= 0.01f) return;
            // Unscaled time keeps the 0.09 s window working while the time scale is 0. For
            // example, a call at 1.00 s plays and a call at 1.05 s is dropped. Dropped calls don't
            // move the timestamp, so a call at 1.10 s plays.
            if (Time.unscaledTime - s_lastPlayTime < 0.09f) return;
            s_lastPlayTime = Time.unscaledTime;
            PlayDirect(presetIndex, volume, worldPos);
        }

        /// <summary>
        /// Bypasses the throttle and leaves the shared timestamp unchanged, so previews never delay
        /// or suppress pings.
        /// </summary>
        public static void PlayPreview(int presetIndex, float volume)
        {
            if (presetIndex == 4 || volume <= 0.01f) return;
            PlayDirect(presetIndex, volume, null);
        }

        private static void PlayDirect(int presetIndex, float volume, Vector3? worldPos)
        {
            try
            {
                AudioClip clip = GetClip(presetIndex);
                if (clip == null) return;
                Camera cam = Utils.GetMainCamera();
                // The main camera's position wins. worldPos matters only when no main camera
                // exists, and it falls back to the origin when it is null.
                Vector3 pos = cam != null ? cam.transform.position : (worldPos ?? Vector3.zero);
                // The volume is clamped to 0..1 before it is passed to PlayClipAtPoint.
                AudioSource.PlayClipAtPoint(clip, pos, Mathf.Clamp01(volume));
            }
            catch { }
        }

        // Пресет 0: Мягкий щелчок
        private static AudioClip GenerateSoftClick()
        {
            int sampleRate = 44100;
            // 44100 × 0.048 truncates to 2116 samples.
            int lengthSamples = (int)(sampleRate * 0.048f);
            float[] data = new float[lengthSamples];
            for (int i = 0; i < lengthSamples; i++)
            {
                float t = (float)i / sampleRate;
                float t01 = t / 0.048f;
                // The attack ramps linearly to full level over 2.5 ms. The exponential decay
                // leaves about e^-9 ≈ 0.0001 at the last sample.
                float attack = Mathf.Clamp01(t / 0.0025f);
                float decay = Mathf.Exp(-t01 * 9.0f);
                float env = attack * decay;
                // The pitch glides from 430 Hz to 260 Hz along t01², so it drops slowly at first.
                // At the midpoint it is 430 − 170 × 0.25 = 387.5 Hz.
                float freq = Mathf.Lerp(430f, 260f, t01 * t01);
                float wave1 = Mathf.Sin(2f * Mathf.PI * freq * t);
                float wave2 = Mathf.Sin(2f * Mathf.PI * (freq * 1.5f) * t) * 0.25f;
                // The peak is at most (0.75 + 0.25) × 0.85 = 0.85.
                data[i] = (wave1 * 0.75f + wave2) * env * 0.85f;
            }
            // The clip is one channel at 44100 Hz and not streamed. It is filled from sample
            // offset 0.
            var clip = AudioClip.Create("PingMaker_SoftClick", lengthSamples, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Пресет 1: Классический колокольчик
        private static AudioClip GenerateClassicChime()
        {
            int sampleRate = 44100;
            int lengthSamples = (int)(sampleRate * 0.12f);
            float[] data = new float[lengthSamples];
            for (int i = 0; i < lengthSamples; i++)
            {
                float t = (float)i / sampleRate;
                float attack = Mathf.Clamp01(t / 0.003f);
                // This decay runs on absolute seconds rather than t01. At the 0.12 s end (5292
                // samples) the level is about e^-2.64 ≈ 0.07.
                float decay = Mathf.Exp(-t * 22.0f);
                float env = attack * decay;
                float wave1 = Mathf.Sin(2f * Mathf.PI * 987.767f * t) * 0.6f;
                float wave2 = Mathf.Sin(2f * Mathf.PI * 1318.5f * t) * 0.4f;
                // Two partials at 987.767 Hz and 1318.5 Hz, weighted 0.6 and 0.4, give a peak of
                // at most 0.75.
                data[i] = (wave1 + wave2) * env * 0.75f;
            }
            var clip = AudioClip.Create("PingMaker_ClassicChime", lengthSamples, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Пресет 2: Рог викингов (Nordic Horn)
        private static AudioClip GenerateNordicHorn()
        {
            int sampleRate = 44100;
            int lengthSamples = (int)(sampleRate * 0.22f);
            float[] data = new float[lengthSamples];
            for (int i = 0; i < lengthSamples; i++)
            {
                float t = (float)i / sampleRate;
                float t01 = t / 0.22f;
                // An 18 ms attack gives the 0.22 s tone (9702 samples) a softer onset than the
                // other presets.
                float attack = Mathf.Clamp01(t / 0.018f);
                float decay = Mathf.Exp(-t01 * 4.5f);
                float env = attack * decay;
                // Partials at 1×, 2× and 3× of 164.8 Hz, weighted 0.55, 0.30 and 0.15, give a peak
                // of at most 0.9.
                float w1 = Mathf.Sin(2f * Mathf.PI * 164.8f * t) * 0.55f;
                float w2 = Mathf.Sin(2f * Mathf.PI * 329.6f * t) * 0.30f;
                float w3 = Mathf.Sin(2f * Mathf.PI * 494.4f * t) * 0.15f;
                data[i] = (w1 + w2 + w3) * env * 0.9f;
            }
            var clip = AudioClip.Create("PingMaker_NordicHorn", lengthSamples, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Пресет 3: Деревянный стук
        private static AudioClip GenerateWoodKnock()
        {
            int sampleRate = 44100;
            int lengthSamples = (int)(sampleRate * 0.065f);
            float[] data = new float[lengthSamples];
            for (int i = 0; i < lengthSamples; i++)
            {
                float t = (float)i / sampleRate;
                float t01 = t / 0.065f;
                float attack = Mathf.Clamp01(t / 0.002f);
                float decay = Mathf.Exp(-t01 * 16.0f);
                float env = attack * decay;
                // The pitch falls linearly from 260 Hz to 130 Hz over 2866 samples. A partial at
                // half that frequency adds low body.
                float freq = Mathf.Lerp(260f, 130f, t01);
                float wave1 = Mathf.Sin(2f * Mathf.PI * freq * t);
                float wave2 = Mathf.Sin(2f * Mathf.PI * (freq * 0.5f) * t) * 0.4f;
                data[i] = (wave1 * 0.7f + wave2) * env * 0.95f;
            }
            var clip = AudioClip.Create("PingMaker_WoodKnock", lengthSamples, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
