/*
 * Central camera controller. Every frame it lets hotkeys switch between the normal, free and
 * follow camera modes, samples input into a pooled InputData, and passes that data to the current
 * mode. It then sets shadow bias and shadow distance from the zoom level. It keeps the active
 * CameraItem in a static field, so the static accessors and other classes can reach the current
 * camera. On a switch it writes the old camera's transform into its entity and applies the new
 * camera's entity, and the same entities are used to save and load the camera.
 */
using System;
using System.Collections;
using Classes.Core.Input.Binding;
using DrateLix;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

public class SHCamera : MonoBehaviour, ISaveData, ICamera
{
    /// <summary>
    /// Raised by Activate after the new camera's entity has been applied.
    /// </summary>
    public Action<Camera> ActiveCameraHasChanged;

    [Header("Camera modes")]
    [SerializeField] private NormalCameraMode m_normalMode = null;
    [SerializeField] private FreeCameraMode m_freeCamera = null;
    [SerializeField] private FollowCameraMode m_followCamera = null;

    [Header("Roof hiding")]
    [SerializeField] private float m_roofHidingDistance = 80;

    /// <summary>
    /// NewGame reads the starting local position, scale and rotation from this transform.
    /// </summary>
    [SerializeField] private Transform m_newGameTransform = null;

    [Header("Shadows")]
    [SerializeField] private Light m_mainLightSource = null;
    [SerializeField] private float m_shadowBiasForMaxHeight = 1.2f;
    [SerializeField] private float m_shadowBiasForMinHeight = 0.7f;
    [SerializeField] private float m_shadowDrawDistanceForMinHeight = 100f;
    [SerializeField] private float m_shadowDrawDistanceForMaxHeight = 1050f;
    /// <summary>
    /// Multiplies both ends of the shadow draw distance. With the defaults, the distance ranges
    /// from 400 at minimum height to 4200 at maximum height.
    /// </summary>
    [SerializeField] private float m_shadowDrawDistanceQuality = 4f;

    /// <summary>
    /// Last frame's sample, used for the mouse delta and released back to the cache once a newer
    /// sample exists.
    /// </summary>
    private InputData m_previousInput;
    private ICameraMode m_currentCameraMode;

    private IInput m_inputManager;
    private bool m_ignoreWorldBounds = true;
    /// <summary>
    /// Static so the static active and activeItem accessors work. active reads its camera without a
    /// null check, so it needs Awake or ApplyEntity to have set this field.
    /// </summary>
    private static CameraItem m_activeCameraItem;


    public static CameraItem activeItem { get { return m_activeCameraItem; } }
    public static Camera active { get { return m_activeCameraItem.camera; } }
    public Camera activeCamera { get { return active; } }
    public bool ignoreWorldBounds
    {
        get { return m_ignoreWorldBounds; }
        // Each assignment fetches the terrain shapes again. true restricts the normal mode to the
        // cutout shape, and false restricts it to the default-layer shape.
        set
        {
            m_ignoreWorldBounds = value;
            TerrainManager terrainManager = DependencyResolver.Get<TerrainManager>(true);
            Shape shape = terrainManager.GetShape(ShapeLayer.Default, false);
            if (m_ignoreWorldBounds)
            {
                shape = terrainManager.GetCutoutShape();
            }
            m_normalMode.SetCameraRestriction(shape);
        }
    }

    public void Activate(CameraItem cameraItem)
    {
        // The outgoing camera's transform is stored in its entity first, so activating it later
        // restores where it was left.
        ApplyChangesToEntity();
        m_activeCameraItem = cameraItem;
        m_activeCameraItem.camera.enabled = false;
        m_activeCameraItem.camera.enabled = true;
        // Places the new camera from its entity and tells the current mode to drive it before
        // listeners hear of the change.
        ApplyEntity(cameraItem.entity);
        ActiveCameraHasChanged?.Invoke(cameraItem.camera);
    }

    /// <summary>
    /// Contract for camera modes. SetMode calls StartMode with the active camera and a done
    /// callback that returns to normal mode, and calls StopMode before another mode starts.
    /// UpdateInput runs once per SHCamera Update, and CameraChanged runs when an entity is applied
    /// to the active camera.
    /// </summary>
    public interface ICameraMode
    {
        void StartMode(UnityEngine.Camera camera, Action done);
        void UpdateInput(SHCamera.InputData state);
        void CameraChanged(Camera camera);
        void StopMode();
    }

