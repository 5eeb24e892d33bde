/*
 * Each frame, once Initialize has supplied a GridManager and while the application has focus,
 * converts the cursor's world position into a grid coordinate. It publishes that position, the
 * entity on that tile, whether UI under the cursor blocks it, and whether the published position
 * changed. The UI check runs every GraphicRaycaster found at Start except the world one. An
 * optional cooldown timer from TimerManager limits how often a new tile is accepted.
 */
using UnityEngine;
using Mitevel.Basics;
using Mitevel.CustomTime;
using Mitevel.InputManaging;
using Mitevel.Patterns;
using Mitevel.Tiles;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using UnityEngine.UI;

#pragma warning disable 0649

namespace Mitevel.Transposition
{
    public class TranspositionCursorRaycaster : MonoBehaviour
    {
        public Position2D RaycastedPosition { get; private set; }
        public bool HasPositionChanged { get; private set; }
        public EntityID RaycastedEntityId { get; private set; }
        public bool IsCursorBlockedByUi { get; private set; }

        [SerializeField]
        private LayerMask mask;

        /// <summary>
        /// A value above 0 creates a repeating timer at Start; 0 or below turns off throttling in
        /// UpdateRaycastedPosition.
        /// </summary>
        [SerializeField]
        private float _raycastUpateCooldown;

        int _timerID;

        InputManager _inputManager;
        GridManager _gridManager;

        [SerializeField]
        GraphicRaycaster _worldGr;
        GraphicRaycaster[] _graphicRaycasters;
        PointerEventData _pointerEventData;
        bool _isInitialized;

        void Start()
        {
            _inputManager = FindObjectOfType<InputManager>();
            _pointerEventData = new PointerEventData(EventSystem.current);

            if (_inputManager == null)
            {
                WLog.LogError("Trying to Start() TranspositionCursorRaycaster without a valid InputManager", WLog.LogLevel.fundamental);
            }

            if (_raycastUpateCooldown > 0)
            {
                _timerID = Singleton<TimerManager>.Instance.CreateTimer(_raycastUpateCooldown, true, false);
            }

            // The raycaster list is captured once, so raycasters created later are never checked;
            // null entries are skipped in the loop.
            _graphicRaycasters = FindObjectsOfType<GraphicRaycaster>();            
        }

        /// <summary>
        /// Until this is called, Update does nothing, which keeps _gridManager from being used
        /// while null.
        /// </summary>
        public void Initialize(GridManager gridManager)
        {
            _isInitialized = true;
            _gridManager = gridManager;
        }

        void Update()
        {
            if (_isInitialized && _gameHasFocus)
            {
                RaycastedPosition = UpdateRaycastedPosition();
            }
        }

        Position2D UpdateRaycastedPosition()
        {
            // One PointerEventData and one result list are reused each frame instead of being
            // allocated.
            _pointerEventData.position = InputManager.CursorScreenPosition;

            bool hasHitFunctionalUi = false;
            GraphicRaycaster gr;
            for (int i = 0; i < _graphicRaycasters.Length; i++)
            {
                gr = _graphicRaycasters[i];

                // Hits on _worldGr never count as blocking UI; the first other raycaster with any
                // hit sets the flag and ends the loop.
                if (gr != _worldGr && gr != null)
                {
                    _results.Clear();
                    gr.Raycast(_pointerEventData, _results);
                    if (_results.Count > 0)
                    {
                        hasHitFunctionalUi = true;
                        break;
                    }
                }
            }

            IsCursorBlockedByUi = hasHitFunctionalUi;
            Position2D pos = Singleton<IsometricWorldManager>.Instance.IsometricPosToCoordinates(InputManager.CursorWorldPosition, 1);

            if (_gridManager.IsWithinMatrixBoundaries(pos) && !hasHitFunctionalUi)
            {
                // HasPositionChanged is reset on every on-grid frame, so it is true only on the
                // frame a new tile is accepted.
                HasPositionChanged = false;

                RaycastedEntityId = _gridManager.GetHeldEntity(pos);
                // While the cooldown timer runs, the old tile is kept even if the cursor has
                // moved. With a 0.2 cooldown, crossing two tiles within 0.1 still reports the
                // earlier tile, while the entity id already reflects the new tile.
                if (pos == RaycastedPosition || (_raycastUpateCooldown > 0 && Singleton<TimerManager>.Instance.GetTimer(_timerID).HasEnded() == false))
                {
                    return RaycastedPosition;
                }

                if (_raycastUpateCooldown > 0)
                {
                    Singleton<TimerManager>.Instance.GetTimer(_timerID).Restart();
                }

                HasPositionChanged = true;
                return pos;
            }

            // Off the grid or under UI, the entity is cleared and invalid is returned.
            // HasPositionChanged is true only when the previous position was valid, so it is set
            // for a single frame on leaving the grid.
            RaycastedEntityId = null;

            if (RaycastedPosition == Position2D.invalid)
            {
                HasPositionChanged = false;
            }
            else
            {
                HasPositionChanged = true;
            }

            return Position2D.invalid;
        }

        List<RaycastResult> _results = new List<RaycastResult>();

        /// <summary>
        /// Losing focus stops Update from refreshing, so the last position, entity and flags stay
        /// as they were until focus returns.
        /// </summary>
        void OnApplicationFocus(bool focus)
        {
            _gameHasFocus = focus;
        }

        bool _gameHasFocus = true;
    }
}
