/*
 * Shows or hides the first child of the shop interactable according to whether the menu header
 * reports the shop menu as locked, checked at the end of the frame after each ping.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Localization.Components;
using Mitevel.Coroutines;

public class DeelerDisappearsWhenShopIsLocked : MonoBehaviour
{
    [SerializeField] private MenuHeader _menuHeader;
    [SerializeField] private Transform _shopInteractable;

    public void PingDeelerInteractable()
    {
        CoroutineManager.Instance.CallCoroutine(PingDeelerInteractableRoutine());
    }

    private IEnumerator PingDeelerInteractableRoutine()
    {
        // The lock state is read after this frame's rendering rather than at the moment of the
        // ping.
        yield return new WaitForEndOfFrame();
        _shopInteractable.GetChild(0).gameObject.SetActive(!_menuHeader.IsMenuLocked(MenuHeader.eMenu.SHOP));
    }

    void Update()
    {

    }
}
