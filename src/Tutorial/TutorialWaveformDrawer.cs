/*
 * Draws a live waveform of the recording source into a 513 by 125 texture shown on a RawImage.
 * Awake creates the texture and an all-transparent buffer used to clear it. While sampling, each
 * frame reads the source's output samples, one per column, and joins them with thick,
 * gradient-colored lines. When not sampling, or before the microphone has written texWidth
 * samples, a flat center line is drawn instead. The microphone controller turns sampling on and
 * off.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Tutorial
{
    public class TutorialWaveformDrawer : MonoBehaviour
    {
        [SerializeField] private RawImage imageTarget;
        [SerializeField] private Gradient colorGradiant;
        [SerializeField] private TutorialMicrophoneController micController;
        [SerializeField] private AudioSource recordingSource;

        private Texture2D texture;
        private Color[] clearColors;
        private float[] samples;

        private bool isSampling;

        /// <summary>
        /// Integer division: 125 / 2 gives 62.
        /// </summary>
        private int halfHeight => texHeight / 2;

        private const float amplitudeMultiplier = 3;
        private const int lineThickness = 3;
        private const int texWidth = 513;
        private const int texHeight = 125;

        public void StartSampling()
        {
            isSampling = true;
            // One sample per texture column.
            samples = new float[texWidth];
            ClearTexture();
        }

        public void StopSampling()
        {
            isSampling = false;
        }

        private void DrawWaveform()
        {
            int centerY = halfHeight;

            Vector2Int previousPoint = Vector2Int.zero;

            for (int x = 0; x < texWidth; x++)
            {
                float sample = samples[x];
                // The sample is scaled around the center row; a sample of 0.2 gives 62 + (int)(0.2
                // * 3 * 62) = 99, then clamped to 0..124.
                int y = centerY + (int)(sample * amplitudeMultiplier * centerY);
                y = Mathf.Clamp(y, 0, texHeight - 1);

                Vector2Int currentPoint = new Vector2Int(x, y);

                if (x > 0)
                {
                    // The color runs along the gradient from left to right by column position.
                    Color color = colorGradiant.Evaluate(x / (float)texWidth);
                    DrawLine(previousPoint.x, previousPoint.y, currentPoint.x, currentPoint.y, color);
                }

                previousPoint = currentPoint;
            }
        }

        private void DrawStraightLine()
        {
            ClearTexture();
            int centerY = halfHeight;

            for (int x = 0; x < texWidth; x++)
            {
                Vector2Int currentPoint = new Vector2Int(x, centerY);
                Color color = colorGradiant.Evaluate(x / (float)texWidth);
                DrawThickPixel(currentPoint.x, currentPoint.y, color, lineThickness);
            }

            texture.Apply();
        }

        /// <summary>
        /// Integer Bresenham line: err tracks the drift from the ideal line, and each pass steps x,
        /// y or both until the endpoint is reached.
        /// </summary>
        private void DrawLine(int x0, int y0, int x1, int y1, Color color)
        {
            int dx = Mathf.Abs(x1 - x0);
            int dy = Mathf.Abs(y1 - y0);
            int sx = (x0 < x1) ? 1 : -1;
            int sy = (y0 < y1) ? 1 : -1;
            int err = dx - dy;

            while (true)
            {
                DrawThickPixel(x0, y0, color, lineThickness);

                if (x0 == x1 && y0 == y1)
                    break;

                int err2 = err * 2;
                if (err2 > -dy)
                {
                    err -= dy;
                    x0 += sx;
                }
                if (err2 < dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        private void DrawThickPixel(int x, int y, Color color, int thickness)
        {
            // A thickness of 3 gives a half of 1 and so a 3 by 3 block; pixels outside the texture
            // are skipped.
            int halfThickness = thickness / 2;

            for (int dx = -halfThickness; dx <= halfThickness; dx++)
            {
                for (int dy = -halfThickness; dy <= halfThickness; dy++)
                {
                    int ix = x + dx;
                    int iy = y + dy;
                    if (ix >= 0 && ix < texWidth && iy >= 0 && iy < texHeight)
                    {
                        texture.SetPixel(ix, iy, color);
                    }
                }
            }
        }

        private void ClearTexture()
        {
            // Only fills the pixel buffer; the texture shows it after Apply, which the callers
            // run.
            texture.SetPixels(clearColors);
        }

        // Update is called once per frame
        private void Update()
        {
            if(!isSampling)
            {
                // When not sampling, the flat line is redrawn every frame.
                DrawStraightLine();
                return;
            }

            string activeMic = micController.ReturnSelectedMicrophone();
            // Waits until the microphone has written at least texWidth samples before drawing real
            // data.
            int length = Microphone.GetPosition(activeMic) - texWidth;
            if(length < 0)
            {
                DrawStraightLine();
                return;
            }

            // Fills the sample array from channel 0 of the recording source.
            recordingSource.GetOutputData(samples, 0);
            ClearTexture();
            DrawWaveform();
            texture.Apply();
        }

        private void Awake()
        {
            // No mipmaps, and clamp wrapping, so the texture is drawn at its own pixels without
            // repeating at the edges.
            texture = new Texture2D(texWidth, texHeight, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;

            clearColors = new Color[texWidth * texHeight];
            for (int i = 0; i < clearColors.Length; i++)
            {
                clearColors[i] = Color.clear;
            }

            imageTarget.texture = texture;
        }
    }
}