    /// <summary>
    /// Data class that holds relevant input data for the camera modules.
    /// </summary>
    public class InputData
    {
        /// <summary>
        /// Each action is a separate bit, so any number of them can be combined in one sample.
        /// NoInput, being 0, means no action.
        /// </summary>
        public enum State
        {
            NoInput = 0,

            Esc = 1 << 0,

            Right = 1 << 1,
            Left = 1 << 2,
            Forward = 1 << 3,
            Backward = 1 << 4,

            AltMode = 1 << 5,

            RotateRight = 1 << 6,
            RotateLeft = 1 << 7,
            RotateUp = 1 << 8,
            RotateDown = 1 << 9,

            ZoomIn = 1 << 10,
            ZoomOut = 1 << 11
        }

        public enum MouseButtons
        {
            None = 0,
            Down = 1 << 0,
            Pressed = 1 << 1,
            /// <summary>
            /// Up is both bits together, so a release frame also sets Pressed. For example, Up is
            /// 3, 3 and Pressed is not 0, so GetMouseButton reports true on that frame.
            /// </summary>
            Up = Down | Pressed
        }

        /// <summary>
        /// Bitmask of State flags sampled in Setup.
        /// </summary>
        private int m_state;
        private Vector2 m_mousePosition;
        private float m_scrollWheel = 0;

        private MouseButtons[] m_mouseButtons;

        // derived properties.
        private Vector2 m_deltaMousePosition;
        private bool m_hasInput = false;

        internal Vector2 mousePosition { get { return m_mousePosition; } }
        internal float scrollWheel { get { return m_scrollWheel; } }

        // static cache

        private static InputData[] m_cache = new InputData[2];

        /// <summary>
        /// Utility function to get  an <see cref="InputData"/> instance.
        /// </summary>
        /// <param name="inputManager"></param>
        /// <param name="previous"></param>
        /// <returns>A clean instance of <see cref="InputData"/></returns>
        public static InputData CreateInputState(IInput inputManager, InputData previous = null)
        {
            InputData newState;

            // With Update creating before releasing, two instances alternate. Frame 1 builds A;
            // frame 2 builds B while A goes to the cache; frame 3 reuses A with B as previous.
            if (m_cache[0] == null)
            {
                newState = new InputData(inputManager, previous);
            }
            else
            {
                newState = m_cache[0];
                newState.Setup(inputManager, previous);

                // The slot is emptied so the same instance cannot be handed out twice before it is
                // released again.
                m_cache[0] = null;
            }

            return newState;
        }

        private InputData(IInput inputManager, InputData previous)
        {
            // Holds one entry per button index 0 to 2, matching the loop in Setup.
            m_mouseButtons = new MouseButtons[3];
            Setup(inputManager, previous);
        }

