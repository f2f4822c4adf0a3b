using System;
using UnityEngine;

namespace PingMaker.Core
{
    /// <summary>Процедурные спрайты и текстуры интерфейса, рисуемые в памяти без внешних файлов.</summary>
    public static class ProceduralIcons
    {
        private static Sprite s_whiteMapPing;
        private static Sprite s_lockonCircle;
        private static Sprite s_lockonArrow;
        private static Sprite s_pointerArrow;
        private static Sprite s_playerArrowMarker;
        private static Sprite s_colorPaletteRing;
        private static Sprite s_colorCircle;
        private static Sprite s_checkmark;
        private static Sprite s_laserHaze;
        private static Sprite s_laserPoint;

        private static Texture2D s_vikingWindow;
        private static Texture2D s_vikingBanner;
        private static Texture2D s_vikingButtonNormal;
        private static Texture2D s_vikingButtonHover;
        private static Texture2D s_vikingButtonActive;
        private static Texture2D s_vikingPreviewBox;

        // Метка на карте: сплошной круг
        public static Sprite GetWhiteMapPingSprite()
        {
            return BuildSprite(ref s_whiteMapPing, 64, Color.white, (x, y) => Soft(Len(x, y) - 30f, 1.25f));
        }

        // Тонкое кольцо прицела
        public static Sprite GetLockonCircleSprite()
        {
            return BuildSprite(ref s_lockonCircle, 128, Color.white, (x, y) => Soft(Mathf.Abs(Len(x, y) - 59f) - 3f, 1.25f));
        }

        // Наконечник остриём вниз
        public static Sprite GetLockonArrowSprite()
        {
            return BuildSprite(ref s_lockonArrow, 64, Color.white, (x, y) => Soft(NotchedArrow(x, -y), 1.25f));
        }

        // Треугольник остриём вверх (стрелка за краем экрана)
        public static Sprite GetPointerArrowSprite()
        {
            return BuildSprite(ref s_pointerArrow, 64, Color.white,
                (x, y) => Soft(Tri(x, y, 0f, 28f, -24f, -22f, 24f, -22f), 1.25f));
        }

        // Стрелка направления игрока на карте (остриём вверх)
        public static Sprite GetPlayerArrowMarkerSprite()
        {
            return BuildSprite(ref s_playerArrowMarker, 64, Color.white, (x, y) => Soft(NotchedArrow(x, y), 1.25f));
        }

        // Широкое тёмное полупрозрачное кольцо под палитрой
        public static Sprite GetColorPaletteRingSprite()
        {
            return BuildSprite(ref s_colorPaletteRing, 128, new Color(0.08f, 0.08f, 0.1f, 0.55f),
                (x, y) => Soft(Mathf.Abs(Len(x, y) - 43f) - 19f, 1.25f));
        }

        // Образец цвета: сплошной круг
        public static Sprite GetColorCircleSprite()
        {
            return BuildSprite(ref s_colorCircle, 64, Color.white, (x, y) => Soft(Len(x, y) - 30f, 1.25f));
        }

        // Галочка из двух толстых штрихов: короткого влево-вверх и длинного вправо-вверх
        public static Sprite GetCheckmarkSprite()
        {
            return BuildSprite(ref s_checkmark, 64, Color.white, (x, y) =>
                Soft(Mathf.Min(Segment(x, y, -20f, 2f, -7f, -12f), Segment(x, y, -7f, -12f, 21f, 17f)) - 5f, 1.25f));
        }

        // Мягкий ореол: квадратичное затухание от центра к краю
        public static Sprite GetLaserHazeSprite()
        {
            return BuildSprite(ref s_laserHaze, 128, Color.white, (x, y) =>
            {
                float t = Mathf.Clamp01(1f - Len(x, y) / 62f);
                return t * t;
            });
        }

        // Яркая точка с широким мягким краем
        public static Sprite GetLaserPointSprite()
        {
            return BuildSprite(ref s_laserPoint, 64, Color.white, (x, y) => Soft(Len(x, y) - 18f, 6f));
        }

        // Тёмная панель окна с золотой рамкой (border 14 у вызывающего)
        public static Texture2D GetVikingWindowTexture()
        {
            return BuildPanel(ref s_vikingWindow, 32, 3, new Color(0.11f, 0.09f, 0.07f, 0.96f),
                new Color(0.78f, 0.6f, 0.26f, 1f), 0.35f);
        }

        // Полоса заголовка (border 6)
        public static Texture2D GetVikingBannerTexture()
        {
            return BuildPanel(ref s_vikingBanner, 16, 1, new Color(0.3f, 0.16f, 0.08f, 0.95f),
                new Color(0.7f, 0.52f, 0.22f, 1f), 0.5f);
        }

