// Stand-in for Unity's rendering types (Sprite, Texture, Material, Camera, Canvas, Renderer, GL, Gizmos) (not Unity's code); it draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class RenderTexture : Texture
    {
    }

    /// <summary>Holds its pixels in memory; Apply does nothing since there is no GPU.</summary>
    public class Texture2D : Texture
    {
        static Texture2D _white;
        Color[] _pixels;

        /// <summary>
        /// The mipChain argument is ignored in this stub, which keeps one level of pixels; Unity
        /// builds a mipmap chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color[Math.Max(0, width) * Math.Max(0, height)];
        }

        public TextureFormat format { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    Array.Fill(_white._pixels, Color.white);
                }
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                _pixels[y * width + x] = color;
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < _pixels.Length)
            {
                throw new ArgumentException("SetPixels needs width * height colours.");
            }
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// In this stub textureRect always equals rect; Unity gives the sprite's rect within its
        /// texture, which can differ for packed sprites.
        /// </summary>
        public Rect textureRect => rect;
        /// <summary>In pixels, from the bottom-left of rect.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
            {
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();

        /// <summary>Every name resolves: the stand-in has no shader files to miss.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // An unknown name makes and caches a new shader here, unlike Unity, whose Shader.Find
            // returns null when no shader has that name.
            if (!_byName.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                _byName[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }

        public virtual Bounds bounds
        {
            get
            {
                Transform t = transform;
                return new Bounds(t != null ? t.position : Vector3.zero, Vector3.zero);
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        /// <summary>The sprite's size in world units (pixels / pixelsPerUnit) around the object's position.</summary>
        public override Bounds bounds
        {
            get
            {
                // The box is always centred on the position and ignores the sprite pivot and the
                // transform's rotation and scale; Unity's world bounds follow all of these.
                Bounds b = base.bounds;
                if (sprite != null && sprite.pixelsPerUnit > 0f)
                {
                    b.size = new Vector3(sprite.rect.width / sprite.pixelsPerUnit, sprite.rect.height / sprite.pixelsPerUnit, 0f);
                }
                return b;
            }
        }
    }

    /// <summary>
    /// An orthographic camera looking along +z from its transform's position. Screen points are pixels
    /// of Screen.width x Screen.height; orthographicSize is half the view height in world units.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged "MainCamera", else the first enabled camera, else null.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (!c.isActiveAndEnabled)
                    {
                        continue;
                    }
                    if (c.gameObject.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                    // The fallback to the first enabled untagged camera is this stub's own;
                    // Unity's Camera.main is null when no enabled camera carries the MainCamera
                    // tag.
                    if (first == null)
                    {
                        first = c;
                    }
                }
                return first;
            }
        }

        public float orthographicSize { get; set; } = 5f;

        /// <summary>The viewport rect (0..1).</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public Rect pixelRect
        {
            get
            {
                Rect r = rect;
                return new Rect(r.x * Screen.width, r.y * Screen.height, r.width * Screen.width, r.height * Screen.height);
            }
        }

        Vector3 Position
        {
            get
            {
                Transform t = transform;
                return t != null ? t.position : Vector3.zero;
            }
        }

        float UnitsPerPixel
        {
            get
            {
                float h = pixelRect.height;
                return h > 0f ? 2f * orthographicSize / h : 0f;
            }
        }

        /// <summary>
        /// The mapping is always orthographic and ignores the transform's rotation and scale;
        /// Unity's camera uses a perspective projection unless set orthographic, and applies its
        /// full world transform.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Rect p = pixelRect;
            Vector3 cam = Position;
            float upp = UnitsPerPixel;
            return new Vector3(cam.x + (position.x - p.center.x) * upp, cam.y + (position.y - p.center.y) * upp, cam.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Rect p = pixelRect;
            Vector3 cam = Position;
            float upp = UnitsPerPixel;
            if (upp <= 0f)
            {
                return new Vector3(p.center.x, p.center.y, position.z - cam.z);
            }
            return new Vector3(p.center.x + (position.x - cam.x) / upp, p.center.y + (position.y - cam.y) / upp, position.z - cam.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return ScreenToWorldPoint(new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z));
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            Vector3 s = WorldToScreenPoint(position);
            return new Vector3(p.width != 0f ? (s.x - p.x) / p.width : 0f, p.height != 0f ? (s.y - p.y) / p.height : 0f, s.z);
        }

        public Ray ViewportPointToRay(Vector3 pos) =>
            new Ray(ViewportToWorldPoint(new Vector3(pos.x, pos.y, 0f)), Vector3.forward);
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>True when no ancestor carries a Canvas.</summary>
        public bool isRootCanvas => ParentCanvas() == null;

        /// <summary>The top-most Canvas among this one and its ancestors.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas up = ParentCanvas(); up != null; up = up.ParentCanvas())
                {
                    root = up;
                }
                return root;
            }
        }

        Canvas ParentCanvas()
        {
            Transform t = transform;
            for (Transform p = t != null ? t.parent : null; p != null; p = p.parent)
            {
                Canvas c = p.GetComponent<Canvas>();
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// This does nothing in this stub; Unity rebuilds the layout and geometry of every canvas
        /// that is waiting for an update.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }
    }
}