        private void Setup(IInput inputManager, InputData previous)
        {
            m_state = (int)State.NoInput;
            m_hasInput = false;
            m_scrollWheel = 0;
            m_deltaMousePosition = Vector2.zero;
            Array.Clear(m_mouseButtons, 0, m_mouseButtons.Length);

            // With input disabled, keys, mouse buttons, scroll, delta and hasInput stay cleared.
            // Only the position keeps what this instance last held.
            if (!inputManager.isEnabled)
            {
                return;
            }

            // Each key ORs in its own bit, or 0 when the key is not held.
            m_state |= inputManager.GetKey(KeyActions.ESC) ? (int)State.Esc : (int)State.NoInput;

            //Left and right movement
            m_state |= inputManager.GetKey(KeyActions.CameraMoveLeft) ? (int)State.Left : (int)State.NoInput;
            // The move-down and move-up bindings map to Backward and Forward, which drive motion
            // along the ground in FreeCameraMode.
            m_state |= inputManager.GetKey(KeyActions.CameraMoveDown) ? (int)State.Backward : (int)State.NoInput;
            m_state |= inputManager.GetKey(KeyActions.CameraMoveRight) ? (int)State.Right : (int)State.NoInput;
            m_state |= inputManager.GetKey(KeyActions.CameraMoveUp) ? (int)State.Forward : (int)State.NoInput;

            //Rotation
            m_state |= inputManager.GetKey(KeyActions.CameraRotateLeft) ? (int)State.RotateLeft : (int)State.NoInput;
            m_state |= inputManager.GetKey(KeyActions.CameraRotateRight) ? (int)State.RotateRight : (int)State.NoInput;

            m_state |= inputManager.GetKey(KeyActions.CameraRotateUp) ? (int)State.RotateUp : (int)State.NoInput;
            m_state |= inputManager.GetKey(KeyActions.CameraRotateDown) ? (int)State.RotateDown : (int)State.NoInput;

            //Zoom in and out
            m_state |= inputManager.GetKey(KeyActions.CameraZoomIn) ? (int)State.ZoomIn : (int)State.NoInput;
            m_state |= inputManager.GetKey(KeyActions.CameraZoomOut) ? (int)State.ZoomOut : (int)State.NoInput;

            // Move double speed
            m_state |= inputManager.GetKey(KeyActions.CameraAcceleration) ? (int)State.AltMode : (int)State.NoInput;

            // Only keys count at this point. Mouse buttons are added below, and scroll and mouse
            // movement never set hasInput.
            m_hasInput = m_state != (int)State.NoInput;

            for (int i = 0; i < 3; i++)
            {
                m_mouseButtons[i] = MouseButtons.None;
                m_mouseButtons[i] |= inputManager.GetMouseButton(i) ? MouseButtons.Pressed : MouseButtons.None;
                m_mouseButtons[i] |= inputManager.GetMouseButtonDown(i) ? MouseButtons.Down : MouseButtons.None;
                m_mouseButtons[i] |= inputManager.GetMouseButtonUp(i) ? MouseButtons.Up : MouseButtons.None;

                m_hasInput |= m_mouseButtons[i] != MouseButtons.None;
            }

            m_scrollWheel = inputManager.ScrollWheel;

            m_mousePosition = inputManager.mousePosition;

            // For example, a previous position of (100, 200) and a current one of (110, 195) give
            // a delta of (10, -5). A null previous gives zero.
            m_deltaMousePosition = previous != null ? m_mousePosition - previous.mousePosition : Vector2.zero;
        }

        /// <summary>
        /// Releases this instance into a secondary cache.
        /// </summary>
        public void Release()
        {
            // This overwrites slot 0, dropping any instance already cached there. After release,
            // the next CreateInputState may reset this instance, so it must not be read again.
            m_cache[0] = this;
        }

        /// <summary>
        /// Returns whether a given input was performed during sample.
        /// </summary>
        /// <param name="input">Input to check for.</param>
        /// <returns><c>true</c> if <paramref name="input"/> was performed, otherwise <c>false</c>.</returns>
        public bool InputWasPerformed(State input)
        {
            // True when any bit of input is set, so a combined value passes if any one of its
            // actions was sampled.
            return (m_state & (int)input) != (int)State.NoInput;
        }

        /// <summary>
        /// Returns whether a given mouse button is down.
        /// </summary>
        /// <param name="buttonNumber">The button number to check.</param>
        /// <returns><c>true</c> if button <paramref name="buttonNumber"/> is down, <c>false</c> otherwise.</returns>
        public bool GetMouseButton(int buttonNumber)
        {
            // buttonNumber must be 0 to 2, or the array index throws.
            return (m_mouseButtons[buttonNumber] & MouseButtons.Pressed) != MouseButtons.None;
        }

        /// <summary>
        /// Is any SHCamera input present in this state instance?
        /// </summary>
        public bool hasInput { get { return m_hasInput; } }

        /// <summary>
        /// Difference in mouse pixel position of this state from provided previous state, measured in pixels.
        /// </summary>
        public Vector2 deltaMousePosition { get { return m_deltaMousePosition; } }
        public Vector2 mouseVector
        {
            get
            {
                // Read from Unity's Input axes when the property is called, not from inputManager
                // at sampling time, so it is not cleared when the input manager is disabled.
                return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
            }
        }
    }

    public static SHCamera instance;
    public UnityEngine.Camera main { get { return activeCamera; } }
    /// <summary>
    /// These are forwarded to the normal mode even while another mode is active.
    /// </summary>
    public float currentZoomScalarValue { get { return m_normalMode.currentZoomScalarValue; } }
    public float maxZoomDistance { get { return m_normalMode.maxZoomDistance; } }
    public float minZoomDistance { get { return m_normalMode.minZoomDistance; } }

