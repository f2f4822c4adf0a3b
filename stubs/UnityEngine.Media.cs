// Stand-in for the Unity engine's audio clips, textures, sprites and fonts (not part of the mod).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] m_data;

        public int samples { get; private set; }
        public int channels { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                m_data = new float[lengthSamples * channels]
            };
        }

        // offsetSamples counts sample frames; data holds interleaved channels, cut at the clip's end.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, m_data, start, Math.Min(data.Length, m_data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public struct PlayRecord
        {
            public AudioClip Clip;
            public Vector3 Position;
            public float Volume;
        }

        public static readonly List<PlayRecord> Played = new List<PlayRecord>();
        public static event Action<PlayRecord> OnPlayed;

        // There is no sound device: a play is only recorded.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var record = new PlayRecord { Clip = clip, Position = position, Volume = volume };
            Played.Add(record);
            OnPlayed?.Invoke(record);
        }
    }

    /// <summary>
    /// Unity also has Point and Trilinear, which this stub lacks.
    /// </summary>
    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] m_pixels;

        /// <summary>
        /// Unlike Unity, this stub ignores format and mipChain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < m_pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }

        // There is no GPU copy to update.
        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Unity builds the sprite from that region of the texture, but this stub ignores every
        /// argument and returns an empty sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite();
        }
    }

    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font { name = fontname };
        }
    }
}
