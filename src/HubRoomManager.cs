/*
 * Switches between hub room panels behind a full-screen fader image animated with DOTween. Awake
 * indexes the serialized rooms by id; DisplayRoom fades or cuts to black, activates only the
 * requested room, then fades back in and runs the callback, while HideRoom fades to black and
 * deactivates every room. ToggleRoomInternal is the shared final step of both paths.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class HubRoomManager : MonoBehaviour
{
    public const string TRANSPO_ROOM = "transpo_room";

    [SerializeField] public HubRoom[] _rooms;
    [SerializeField] private Image _fader;
    private float _fadeTime = 1f;

    private Dictionary<string, CanvasGroup> _roomDict;

    private void Awake()
    {
        // With no rooms assigned the dictionary stays null; a repeated room id makes Add throw.
        if (_rooms != null)
        {
            _roomDict = new Dictionary<string, CanvasGroup>();
            foreach (var room in _rooms)
            {
                _roomDict.Add(room.id, room.cg);
            }
        }
    }

    #region 1. Display Rooms

    public void ForceFadeOut()
    {
        // Nothing to clear when the fader is already hidden and fully transparent; otherwise it
        // snaps to opaque black and fades out over _fadeTime.
        if (_fader.gameObject.activeInHierarchy == false && _fader.color.a == 0) return;
        _fader.gameObject.SetActive(true);
        _fader.color = Color.black;
        _fader.DOFade(0, _fadeTime).OnComplete(() => { _fader.gameObject.SetActive(false); });
    }

    // ----------------- STATEFUL -------------------
    // Display a room with:
    // - black screen
    // use this when entering a new room
    public void DisplayRoom(string roomId, bool instantBlack, Action callback = null)
    {
        _fader.gameObject.SetActive(true);
        // A null or empty id means no room: the call becomes HideRoom with the same callback.
        if (string.IsNullOrEmpty(roomId))
        {
            HideRoom(callback);
            return;
        }
        
        if (!instantBlack)
        {
            // Starts transparent so the fade to black is visible; the room switch happens only
            // once the screen is fully black.
            _fader.color = Color.clear;
            _fader.DOFade(1, _fadeTime).OnComplete(() =>
            {
                ToggleRoomInternal(roomId, true, true, callback);
            });
        }
        else
        {
            _fader.color = Color.black;
            ToggleRoomInternal(roomId, true, true, callback);
        }

    }
    private void ToggleRoomInternal(string roomId, bool on, bool fadeOut, Action callback)
    {
        // The id check is skipped when hiding; an unknown id only logs an error, yet the fade-out
        // and callback below still run.
        if (_roomDict.ContainsKey(roomId) || on == false)
        {
            HideAll();
            // All rooms are deactivated first, so at most one room is active afterwards.
            if (on) _roomDict[roomId].gameObject.SetActive(on);
        }
        else
        {
            WLog.LogError("Background images doesn't contain roomid " + roomId, WLog.LogLevel.fundamental);
        }

        if (fadeOut)
        {
            _fader.DOFade(0, _fadeTime).OnComplete(() =>
            {
                _fader.gameObject.SetActive(false);
                callback?.Invoke();
            });
        }
        else
        {
            _fader.gameObject.SetActive(false);
            callback?.Invoke();
        }
    }
    #endregion

    #region 2. Hide Rooms
    // ----------------- STATEFUL -------------------
    // Hide the room by
    // - fading to black
    // - setting the relevant room to false
    // use this when exiting a room
    public void HideRoom(Action callback = null)
    {
        _fader.gameObject.SetActive(true);
        // Passes an empty id with on set to false, which only deactivates all rooms before fading
        // back in.
        _fader.DOFade(1, _fadeTime).OnComplete(() => { ToggleRoomInternal("", false, true, callback); });
    }
    private void HideAll()
    {
        foreach (var roomCg in _roomDict.Values)
        {
            if (roomCg.gameObject.activeInHierarchy)
                roomCg.gameObject.SetActive(false);
        }
    }
    #endregion

}

/// <summary>
/// Inspector-editable pairing of a room id with the canvas group whose object is toggled; the
/// parameterless constructor gives an empty id and no group.
/// </summary>
[System.Serializable]
public class HubRoom
{
    public string id;
    public CanvasGroup cg;

    public HubRoom(string id, CanvasGroup cg)
    {
        this.id = id;
        this.cg = cg;
    }

    public HubRoom()
    {
        id = "";
        cg = null;
    }
}