    private void Awake()
    {
        instance = this;
        DependencyResolver.Add<SHCamera>(this);
        // Requires the main camera to carry a CameraItem; otherwise the active item stays null
        // until ApplyEntity looks again.
        m_activeCameraItem = Camera.main.GetComponent<CameraItem>();
    }

    private void Start()
    {
        // Update relies on this, as it uses the input manager without a check.
        m_inputManager = DependencyResolver.Get<InputsManager>(true).gameInput;
    }

    private void Update()
    {
        if (m_currentCameraMode == null)
        {
            // The first Update starts the normal mode, so a mode is always set before UpdateInput
            // is called below.
            SetMode(m_normalMode);
        }

        // Only one of these hotkeys is handled per frame, and the free-camera toggle takes
        // precedence.
        if (m_inputManager.GetKeyDown(KeyActions.FreeCameraMode))
        {
            // When the current mode is not the free camera, the cast gives null or another
            // instance, so the mode switches to free; otherwise it switches back to normal.
            if (m_currentCameraMode as FreeCameraMode != m_freeCamera)
            {
                ScreenNotifications.Add("Free camera mode activated. Press <color=#00f090>" + KeyBinder.GetFirstKeyCode(KeyActions.FreeCameraMode) + "</color> to change camera mode");
                SetMode(m_freeCamera);
            }
            else
            {
                ScreenNotifications.Add("Normal camera mode activated. Press <color=#00f090>" + KeyBinder.GetFirstKeyCode(KeyActions.FreeCameraMode) + "</color> to change camera mode");
                SetMode(m_normalMode);
            }
        }
        else if (m_inputManager.GetKeyDown(KeyActions.ChangeHudVisibility))
        {
            ScreenNotifications.Add("Press <color=#00f090>" + KeyBinder.GetFirstKeyCode(KeyActions.ChangeHudVisibility) + "</color> to change the HUD visibility");
            DependencyResolver.Get<UIController>(true).SwitchHUDVisibility();
        }
        else if (m_inputManager.GetKeyDown(KeyActions.ESC))
        {
            // The mode switch happens before sampling, so the new mode receives this frame's
            // input, including the Esc bit.
            SetMode(m_normalMode);
            DependencyResolver.Get<UIController>(true).SwitchHUDVisibility(true);
        }

        // extract input
        InputData inputState = InputData.CreateInputState(m_inputManager, m_previousInput);

        // release old state
        m_previousInput?.Release();
        m_previousInput = inputState;

        // perform
        m_currentCameraMode.UpdateInput(inputState);

        // For example, a zoom of 0.5 with the defaults gives a bias of 0.95 and a shadow distance
        // of 2300.
        float moddedCurrentZoom = Mathf.Clamp01(currentZoomScalarValue * 1);
        m_mainLightSource.shadowBias = Mathf.Lerp(m_shadowBiasForMinHeight, m_shadowBiasForMaxHeight, moddedCurrentZoom);
        QualitySettings.shadowDistance = Mathf.Lerp(m_shadowDrawDistanceForMinHeight * m_shadowDrawDistanceQuality, m_shadowDrawDistanceForMaxHeight * m_shadowDrawDistanceQuality, moddedCurrentZoom);

        HandleTerminalRoofHiding();
    }

    private void HandleTerminalRoofHiding()
    {
        if (transform.position.z <= m_roofHidingDistance)
        {
            Vector3 point = m_activeCameraItem.transform.forward;
            Ray ray = new Ray(m_activeCameraItem.transform.position, point);
            Plane plane = new Plane(Vector3.up, Vector3.zero);
            float rayDistance;
            plane.Raycast(ray, out rayDistance);
        }
    }

    public void GoTo(Vector3 position)
    {
        // The work is deferred to a coroutine.
        StartCoroutine(GotoC(position));
    }

    private IEnumerator GotoC(Vector3 position)
    {
        // WaitForEndOfFrame resumes after this frame's updates and rendering, so the switch and
        // move happen after any UpdateInput already run this frame.
        yield return new WaitForEndOfFrame();
        ForceSetupMode(m_normalMode);
        m_normalMode.GoTo(position);
    }

