/*
 * Drives a camera by moving its parent wrapper each frame from pending direction flags, middle- or
 * right-button drags, screen-edge scrolling and an idle look-ahead toward the cursor, while
 * scripted tweens move, zoom or rotate it on request. Update measures real elapsed time with a
 * stopwatch, picks a target, holds it inside the world boundaries and steps toward it. Scripted
 * moves that lock control turn off freeControlMode, so Update stops steering until control is
 * restored. KillTweens ends any running move before each new one, invoking its pending callback
 * and restoring control. Wheel zoom is saved to the settings state, and zoom targets are reported
 * to the attached observer.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.InputSystem;
using Mitevel.InputManaging;
using Mitevel.Patterns;
using Mitevel.Transposition;
using DG.Tweening;
using UnityEngine.Serialization;
using Action = System.Action;

/// <summary>
/// A class responsible for controlling the camera. Features activation/deactivation of free control,
/// which allows mouse control of the camera in the game world. Also controls various effects
/// such as camera shake and movement.
/// </summary>
public class CameraMovementManager : MonoBehaviour, ICallbackSubject
{
    [SerializeField] private float cameraAccelFactor = 1f;
    [SerializeField] private float _baseCameraSpeed = 6f;
    [SerializeField] private Transform backgroundTransform = default;
    [SerializeField] private Vector3 CAMERA_CENTERED_POSITION = new Vector3(-2.5f, 4.5f, -1000);
    /// <summary>
    /// Only the z value is read: each computed target gets this depth before the wrapper moves.
    /// </summary>
    [SerializeField] private Vector3 CAMERA_Z_OFFSET = new Vector3(0, 0, -1000);

    //This offset allows the camera to move further away from the boundaries beflore
    //clamping to the margins.
    [SerializeField] private Vector2 MAX_POSITION_OFFSET = new Vector2(0f, 0f);
    private Parallax backgroundParallax;
    public Camera mainCamera;
    [SerializeField] private float ORIGINAL_ORTHO_SIZE = 4f;
    [SerializeField] private float MAX_ORTHO_SIZE = 6f;
    [SerializeField] private float MIN_ORTHO_SIZE = 2.5f;
    [SerializeField] private float ZOOM_LEVEL_ADJUSTEMENT_DURATION = 0.2f;
    [SerializeField] private Ease ZOOM_LEVEL_ADJUSTEMENT_EASE_TYPE = Ease.Linear;

    /// <summary>
    /// The parent of this object; all position changes go to it, while rotation is applied to
    /// mainCamera's own transform.
    /// </summary>
    private Transform wrapperTransform;

    [SerializeField] private const float ARROW_MOVEMENT_MULT = 8f;

    [SerializeField] private bool _enableLookAhead;
    [SerializeField] private float _cameraLookAheadMaxDist;
    [SerializeField] private float _cameraLookAheadBaseSpeedMultiplier = 1f;
    [SerializeField] private float _cameraLookAheadSpeedSmoothingTime = 1f;
    [SerializeField] private float _cameraIdleRegisterDelay;
    /// <summary>
    /// Base speed scaled by the player's speed setting; recomputed by UpdateCameraSpeed.
    /// </summary>
    private float _effectiveCameraSpeedMultiplier;
    private float _lastMovementTime;
    /// <summary>
    /// Ramps from 0 to 1 after movement stops and scales look-ahead speed, so the drift eases in.
    /// </summary>
    private float _currentLookAheadSpeedSmoothing;
    /// <summary>
    /// Set by Update once _cameraIdleRegisterDelay seconds pass without steered movement;
    /// look-ahead only runs while this is true.
    /// </summary>
    private bool _isCameraIdle;
    /// <summary>
    /// Anchor for look-ahead: the last position reached by steered movement, or a scripted move's
    /// destination.
    /// </summary>
    private Vector3 _cameraIdlePos;
    private InputManager _inputManager = default;
    private GameState _gameState;
    private TranspositionCursorRaycaster _cursorRaycaster;

    public float OriginalOrthoSize => ORIGINAL_ORTHO_SIZE;

    [SerializeField] private bool freeControlMode = default;

    /// <summary>
    /// Screen-space boundaries that trigger edge scrolling
    /// </summary>
    private float xPositiveBoundary = default;
    private float xNegativeBoundary = default;
    private float yPositiveBoundary = default;
    private float yNegativeBoundary = default;

    /// <summary>
    /// Fractions of the screen size that form the edge-scroll strips; at 1920x1080 they are about
    /// 1.15 and 1.08 pixels wide, so the cursor must touch the screen edge.
    /// </summary>
    private readonly float horizontalScrollBoundaries = 0.0006f;
    private readonly float verticalScrollBoundaries = 0.001f;

    //Buffer for mouse position, indicates direction
    private Vector2 previousFrameMousePos = default;
    /// <summary>
    /// False after any frame outside free control; while false, Update skips frames with a still
    /// cursor and no pending direction.
    /// </summary>
    private bool previousFrameFreeControlMode = false;

    /// <summary>
    /// Values are distinct powers of two, so they combine as bit flags in movementDirection.
    /// </summary>
    public enum CameraDirection
    {
        NONE = 0,
        RIGHT = 1,
        UP = 2,
        LEFT = 4,
        DOWN = 8,
    }

    /// <summary>
    /// Directions added since the last Update; CalculateMovementDirection clears them each frame,
    /// so callers must re-add a direction every frame to keep moving.
    /// </summary>
    private CameraDirection movementDirection;

    private Tween moveInDirTween;
    private Tween moveTween;
    private Tween zoomTween;
    private Tween rotationTween;

    private bool currentMoveInDirLockControl;
    private bool currentMoveLockControl;

    /// <summary>
    /// Callback of the running scripted move, invoked by KillTweens if that move is interrupted so
    /// the caller still hears back.
    /// </summary>
    private Action latestMovementCallback;
    private Action latestZoomCallback;

    /// <summary>
    /// Tween for wheel zoom, kept apart from zoomTween, which scripted zoom uses.
    /// </summary>
    private Tween cameraZoomLevelTween;
    [SerializeField] private float cameraZoomStep = 0.5f;

    private bool _cursorMovementEnabled;
    private bool _gameHasFocus = true;
    public bool unbound = false;
    /// <summary>
    /// Measures real time between frames, independent of Time.timeScale.
    /// </summary>
    private Stopwatch deltaTimeSW = new Stopwatch();
    private ICallbackObserver callbackObserver;

    /// <summary>
    /// _gameState must be found before UpdateCameraSpeed and UpdateCursorCameraMovement read its
    /// settings. A parent transform is required, since it becomes the wrapper, and free control is
    /// turned on here whatever the serialized value.
    /// </summary>
    private void Start()
    {
        //Component source initialise
        _inputManager = FindObjectOfType<InputManager>();
        _gameState = FindObjectOfType<GameState>();
        UpdateCameraSpeed();
        UpdateCursorCameraMovement();
        _cursorRaycaster = FindObjectOfType<TranspositionCursorRaycaster>();

        wrapperTransform = transform.parent;
        wrapperTransform.position = CAMERA_CENTERED_POSITION;
        mainCamera.orthographicSize = ORIGINAL_ORTHO_SIZE;

        backgroundParallax = backgroundTransform.GetComponent<Parallax>();
        _cameraIdlePos = wrapperTransform.position;
        freeControlMode = true;
        deltaTimeSW.Start();
    }

    private void Update()
    {
        deltaTimeSW.Stop();
        // The stopwatch was restarted at the end of the previous Update, so this is the real time
        // since then in whole milliseconds; every exit path below restarts it to keep this true.
        float deltaTime = deltaTimeSW.ElapsedMilliseconds / 1000f;
        // While unfocused nothing moves, and restarting the stopwatch avoids one large time step
        // when focus returns.
        if (!_gameHasFocus)
        {
            deltaTimeSW.Restart();
            return;
        }
        
        if (_enableLookAhead)
        {
            if (Time.time - _lastMovementTime > _cameraIdleRegisterDelay)
            {
                _isCameraIdle = true;
            }
            // Ramps over _cameraLookAheadSpeedSmoothingTime seconds: with 1 s and 16 ms frames it
            // reaches 1 after about 63 frames. A value that passes 1 is set back to 1 on the next
            // frame.
            if (_currentLookAheadSpeedSmoothing < 1f)
            {
                _currentLookAheadSpeedSmoothing += deltaTime * (1f / _cameraLookAheadSpeedSmoothingTime);
            }
            else
            {
                _currentLookAheadSpeedSmoothing = 1f;
            }
        }

        // Steering runs only while free control is on and the input lock level is below
        // SOFT_LOCKED in the enum order.
        if (freeControlMode && GameFlowManager.Instance.InputLockLevel < InputLockLevel.SOFT_LOCKED)
        {
            var screenWidth = Screen.width;
            var screenHeight = Screen.height;

            xPositiveBoundary = screenWidth - screenWidth * horizontalScrollBoundaries;
            xNegativeBoundary = screenWidth * horizontalScrollBoundaries;

            yPositiveBoundary = screenHeight - screenHeight * verticalScrollBoundaries;
            yNegativeBoundary = screenHeight * verticalScrollBoundaries;

            var cursorPos = InputManager.CursorScreenPosition;

            // Right after control resumes, a still cursor with no pending direction does nothing,
            // wheel zoom included; previousFrameFreeControlMode stays false until the cursor moves
            // or a direction is added.
            if (previousFrameFreeControlMode == false && previousFrameMousePos == cursorPos && movementDirection == 0)
            {
                deltaTimeSW.Restart();
                return;
            }

            // If mouse wheel used
            if (_inputManager.MouseWheelDelta != 0f && !_cursorRaycaster.IsCursorBlockedByUi)
            {
                AdjustZoomLevel();
            }

            // Vector3.zero marks that no target was chosen this frame.
            Vector3 posToMoveTo = Vector3.zero;
            Vector3 camPos = wrapperTransform.position;
            // Called every frame, so pending flags are consumed even when a drag below overrides
            // them.
            Vector2 dir = CalculateMovementDirection();
            
            // A drag moves the target opposite the cursor's pixel delta times 8: a 2 px drag to
            // the right targets 16 units left of the camera.
            if ((Mouse.current.middleButton.isPressed || Mouse.current.rightButton.isPressed) && previousFrameMousePos != cursorPos)
            {
                dir = cursorPos - previousFrameMousePos;
                posToMoveTo = camPos + (Vector3)dir * ARROW_MOVEMENT_MULT * -1f;
            }
            else if (dir != Vector2.zero)
            {
                // Arrow flags give unit steps, so RIGHT and UP together target camPos + (8, 8, 0);
                // MoveTowards below limits how far the wrapper actually goes this frame.
                posToMoveTo = camPos + (Vector3)dir * ARROW_MOVEMENT_MULT;
            }

            var onVerticalBoundary = (cursorPos.x >= xPositiveBoundary || cursorPos.x <= xNegativeBoundary);
            var onHorizontalBoundary = (cursorPos.y >= yPositiveBoundary || cursorPos.y <= yNegativeBoundary);

            //Boundaries in effect
            if (_cursorMovementEnabled && !unbound && (onVerticalBoundary || onHorizontalBoundary))
            {
                posToMoveTo = mainCamera.ScreenToWorldPoint(cursorPos);
                if (!onHorizontalBoundary)
                {
                    posToMoveTo.y = camPos.y;
                }
                else if (!onVerticalBoundary)
                {
                    posToMoveTo.x = camPos.x;
                }

                if (FTUEActionManager.CurrentClosureEvent != null && FTUEActionManager.CurrentClosureEvent.ID == "FTUE Move camera")
                {
                    FTUEActionManager.Instance.Notify("FTUE Move camera");
                }
            }

            previousFrameMousePos = cursorPos;
            previousFrameFreeControlMode = true;

            // With no target, the camera drifts toward the cursor once idle, without updating the
            // idle anchor or the last movement time.
            if (posToMoveTo == Vector3.zero)
            {
                if (_enableLookAhead && _isCameraIdle)
                {
                    Vector2 cursorWorldPos = mainCamera.ScreenToWorldPoint(cursorPos);
                    Vector2 direction = cursorWorldPos - (Vector2)_cameraIdlePos;
                    // The offset from the anchor to the cursor is capped at
                    // _cameraLookAheadMaxDist: anchor (0,0), cursor at (6,8) and a cap of 4 give
                    // (2.4,3.2).
                    Vector3 dest = _cameraIdlePos + (Vector3)(direction.normalized * (direction.magnitude < _cameraLookAheadMaxDist ? direction.magnitude : _cameraLookAheadMaxDist));
                    dest.z = CAMERA_Z_OFFSET.z;
                    // The step is proportional to the remaining distance, so the drift slows as it
                    // nears dest, and the smoothing factor makes it start from zero after
                    // movement.
                    wrapperTransform.position = Vector3.MoveTowards(camPos, dest, _effectiveCameraSpeedMultiplier * deltaTime * _cameraLookAheadBaseSpeedMultiplier * (dest - wrapperTransform.position).magnitude * _currentLookAheadSpeedSmoothing);
                }
                deltaTimeSW.Restart();
                return;
            }
            // No boundaries
            else
            {
                // With cursor movement on and the camera bound, a target that pushes further past
                // a world boundary (widened by MAX_POSITION_OFFSET) keeps that axis at the
                // camera's value; moving back inward is still allowed.
                if (_cursorMovementEnabled && !unbound)
                {
                    if (((camPos.x >= IsometricWorldManager.Instance.RightBoundary + MAX_POSITION_OFFSET.x) && posToMoveTo.x > camPos.x) || ((camPos.x <= IsometricWorldManager.Instance.LeftBoundary - MAX_POSITION_OFFSET.x) && posToMoveTo.x < camPos.x))
                        posToMoveTo = new Vector3(camPos.x, posToMoveTo.y, posToMoveTo.z);
                    if (((camPos.y >= IsometricWorldManager.Instance.TopBoundary + MAX_POSITION_OFFSET.y) && posToMoveTo.y > camPos.y) || ((camPos.y <= IsometricWorldManager.Instance.BotBoundary - MAX_POSITION_OFFSET.y) && posToMoveTo.y < camPos.y))
                        posToMoveTo = new Vector3(posToMoveTo.x, camPos.y, posToMoveTo.z);
                }
            }

            posToMoveTo.z = CAMERA_Z_OFFSET.z;

            // The step length is speed times real frame time times cameraAccelFactor: a multiplier
            // of 6, a 20 ms frame and a factor of 1 let the wrapper move at most 0.12 units.
            wrapperTransform.position = Vector3.MoveTowards(camPos, posToMoveTo, _effectiveCameraSpeedMultiplier * deltaTime * cameraAccelFactor);
            // Any steered movement re-anchors look-ahead and restarts the idle delay and the
            // smoothing ramp.
            _cameraIdlePos = wrapperTransform.position;
            _lastMovementTime = Time.time;
            _isCameraIdle = false;
            _currentLookAheadSpeedSmoothing = 0f;
        }
        else
        {
            // Recorded so that the skip check above applies once control returns.
            previousFrameFreeControlMode = false;
        }
        deltaTimeSW.Restart();
    }

    /// <summary>
    /// Like the enum overload, a direction already pending stays set only once, so the flag set
    /// remains a valid bitmask.
    /// </summary>
    public void AddMovementDirection(Vector2 direction)
    {
        // A zero component adds nothing, but the tutorial notification below is sent on every
        // call.
        if (direction.x > 0)
            movementDirection |= CameraDirection.RIGHT;
        if (direction.x < 0)
            movementDirection |= CameraDirection.LEFT;
        if (direction.y > 0)
            movementDirection |= CameraDirection.UP;
        if (direction.y < 0)
            movementDirection |= CameraDirection.DOWN;

        if (FTUEActionManager.CurrentClosureEvent != null && FTUEActionManager.CurrentClosureEvent.ID == "FTUE Move camera")
        {
            FTUEActionManager.Instance.Notify("FTUE Move camera");
        }
    }

    public void AddMovementDirection(CameraDirection direction)
    {
        // If any bit of direction is already pending, the call returns without the tutorial
        // notification; otherwise adding the value sets exactly its bits.
        if ((movementDirection & direction) != 0)
        {
            return;
        }
        movementDirection += (int)direction;

        if (FTUEActionManager.CurrentClosureEvent != null && FTUEActionManager.CurrentClosureEvent.ID == "FTUE Move camera")
        {
            FTUEActionManager.Instance.Notify("FTUE Move camera");
        }
    }

    private Vector2 CalculateMovementDirection()
    {
        // Opposite flags cancel: RIGHT and LEFT together give a zero vector.
        if (movementDirection == 0)
            return Vector2.zero;

        Vector2 dir = Vector2.zero;

        // Each set flag is cleared as it is read, so movementDirection is NONE on return.
        if ((movementDirection & CameraDirection.RIGHT) != 0)
        {
            dir += Vector2.right;
            movementDirection -= CameraDirection.RIGHT;
        }
        if ((movementDirection & CameraDirection.UP) != 0)
        {
            dir += Vector2.up;
            movementDirection -= CameraDirection.UP;
        }
        if ((movementDirection & CameraDirection.LEFT) != 0)
        {
            dir += Vector2.left;
            movementDirection -= CameraDirection.LEFT;
        }
        if ((movementDirection & CameraDirection.DOWN) != 0)
        {
            dir += Vector2.down;
            movementDirection -= CameraDirection.DOWN;
        }

        return dir;
    }

    public void AdjustZoomLevel()
    {
        // Killing the running wheel tween lets the next tick start from the size reached so far.
        if (cameraZoomLevelTween.IsActive())
            cameraZoomLevelTween.Kill();

        // Each tick subtracts step times wheel delta: size 4, step 0.5 and delta 1 give 3.5.
        // Outside unbound mode the result is clamped to the min and max sizes.
        var desiredZoom = unbound ? mainCamera.orthographicSize - cameraZoomStep * _inputManager.MouseWheelDelta : Mathf.Clamp(mainCamera.orthographicSize - cameraZoomStep * _inputManager.MouseWheelDelta, MIN_ORTHO_SIZE, MAX_ORTHO_SIZE);

        var currentZoom = mainCamera.orthographicSize;

        // At a clamp limit the result equals the current size, so nothing is tweened, saved or
        // reported.
        if (Mathf.Approximately(desiredZoom, currentZoom))
            return;

        if (ZOOM_LEVEL_ADJUSTEMENT_DURATION == 0f)
        {
            mainCamera.orthographicSize = desiredZoom;
        }
        else
        {
            // Tweens a local copy of the size and writes it to the camera on each update.
            cameraZoomLevelTween = DOTween.To(() => currentZoom, x => currentZoom = x, desiredZoom, ZOOM_LEVEL_ADJUSTEMENT_DURATION)
                .OnUpdate(() => mainCamera.orthographicSize = currentZoom).SetEase(ZOOM_LEVEL_ADJUSTEMENT_EASE_TYPE);
        }

        // Saving the target lets the scripted AdjustZoomLevel return to the player's zoom when
        // given a negative value.
        _gameState.settingsState.currentCameraZoom = desiredZoom;

        //Supply Audiovisuals with camera zoom to adjust volume
        CallbackNotify(AudioVisualEventOrchestrator.CAMERA_ZOOM_CALLBACK, subject: desiredZoom, callback: null);
    }

    public float GetZoomRatioBasedOnOriginalZoom()
    {
        // Gives 0 at the original size and 1 at the maximum: original 4, max 6 and size 5 give
        // 0.5; sizes below the original give 0.
        return Mathf.Clamp01((mainCamera.orthographicSize - ORIGINAL_ORTHO_SIZE) / (MAX_ORTHO_SIZE - ORIGINAL_ORTHO_SIZE));
    }

    /// <summary>
    /// Adjust the zoom based on a specified value, over a specified duration,
    /// with ease material
    /// value < 0: current zoom level
    /// </summary>
    public void AdjustZoomLevel(float value, float duration = 0f, Action callback = default, float overshootValue = 0f, float overshootDuration = 0f, Ease easeType = Ease.Linear, bool ignoreTimescale = false)
    {
        // An interrupted scripted zoom still has its callback invoked before the new zoom starts.
        if (zoomTween.IsActive())
        {
            // Invoke callback
            latestZoomCallback?.Invoke();
            zoomTween.Kill();
        }
        // Any negative value means the zoom last saved from wheel input.
        if (value < 0)
            value = _gameState.settingsState.currentCameraZoom;

        //Save latest callback
        latestZoomCallback = callback;

        //if duration is 0, just change the camera size immediatly, don't tween
        if (duration <= 0f)
        {
            mainCamera.orthographicSize = value;
            //invoke callback
            callback?.Invoke();
            latestZoomCallback = null;
            // Overshoot option: overshootValue is an absolute size, as in the tweened path
            if (overshootValue != 0f && overshootDuration != 0f)
                zoomTween = mainCamera.DOOrthoSize(overshootValue, overshootDuration);
        }
        else
        {
            // No overshoot option
            if (overshootValue == 0f || overshootDuration == 0f)
                zoomTween = mainCamera.DOOrthoSize(value, duration).OnComplete(() => { callback?.Invoke(); latestZoomCallback = null; }) .SetEase(easeType);
            //Overshoot option, add method to call overshoot
            else
            {
                // After the first tween, the callback runs, then a second call tweens to
                // overshootValue with linear ease and scaled time, whatever this call used.
                zoomTween = mainCamera.DOOrthoSize(value, duration).OnComplete(() => { CallbackAndAdjustZoomLevel(callback, overshootValue, overshootDuration); }).SetEase(easeType);
            }
            //Additional option to ignore pausing
            if (ignoreTimescale)
                zoomTween.SetUpdate(true);
        }

        //Supply Audiovisuals with camera zoom to adjust volume
        CallbackNotify(AudioVisualEventOrchestrator.CAMERA_ZOOM_CALLBACK, subject: value, callback: null);
    }

    //Invokes the callback of the first zoom, then starts the overshoot zoom.
    private void CallbackAndAdjustZoomLevel(Action callback, float value, float duration)
    {
        callback?.Invoke();
        latestZoomCallback = null;
        AdjustZoomLevel(value: value, duration: duration);
    }

    public void RotateCamera(float value, float duration, Ease easeType, Action callback = default)
    {
        // Unlike zoom, an interrupted rotation's callback is not invoked.
        if (rotationTween.IsActive())
            rotationTween.Kill();

        Vector3 _originalAngle = mainCamera.transform.rotation.eulerAngles;

        if (duration == 0)
        {
            mainCamera.transform.rotation = Quaternion.Euler(_originalAngle.x, _originalAngle.y, value);
            callback?.Invoke();
            return;
        }

        // Only the z angle changes. The Euler values are tweened as plain numbers, so going from
        // 350 to 10 sweeps down through 180 rather than taking the 20-degree path.
        Vector3 _targetAngle = new Vector3(_originalAngle.x, _originalAngle.y, value);
        Vector3 camAngle = _originalAngle;

        rotationTween = DOTween.To(() => camAngle, x => camAngle = x, _targetAngle, duration).SetEase(easeType).OnUpdate(() =>
        {
            mainCamera.transform.rotation = Quaternion.Euler(camAngle);
        }).OnComplete(() => { callback?.Invoke(); });
    }

    /// <summary>
    /// Centers the camera on the assigned position.
    /// </summary>
    /// <param name="position">Position with X, Y. Z will be overridden.</param>
    /// <param name="duration"></param>
    /// <param name="doesLockControl">Should camera control lock during movement?</param>
    /// <param name="callback"></param>
    public void MoveToTargetPosition(Vector3 position, float duration, bool doesLockControl, Action callback = default, bool resetBackgroundPos = false, Ease ease = Ease.InOutExpo)
    {
        // Ends any running move first, invoking its callback and restoring control if that move
        // had locked it.
        KillTweens();

        latestMovementCallback = callback;

        position.z = CAMERA_Z_OFFSET.z;

        currentMoveLockControl = doesLockControl;

        // Completion does not restore free control; callers that lock must restore it themselves,
        // as CenterCameraOnEntity does through its callback.
        if (doesLockControl)
            freeControlMode = false;

        if (duration == 0)
        {
            wrapperTransform.position = position;
            callback?.Invoke();
            latestMovementCallback = null;
        }
        else
        {
            moveTween = wrapperTransform.DOMove(position, duration).OnComplete(() =>
             {
                 callback?.Invoke();
                 latestMovementCallback = null;
             }).SetEase(ease);
        }

        if (resetBackgroundPos)
        {
            backgroundParallax.ResetPosition();
        }
        // Look-ahead is anchored at the destination, even while the tween is still on its way.
        _cameraIdlePos = position;
        _lastMovementTime = Time.time;
        _isCameraIdle = false;
        _currentLookAheadSpeedSmoothing = 0f;
    }

    public void MoveInDirection(Vector3 dir, float speed, bool doesLockControl = false, Action callback = default)
    {
        KillTweens();

        // The wrapper tweens toward a point 1e14 units away along dir over 1e14 / speed seconds,
        // so it moves at about speed units per second until KillTweens stops it; speed 5 gives a
        // duration of 2e13 seconds.
        dir.Normalize();
        dir = new Vector3(dir.x * 100000000000000, dir.y * 100000000000000, CAMERA_Z_OFFSET.z);

        // This check comes after KillTweens, so a zero speed still ends the previous move.
        if (speed == 0)
        {
            WLog.LogError("Can't move camera in direction with speed 0");
            return;
        }

        latestMovementCallback = callback;

        currentMoveInDirLockControl = doesLockControl;

        if (doesLockControl)
            freeControlMode = false;

        moveInDirTween = wrapperTransform.DOMove(dir, 100000000000000 / speed).OnComplete(() =>
        {
            callback?.Invoke();
            latestMovementCallback = null;
        });
    }

    public void CenterCameraOnPlayer()
    {
        // Ignored while control is locked, so it cannot interrupt a locked scripted move.
        if (!freeControlMode)
            return;

        CenterCameraOnEntity(PlayerEntityAccessor.Instance.GetPlayerEntity(), true);
    }

    public void CenterCameraOnEntity(TranspositionEntity entity, bool lockInputDuringMovement = false)
    {
        Vector3 pos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(entity.Position.x, entity.Position.y);
        // Raised by half the sprite height, so the view centres half a sprite above the tile
        // position.
        pos += new Vector3(0f, entity.GraphicsComponent.ConvertedSpriteHeight * 0.5f);

        // With locking, control returns only when the 0.5 s move completes or KillTweens
        // interrupts it.
        Action unlockCallback = null;
        if (lockInputDuringMovement)
        {
            freeControlMode = false;
            unlockCallback = () => freeControlMode = true;
        }
        MoveToTargetPosition(pos, 0.5f, lockInputDuringMovement, callback: unlockCallback);
    }

    public void LockControl() => freeControlMode = false;

    public void RecoverFreeControl()
    {
        freeControlMode = true;
        // Re-anchoring and zeroing the smoothing keep look-ahead from jumping toward the cursor
        // from a stale anchor.
        _cameraIdlePos = wrapperTransform.position;
        _currentLookAheadSpeedSmoothing = 0f;
    }

    public void UpdateCameraSpeed()
    {
        // With base 6, a setting of 0.5 gives 6 and a setting of 1 gives 9.
        _effectiveCameraSpeedMultiplier = _baseCameraSpeed * (0.5f + _gameState.settingsState.cameraSpeedMultiplier);
    }

    public void UpdateCursorCameraMovement()
    {
        _cursorMovementEnabled = _gameState.settingsState.cursorCameraMovementEnabled;
    }

    /// <summary>
    /// Control is restored only for a tween that was still running and had locked it. The stored
    /// callback is invoked whether or not a tween was running, since completion already clears it.
    /// </summary>
    private void KillTweens()
    {
        if (moveInDirTween.IsActive())
        {
            moveInDirTween.Kill();
            if (currentMoveInDirLockControl)
                freeControlMode = true;
        }
        if (moveTween.IsActive())
        {
            moveTween.Kill();
            if (currentMoveLockControl)
                freeControlMode = true;
        }
        latestMovementCallback?.Invoke();
        latestMovementCallback = null;
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        // Update does nothing while this is false.
        _gameHasFocus = hasFocus;
    }

    /// <summary>
    /// Allow observers to subscribe.
    /// </summary>
    /// <param name="observer"></param>
    public void Attach(ICallbackObserver observer)
    {
        // A single slot: attaching replaces any earlier observer.
        callbackObserver = observer;
    }

    /// <summary>
    /// Allow observers to unsubscribe.
    /// </summary>
    /// <param name="observer"></param>
    public void Detach(ICallbackObserver observer)
    {
        // Clears the slot whichever observer is passed.
        callbackObserver = null;
    }

    /// <summary>
    /// Notifies observers.
    /// Call when callbacks are needed.
    /// </summary>
    /// <param name="subject"></param>
    /// <param name="callback"></param>
    public void CallbackNotify(string tag, object subject, Action callback)
    {
        // Without an observer, the notification is dropped.
        if (callbackObserver == null)
        {
            return;
        }
        callbackObserver.Update(tag, subject, callback);
    }
}