        // Кнопка: обычная, светлее при наведении, темнее при нажатии; каждая кэшируется отдельно
        public static Texture2D GetVikingButtonTexture(bool hover, bool active)
        {
            Color edge = new Color(0.62f, 0.46f, 0.2f, 1f);
            if (active)
            {
                return BuildPanel(ref s_vikingButtonActive, 24, 2, new Color(0.12f, 0.09f, 0.07f, 1f), edge, -0.3f);
            }
            if (hover)
            {
                return BuildPanel(ref s_vikingButtonHover, 24, 2, new Color(0.34f, 0.26f, 0.16f, 1f), edge, 0.3f);
            }
            return BuildPanel(ref s_vikingButtonNormal, 24, 2, new Color(0.22f, 0.17f, 0.12f, 1f), edge, 0.3f);
        }

        // Утопленная рамка превью: сверху темнее, как углубление (border 6)
        public static Texture2D GetVikingPreviewBoxTexture()
        {
            return BuildPanel(ref s_vikingPreviewBox, 16, 1, new Color(0.06f, 0.05f, 0.045f, 0.92f),
                new Color(0.36f, 0.28f, 0.17f, 1f), -0.6f);
        }

        // coverage gets the pixel centre in pixels from the sprite centre (y up) and returns 0..1.
        // The RGB stays the tint's even where alpha is 0, so bilinear filtering leaves no dark fringe.
        private static Sprite BuildSprite(ref Sprite cache, int size, Color tint, Func<float, float, float> coverage)
        {
            // A destroyed Unity object compares equal to null, so it is rebuilt.
            if (cache != null) return cache;
            var pixels = new Color[size * size];
            float half = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float a = coverage(x + 0.5f - half, y + 0.5f - half);
                    pixels[y * size + x] = new Color(tint.r, tint.g, tint.b, tint.a * a);
                }
            }
            cache = Sprite.Create(NewTexture(size, pixels), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return cache;
        }

        // Снаружи внутрь: тёмный кант в 1 px, рамка шириной frame, заливка с вертикальным
        // градиентом (shade > 0 светлее сверху, shade < 0 темнее сверху — вдавленный вид).
        private static Texture2D BuildPanel(ref Texture2D cache, int size, int frame, Color fill, Color edge, float shade)
        {
            if (cache != null) return cache;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int e = Mathf.Min(Mathf.Min(x, y), Mathf.Min(size - 1 - x, size - 1 - y));
                    Color c;
                    if (e == 0) c = new Color(fill.r * 0.4f, fill.g * 0.4f, fill.b * 0.4f, 1f);
                    else if (e <= frame) c = edge;
                    else
                    {
                        float k = 1f + shade * ((float)y / (size - 1) - 0.5f);
                        c = new Color(fill.r * k, fill.g * k, fill.b * k, fill.a);
                    }
                    pixels[y * size + x] = c;
                }
            }
            cache = NewTexture(size, pixels);
            return cache;
        }

        private static Texture2D NewTexture(int size, Color[] pixels)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        // Signed distance d in pixels (negative inside) to coverage, blended over width pixels.
        private static float Soft(float d, float width)
        {
            return Mathf.Clamp01(0.5f - d / width);
        }

        private static float Len(float x, float y)
        {
            return Mathf.Sqrt(x * x + y * y);
        }

        // Vertices counter-clockwise. The largest of the three side distances is exact near the
        // sides, which is all the soft edge needs.
        private static float Tri(float x, float y, float ax, float ay, float bx, float by, float cx, float cy)
        {
            return Mathf.Max(Side(x, y, ax, ay, bx, by), Mathf.Max(Side(x, y, bx, by, cx, cy), Side(x, y, cx, cy, ax, ay)));
        }

        private static float Side(float x, float y, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax;
            float dy = by - ay;
            return ((x - ax) * dy - (y - ay) * dx) / Len(dx, dy);
        }

        private static float Segment(float x, float y, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax;
            float dy = by - ay;
            float t = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy));
            return Len(x - ax - dx * t, y - ay - dy * t);
        }

        // Наконечник остриём вверх: треугольник минус вырез снизу. Вырез продолжен за углы,
        // чтобы крылья кончались остро.
        private static float NotchedArrow(float x, float y)
        {
            float body = Tri(x, y, 0f, 28f, -22f, -24f, 22f, -24f);
            float notch = Tri(x, y, 0f, -10f, -40f, -35.5f, 40f, -35.5f);
            return Mathf.Max(body, -notch);
        }
    }
}
