// Stand-in for Unity's UnityEngine.Camera, Screen, Resolution, Cursor and QualitySettings: a fixed 1920x1080 screen and orthographic cameras that map
// world to screen points plainly. Every scene of the game holds a camera tagged MainCamera; Camera.main makes one in the active scene when none is there.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public Rect pixelRect
        {
            get { return new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height); }
        }

        public int pixelHeight { get { return (int)pixelRect.height; } }

        public static Camera main
        {
            get
            {
                foreach (Object o in EngineLoop.FindAll(typeof(Camera), false))
                {
                    var camera = (Camera)o;
                    if (camera.enabled && camera.CompareTag("MainCamera"))
                        return camera;
                }
                var go = new GameObject("Main Camera");
                go.tag = "MainCamera";
                go.transform.position = new Vector3(0f, 0f, -10f);
                return go.AddComponent<Camera>();
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                // Reading main first can create a MainCamera, so this array is never empty here.
                // Unity's allCameras can be empty.
                Camera first = main;
                var cameras = new List<Camera>();
                foreach (Object o in EngineLoop.FindAll(typeof(Camera), false))
                    if (((Camera)o).enabled)
                        cameras.Add((Camera)o);
                return cameras.ToArray();
            }
        }

        public static int allCamerasCount
        {
            get { return allCameras.Length; }
        }

        // World units per pixel, from the orthographic half-height.
        float UnitsPerPixel
        {
            get { return pixelHeight == 0 ? 0f : orthographicSize * 2f / pixelHeight; }
        }

        /// <summary>
        /// This ignores the camera's rotation and its orthographic flag: every camera maps points
        /// as an unrotated orthographic one. Unity applies the rotation, and uses a perspective
        /// projection when orthographic is false.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 offset = position - transform.position;
            Rect pixels = pixelRect;
            float perPixel = UnitsPerPixel;
            return new Vector3(pixels.center.x + offset.x / perPixel, pixels.center.y + offset.y / perPixel, offset.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Rect pixels = pixelRect;
            float perPixel = UnitsPerPixel;
            Vector3 camera = transform.position;
            return new Vector3(camera.x + (position.x - pixels.center.x) * perPixel, camera.y + (position.y - pixels.center.y) * perPixel, camera.z + position.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 screen = WorldToScreenPoint(position);
            Rect pixels = pixelRect;
            return new Vector3((screen.x - pixels.x) / pixels.width, (screen.y - pixels.y) / pixels.height, screen.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Rect pixels = pixelRect;
            return ScreenToWorldPoint(new Vector3(pixels.x + position.x * pixels.width, pixels.y + position.y * pixels.height, position.z));
        }

    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString()
        {
            return width + " x " + height + " @ " + refreshRate + "Hz";
        }
    }

    public static class Screen
    {
        static int engineWidth = 1920;
        static int engineHeight = 1080;

        public static int width { get { return engineWidth; } }
        public static int height { get { return engineHeight; } }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static bool fullScreen
        {
            get { return fullScreenMode != FullScreenMode.Windowed; }
            set { fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        }

        /// <summary>
        /// This is always 1920x1080 at 60Hz, even after SetResolution, where Unity reports the
        /// display's current mode.
        /// </summary>
        public static Resolution currentResolution
        {
            get { return new Resolution { width = 1920, height = 1080, refreshRate = 60 }; }
        }

        /// <summary>
        /// This is a fixed list, where Unity lists the modes that the display supports.
        /// </summary>
        public static Resolution[] resolutions
        {
            get
            {
                return new[]
                {
                    new Resolution { width = 1280, height = 720, refreshRate = 60 },
                    new Resolution { width = 1600, height = 900, refreshRate = 60 },
                    new Resolution { width = 1920, height = 1080, refreshRate = 60 }
                };
            }
        }

        /// <summary>
        /// The change takes effect at once, so Screen.width and Screen.height change on this call.
        /// Unity applies a new resolution only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            engineWidth = width;
            engineHeight = height;
            fullScreenMode = fullscreenMode;
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        // A new start's screen (EngineLoop.Clear).
        internal static void Reset()
        {
            SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;

        /// <summary>
        /// This does nothing, where Unity sets the cursor image.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int masterTextureLimit { get; set; }

        // A new start's quality settings (EngineLoop.Clear).
        internal static void Reset()
        {
            vSyncCount = 1;
            masterTextureLimit = 0;
        }
    }
}
