/*
 * Fits the attached camera's viewport to a 16:9 area centred in the window, with bars above and
 * below or at the sides. It recomputes only when the screen size changes. In builds, it clears the
 * whole screen to black before culling so the area outside the viewport is black.
 */
using UnityEngine;

namespace TordeTec
{
    //<summary>
    //16:9に変形させるためのスクリプト
    //</summary>

    public class CameraResolution : MonoBehaviour
    {
        private int ScreenSizeX;
        private int ScreenSizeY;

        void RescaleCamera()
        {
            // Both cached sizes start at 0, so the first call always computes the rect. Later
            // calls return early until the window size changes.
            if ((Screen.width == ScreenSizeX) && (Screen.height == ScreenSizeY))
            {
                return;
            }

            float targetaspect = 16.0f / 9.0f;
            float windowaspect = (float)Screen.width / (float)Screen.height;
            // A value below 1 means the window is narrower than 16:9. For example, 1280x1024 gives
            // 1.25 / 1.778 ≈ 0.703, so the rect height is 0.703 and y ≈ 0.148.
            float scaleheight = windowaspect / targetaspect;

            Camera camera = GetComponent<Camera> ();

            if (scaleheight < 1.0f)
            {
                Rect rect = camera.rect;

                rect.width = 1.0f;
                rect.height = scaleheight;
                rect.x = 0;
                rect.y = (1.0f - scaleheight) / 2.0f;

                camera.rect = rect;
            }
            else
            {
                // This branch handles windows at least as wide as 16:9. For example, 2560x1080
                // gives scaleheight ≈ 1.333, so the width is 0.75 and x is 0.125.
                float scalewidth = 1.0f / scaleheight;

                Rect rect = camera.rect;

                rect.width = scalewidth;
                rect.height = 1.0f;
                rect.x = (1.0f - scalewidth) / 2.0f;
                rect.y = 0;

                camera.rect = rect;
            }
            //ウィンドウの解像度が変更された場合保存しておく
            ScreenSizeX = Screen.width;
            ScreenSizeY = Screen.height;
        }

        void OnPreCull()
        {
            // This works on Camera.main, not necessarily this camera. It widens that camera's rect
            // to the full screen just long enough for GL.Clear to cover the bars, then restores
            // the rect.
            if (Application.isEditor) return;

            Rect wp = Camera.main.rect;
            Rect nr = new Rect(0, 0, 1, 1);

            Camera.main.rect = nr;
            GL.Clear(true, true, Color.black);   // 全画面をクリア

            Camera.main.rect = wp;
        }

        void Start()
        {
            RescaleCamera();
        }

        void Update()
        {
            // ウィンドウサイズが変更された場合は再計算
            RescaleCamera();
        }
    }
}
