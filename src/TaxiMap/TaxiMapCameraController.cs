namespace TaxiMap
{
    using UnityEngine;
    using UnityEngine.InputSystem;

    /// <summary>
    /// Allows the camera to pan and zoom on the Taxi Map. Ensures the Taxi Map
    /// is not too zoomed out, and that the focus point of the map always remains on
    /// the user's aircraft.
    /// </summary>
    public class TaxiMapCameraController : MonoBehaviour
    {
        [SerializeField] 
        private Camera targetCamera;
        [SerializeField] 
        private VoidEvent onZoomIn;
        [SerializeField] 
        private VoidEvent onZoomOut;
        [SerializeField] 
        private VoidEvent onCenterMap;
        [SerializeField]
        private VoidEvent onUncenterMap;
        [SerializeField] 
        private BoolValue isTaxiMapActive;
        [SerializeField] 
        private BoolValue isTaxiMapClicked;
        [SerializeField] 
        private FloatValue taxiMapZoomValueNormalized;
        [SerializeField] 
        private TaxiMapRegistrationEvent onRegisterTaxiMap;
        [SerializeField] 
        private GameObject backgroundQuad;

        /// <summary>
        /// Also used as the camera's fixed height when panning and recentering.
        /// </summary>
        private const float cameraBoundsLower = 10f; // Orthographic camera units, not meters.
        private const float cameraBoundsUpper = 100f;
        private const float zoomSpeed = 5f; // How fast the camera is lerping between 
                                            // its current and target zoom amount.
        private const float zoomPerTick = 10f; // Amount of zoom per single zoom in or out.
        /// <summary>
        /// Drag delta is divided by a damper lerped from 1.5 when fully zoomed in to 1 when fully
        /// zoomed out, so panning covers more ground at wider zoom.
        /// </summary>
        private float scrollDamperLower = 1.5f;
        private float scrollDamperUpper = 1f;
        private float centerCameraSpeed = 5f;
        private float cameraZoom; // Real camera zoom level.
        private float cameraZoomTarget; // Target the camera zoom is lerping to.
        private float zoomScalar; // Normalised value (0 -> 1) mapped to a range as a fraction of [cameraBoundsLower, cameraBoundsUpper]

        private bool wasCenteringCamera; // True if the map was recentered on the user's aircraft.
        private bool centeringCamera; // True if the map is currently centering on the user's aircraft.

        private bool isScrolling;
        private Vector3 cameraTargetPos;
        private Vector2 cursorPositionBeforeLock;

        /// <summary>
        /// Handle the UI's ZoomIn event.
        /// </summary>
        private void OnZoomIn()
        {
            if (!isTaxiMapActive.Value) return;

            // Zoom in shrinks the orthographic size, so the result is clamped at the lower bound;
            // example: target 15 becomes 10, not 5.
            cameraZoomTarget = Mathf.Max(cameraBoundsLower, cameraZoomTarget - zoomPerTick);
        }

        /// <summary>
        /// Handle the UI's ZoomOut event.
        /// </summary>
        private void OnZoomOut()
        {
            if (!isTaxiMapActive.Value) return;

            cameraZoomTarget = Mathf.Min(cameraBoundsUpper, cameraZoomTarget + zoomPerTick);
        }

        // Lerps the camera zoom towards its target and publishes the normalized zoom.
        private void MouseZooming()
        {
            // Only the upper bound is reapplied each frame; the lower bound is held by OnZoomIn.
            cameraZoomTarget = Mathf.Min(cameraZoomTarget, cameraBoundsUpper);

            // Frame-rate independent smoothing on unscaled time, so zooming still works while the
            // game is paused.
            cameraZoom = Mathf.Lerp(cameraZoom, cameraZoomTarget, Time.unscaledDeltaTime * zoomSpeed);
            targetCamera.orthographicSize = cameraZoom;
            // Example: a zoom of 55 gives (55 - 10) / 90 = 0.5.
            zoomScalar = Mathf.InverseLerp(cameraBoundsLower, cameraBoundsUpper, cameraZoom);
            taxiMapZoomValueNormalized.SetValue(zoomScalar);
        }

        // Pans the camera while the user drags on the Taxi Map.
        private void MouseScrolling()
        {
            bool pressedDown = isTaxiMapClicked.Value;
            Vector2 delta = Mouse.current.delta.ReadValue();
            float scrollDamper = Mathf.Lerp(scrollDamperLower, scrollDamperUpper, zoomScalar);

            if (!isScrolling && pressedDown)
            {
                // Dragging cancels any recentering and tells listeners the map is no longer
                // centered, but only once per center request.
                if (wasCenteringCamera)
                {
                    wasCenteringCamera = false;
                    onUncenterMap.Invoke();
                }

                // Just pressed down over the Taxi Map.
                centeringCamera = false;
                isScrolling = true;
                // The cursor position is saved before locking because a locked cursor is moved to
                // the screen centre.
                cursorPositionBeforeLock = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
            else if (isScrolling && pressedDown)
            {
                // User is still panning the camera. Adjust the target position.
                Vector2 scrollDelta = delta / scrollDamper;
                // Screen X and Y map onto world X and Z, since the camera looks straight down.
                Vector3 offset = new Vector3(scrollDelta.x, 0, scrollDelta.y);
                // Subtracting makes the map follow the drag direction.
                Vector3 adjustedCameraPos = transform.position - offset;

                cameraTargetPos = new Vector3(adjustedCameraPos.x, cameraBoundsLower, adjustedCameraPos.z);
            }
            else if (isScrolling && !pressedDown)
            {
                // User finished changing the camera position.
                isScrolling = false;
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.SetCursor(null, cursorPositionBeforeLock, CursorMode.Auto);
            }

            // Update the camera's position with the target.
            transform.position = Vector3.Lerp(transform.position, cameraTargetPos, Time.unscaledDeltaTime * centerCameraSpeed);
        }

        private void OnCenterMap()
        {
            centeringCamera = true;
            wasCenteringCamera = true;
        }

        // Scales the background quad to align with our taxi map.
        private void QuadScaling()
        {
            // Half of the height of our camera view
            float halfHeight = targetCamera.orthographicSize;

            // Half of the width of our camera view
            float halfWidth = halfHeight * targetCamera.aspect;

            // The orthographic size is half the view height, so doubling both halves makes the
            // quad fill the view exactly.
            backgroundQuad.transform.localScale = new Vector3(halfWidth * 2, halfHeight * 2, 1f);
            backgroundQuad.transform.localPosition = new Vector3(0f, 0f, 20f);
        }

        private void Update()
        {
            if (!isTaxiMapActive.Value) return;

            // Scrolling runs before the centering block, so a drag in the same frame clears
            // centeringCamera before it can override the target.
            MouseScrolling();
            MouseZooming();
            QuadScaling();

            // Centering the map around the user's aircraft.
            if (centeringCamera)
            {
                // The aircraft is at the world origin of the map, so centering always aims at (0,
                // height, 0).
                Vector3 adjustedCameraPos = new Vector3(0, cameraBoundsLower, 0);
                cameraTargetPos = adjustedCameraPos;

                // Centering stops once within 0.5 units so a later drag is not overwritten every
                // frame.
                if (Vector3.Distance(transform.position, adjustedCameraPos) < 0.5f)
                {
                    centeringCamera = false;
                }
            }
        }

        private void Start()
        {
            cameraZoom = cameraBoundsLower;
            cameraZoomTarget = cameraZoom;
            cameraTargetPos = new Vector3(0, cameraBoundsLower, 0);
            // This publishes the raw zoom (10) rather than the normalized 0 until the first
            // MouseZooming call overwrites it.
            taxiMapZoomValueNormalized.SetValue(cameraZoom);
            onRegisterTaxiMap.Invoke(targetCamera);
        }

        private void OnEnable()
        {
            // Subscriptions are paired with OnDisable so a disabled map does not react to zoom or
            // center events.
            onZoomIn.OnEvent += OnZoomIn;
            onZoomOut.OnEvent += OnZoomOut;
            onCenterMap.OnEvent += OnCenterMap;
        }

        private void OnDisable()
        {
            onZoomIn.OnEvent -= OnZoomIn;
            onZoomOut.OnEvent -= OnZoomOut;
            onCenterMap.OnEvent -= OnCenterMap;
        }
    }
}
