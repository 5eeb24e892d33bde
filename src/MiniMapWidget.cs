/*
 * Lays out the rooms of a MapRoom grid as an isometric minimap, with one room object per cell and
 * link objects between connected rooms. Grid cell (x, y) maps to the position ((x - y) * 70, (x +
 * y) * 35), so x runs up-right and y runs up-left. Initialize finds the content parents under the
 * graphic transform, which the constructor must set first, then calls SpawnMap and hides the
 * widget. Each placed room is tracked in _minimapRooms as a MiniMapRoom that changes its sprite
 * and colours when discovered or completed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Mitevel.Coroutines;
using Mitevel.Patterns;

public class MiniMapWidget : Widget
{
    private UnityEngine.UI.ScrollRect _scrollRect;
    private RectTransform _contentPanel; //child on window
    private RectTransform _roomsParent; //child on content panel
    private RectTransform _linksParent; //child on content panel
    private RectTransform _iconsParent; //child on content panel

    private GameObject _roomTemplate;
    private GameObject _rightRoomLinkTemplate;
    private GameObject _topRoomLinkTemplate;
    private GameObject _playerIndicatorTemplate;
    private RectTransform _playerIndicatorTransform;

    private readonly UIGraphicsScriptableObject _uiGraphicsSo;

    private readonly MapManager _mapManager;
    private const float ROOM_OBJECT_SIZE = 70f;
    private const float SPACE_BETWEEN_ROOMS = 50f;
    /// <summary>
    /// Per-cell offsets of the layout: one step in x or y moves 70 units sideways and 35 units up.
    /// </summary>
    private const float ROOM_X_SPACE = 70f;
    private const float ROOM_Y_SPACE = 35f;

    private Sprite _discoveredRoomSprite;
    /// <summary>
    /// Maps a room type to its icon; types without an entry get no icon.
    /// </summary>
    private Dictionary<RoomType, Sprite> _roomTypeIcons;

    /// <summary>
    /// Indexed [x, y] like the MapRoom matrix, so it must be allocated at least width by height
    /// before InstantiateRoom writes into it.
    /// </summary>
    private MiniMapRoom[,] _minimapRooms;



    public override void Initialize(RectTransform graphicTransform) {
        _scrollRect = graphicTransform.Find("Background/Viewport").GetComponent<UnityEngine.UI.ScrollRect>();
        _contentPanel = graphicTransform.Find("Background/Viewport/Content").GetComponent<RectTransform>();
        _roomsParent = _contentPanel.Find("Rooms").GetComponent<RectTransform>();
        _linksParent = _contentPanel.Find("Links").GetComponent<RectTransform>();
        _iconsParent = _contentPanel.Find("Icons").GetComponent<RectTransform>();

        SpawnMap();
        ToggleDisplay(false);
    }


    private void SpawnMap() {

    }

    public void UpdateMap(bool centerMap = true) {
        CoroutineManager.Instance.CallCoroutine(UpdateMapRoutine(centerMap));
    }

    private IEnumerator UpdateMapRoutine(bool centerMap) {
        yield break;
    }

    /// <summary>
    /// Places the room at (x, y), plus a link at the midpoint toward each neighbour it connects to.
    /// roomMatrix[x, y] must be non-null, because its type and exits are read. Example: room (2, 1)
    /// sits at (70, 105), and its right link sits at (105, 122.5), halfway to room (3, 1) at (140,
    /// 140).
    /// </summary>
    private void InstantiateRoom(int x, int y, int width, int height, MapRoom[,] roomMatrix, bool instantiateAllLinks = false) {
        RectTransform roomRt = InstantiateMapElement(_roomTemplate, _roomsParent);
        roomRt.anchoredPosition = new Vector2(
            (x - y) * ROOM_X_SPACE,
            (x + y) * ROOM_Y_SPACE);

        //Populate entry on minimap room list
        MapRoom room = roomMatrix[x, y];
        Sprite icon = _roomTypeIcons.ContainsKey(room.RoomType) ? _roomTypeIcons[room.RoomType] : null;
        _minimapRooms[x, y] = new MiniMapRoom(roomRt.GetComponent<Image>(), roomRt.transform.GetChild(0).GetComponent<Image>(), 
            _uiGraphicsSo.completeRoom, _uiGraphicsSo.labelDarkGrey, _discoveredRoomSprite, icon);

        //Create links for each room facing right and top to avoid double creating dupe links
        MapRoom rightRoom = x < (width - 1) ? roomMatrix[x + 1, y] : null;
        MapRoom topRoom = y < (height - 1) ? roomMatrix[x, y + 1] : null;

        // A link needs the neighbour to be present and not hidden, and this room's exit bit toward
        // it to be set; this room's own hidden state is not checked.
        if (rightRoom != null && !(rightRoom.IsHidden) && (room.RoomExits & MapRoom.Exits.RIGHT_EXIT) != 0) {
            InstantiateMapElement(_rightRoomLinkTemplate, _linksParent).anchoredPosition = new Vector2(
                    (x + 0.5f - y) * ROOM_X_SPACE, //finds middle point of room (thus adding 0.5) in X
                    (x + 0.5f + y) * ROOM_Y_SPACE); //finds middle point of room (thus adding 0.5) in Y
        }

        if (topRoom != null && !(topRoom.IsHidden) && (room.RoomExits & MapRoom.Exits.TOP_EXIT) != 0) {
            InstantiateMapElement(_topRoomLinkTemplate, _linksParent).anchoredPosition = new Vector2(
                    (x - (y + 0.5f)) * ROOM_X_SPACE, //finds middle point of room (thus adding 0.5) in X
                    (x + y + 0.5f) * ROOM_Y_SPACE); //finds middle point of room (thus adding 0.5) in Y
        }


        // Also adds left and bottom links, which a full grid sweep would otherwise draw from those
        // neighbours' right and top checks. These links reuse the right and top templates at the
        // mirrored midpoints; for example, room (2, 1)'s left link lands at (35, 87.5).
        if (instantiateAllLinks) {
            MapRoom leftRoom = x > 0 ? roomMatrix[x - 1, y] : null;
            MapRoom botRoom = y > 0 ? roomMatrix[x, y - 1] : null;

            if (leftRoom != null && !(leftRoom.IsHidden) && (room.RoomExits & MapRoom.Exits.LEFT_EXIT) != 0) {
                InstantiateMapElement(_rightRoomLinkTemplate, _linksParent).anchoredPosition = new Vector2(
                        (x - 0.5f - y) * ROOM_X_SPACE, //finds middle point of room (thus adding 0.5) in X
                        (x - 0.5f + y) * ROOM_Y_SPACE); //finds middle point of room (thus adding 0.5) in Y
            }

            if (botRoom != null && !(botRoom.IsHidden) && (room.RoomExits & MapRoom.Exits.BOT_EXIT) != 0) {
                InstantiateMapElement(_topRoomLinkTemplate, _linksParent).anchoredPosition = new Vector2(
                        (x - (y - 0.5f)) * ROOM_X_SPACE, //finds middle point of room (thus adding 0.5) in X
                        (x + y - 0.5f) * ROOM_Y_SPACE); //finds middle point of room (thus adding 0.5) in Y
            }
        }
    }

    /// <summary>
    /// worldPositionStays is false, so the copy takes the parent's local space and the
    /// anchoredPosition that callers set applies directly.
    /// </summary>
    private RectTransform InstantiateMapElement(GameObject element, Transform parent) {
        return GameObject.Instantiate(element, parent, false).GetComponent<RectTransform>();
    }

    public override void ToggleDisplay(bool isOn) {
        graphicTransform.gameObject.SetActive(isOn);
    }

    public override void DestroyWidget() {
    }

    /// <summary>
    /// Holds one placed room's images. The icon starts hidden and is shown only on discovery, and
    /// only if the room type has an icon sprite.
    /// </summary>
    private class MiniMapRoom
    {
        private Image _image;
        private Image _iconImage;

        private Sprite _discoveredSprite;

        private Color _completeColor;
        private Color _completeColorIcon;

        public bool IsComplete { get; private set; }

        /// <summary>
        /// Completion recolours both images with the colours passed in at construction and sets
        /// IsComplete.
        /// </summary>
        public void SetComplete() {
            _image.color = _completeColor;
            _iconImage.color = _completeColorIcon;
            IsComplete = true;
        }

        public void SetDiscovered() {
            _image.sprite = _discoveredSprite;
            if(_iconImage.sprite != null) {
                _iconImage.gameObject.SetActive(true);
            }
        }

        public void SetMainObjective() {

        }

        public MiniMapRoom(Image image, Image iconImage, Color completeColor, Color completeColorIcon, Sprite discoveredSprite, Sprite roomIconSprite) {
            _image = image;
            _iconImage = iconImage;
            _iconImage.sprite = roomIconSprite;
            _iconImage.gameObject.SetActive(false);
            _discoveredSprite = discoveredSprite;
            _completeColor = completeColor;
            _completeColorIcon= completeColorIcon;
        }
    }


    /// <summary>
    /// Stores dependencies only; the lookups happen in Initialize, which reads the graphicTransform
    /// set here.
    /// </summary>
    public MiniMapWidget(MapManager mapManager, RectTransform graphicTransform, GameObject roomTemplate, GameObject rightRoomLinkTemplate,
       GameObject topRoomLinkTemplate, GameObject playerIndicatorTemplate, Sprite discoveredRoomSprite,
        UIGraphicsScriptableObject uiGraphicsSo, Sprite[] roomIconSprites)
    {
        this.graphicTransform = graphicTransform;
        this._mapManager = mapManager;
        this._uiGraphicsSo = uiGraphicsSo;
        this._roomTemplate = roomTemplate;
        this._rightRoomLinkTemplate = rightRoomLinkTemplate;
        this._topRoomLinkTemplate = topRoomLinkTemplate;
        this._playerIndicatorTemplate = playerIndicatorTemplate;

        this._discoveredRoomSprite = discoveredRoomSprite;
    }

}