    public void ForceSetupMode<T>(T mode) where T : class, ICameraMode
    {
        ICameraMode cameraMode = mode;
        // Reference comparison: if the same instance is already active, it is not stopped and
        // restarted and keeps its state. If the current mode is another type, the cast gives null
        // and the switch happens.
        if (m_currentCameraMode as T != mode) SetMode(cameraMode);
    }

    public void Follow(GameObject gameObjectToFollow, Vector3 offset)
    {
        // Setting up the mode first gives the follow mode its camera before Follow reads positions
        // from it.
        ForceSetupMode(m_followCamera);
        m_followCamera.Follow(gameObjectToFollow, offset);
    }

    public void Follow(GameObject gameObjectToFollow)
    {
        ForceSetupMode(m_followCamera);
        m_followCamera.Follow(gameObjectToFollow);
    }

    private void SetMode(ICameraMode mode)
    {
        // SetMode does no equality check itself, so passing the current mode stops and restarts
        // it.
        m_currentCameraMode?.StopMode();
        m_currentCameraMode = mode;
        m_currentCameraMode.StartMode(activeCamera, () =>
        {
            // This is the done callback each mode receives; calling it stops that mode and
            // restarts the normal mode.
            SetMode(m_normalMode);
        });
    }

    public void NewGame(GameSetup gameSetup)
    {
        m_normalMode.NewGame();
        // The new entity keeps the active camera's current field of view and takes its transform
        // values from m_newGameTransform.
        CameraMovement.CameraMovementEntity entity = new CameraMovement.CameraMovementEntity(m_activeCameraItem.camera.fieldOfView);
        entity.localPosition = (SerializableVector3)m_newGameTransform.localPosition;
        entity.localScale = (SerializableVector3)m_newGameTransform.localScale;
        entity.localRotation = (SerializableVector3)m_newGameTransform.localRotation.eulerAngles;
        m_activeCameraItem.entity = entity;
        ApplyEntity(entity);
    }

    public CameraMovement.CameraMovementEntity GetEntityCopy()
    {
        // Syncs the entity from the live transform so the copy reflects where the camera is now.
        ApplyChangesToEntity();
        return new CameraMovement.CameraMovementEntity(m_activeCameraItem.camera.fieldOfView) { localPosition = m_activeCameraItem.entity.localPosition, localScale = m_activeCameraItem.entity.localScale, localRotation = m_activeCameraItem.entity.localRotation };
    }

    private void ApplyChangesToEntity()
    {
        // Needs the active item's entity to be set; PrepareToSave reads the item's transform into
        // it.
        m_activeCameraItem.entity.PrepareToSave(m_activeCameraItem.transform);
    }

    public void ApplyEntity(CameraMovement.CameraMovementEntity entity)
    {
        // Falls back to the main camera's CameraItem when no active item is stored yet.
        if (m_activeCameraItem == null)
        {
            m_activeCameraItem = Camera.main.GetComponent<CameraItem>();
        }
        entity.ApplyToTransform(m_activeCameraItem.transform);
        m_activeCameraItem.camera.fieldOfView = entity.fov;
        // Only the current mode is told; LoadGame informs the normal mode separately.
        m_currentCameraMode?.CameraChanged(m_activeCameraItem.camera);
    }

    public void SaveGame(SaveData saveData)
    {
        // The entity is synced first so the save holds the camera's present transform.
        ApplyChangesToEntity();
        saveData.cameraEntity = m_activeCameraItem.entity;
    }

    public void PrepareToLoadGame()
    {
    }

    public void LoadGame(SaveData saveData)
    {
        m_activeCameraItem.entity = saveData.cameraEntity;
        ApplyEntity(m_activeCameraItem.entity);
        // Called directly so the normal mode is updated with the loaded camera even when it is not
        // the current mode.
        m_normalMode.CameraChanged(m_activeCameraItem.camera);
    }

    public void Loaded(SaveData saveData)
    {
        // Both load paths reset the restriction to the terrain's cutout shape through the property
        // setter.
        ignoreWorldBounds = true;
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
        ignoreWorldBounds = true;
    }

    /// <summary>
    /// Satisfies ICamera with this component's transform, not the active camera's.
    /// </summary>
    Transform ICamera.transform => base.transform;
}
