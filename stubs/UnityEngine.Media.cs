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
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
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

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB32 = 2,
        RGB24 = 3,
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] m_pixels;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            m_pixels = new Color[width * height];
        }

        // Coordinates outside the texture are clamped or repeated by the wrap mode, as in Unity.
        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = (x % width + width) % width;
                y = (y % height + height) % height;
            }
            else
            {
                x = Math.Clamp(x, 0, width - 1);
                y = Math.Clamp(y, 0, height - 1);
            }
            return y * width + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            m_pixels[Index(x, y)] = color;
        }

        public Color GetPixel(int x, int y)
        {
            return m_pixels[Index(x, y)];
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
        private Vector2 m_pivot;

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        // In pixels within rect, as Unity reports it; Create takes it normalised.
        public Vector2 pivot => new Vector2(m_pivot.x * rect.width, m_pivot.y * rect.height);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect, m_pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font { name = fontname, fontSize = size };
        }
    }
}
