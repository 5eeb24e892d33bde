/*
 * Replaces the 2D lights under this object with one light per entry of the given room's light
 * data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;

namespace Mitevel.TurnBasedEncounter
{
    /// <summary>
    /// Holds the current room's 2D lights, built from MapRoom.LightData when the isometric world
    /// is instantiated; the previous room's lights are destroyed first.
    /// </summary>
    public class LightManager : MonoBehaviour
    {
        private List<Light2D> _roomLights = new List<Light2D>();

        public void InstantiateRoomLights(MapRoom room)
        {
            // The previous room's lights are destroyed through their game objects and the list is
            // emptied, even when the new room has no light data.
            foreach (Light2D roomLight in _roomLights)
            {
                Destroy(roomLight.gameObject);
            }
            _roomLights.Clear();

            // A room with null light data ends up with no lights at all.
            if (room.LightData == null)
            {
                return;
            }

            foreach (RoomLightdata data in room.LightData)
            {
                Transform lightTransform = new GameObject("Room light").transform;
                // Each light is a new game object parented to this manager; the position is set in
                // world space after parenting, while the scale is local to the manager.
                lightTransform.SetParent(transform);
                lightTransform.position = new Vector3(data.positionX, data.positionY, data.positionZ);
                // The four stored components build the quaternion directly, in x, y, z, w order.
                lightTransform.rotation = new Quaternion(data.rotationX, data.rotationY, data.rotationZ, data.rotationW);
                lightTransform.localScale = new Vector3(data.scaleX, data.scaleY, data.scaleZ);

                Light2D roomLight = lightTransform.gameObject.AddComponent<Light2D>();
                roomLight.color = new Color(data.lightColorR, data.lightColorG, data.lightColorB, data.lightColorA);
                roomLight.intensity = data.lightIntensity;
                _roomLights.Add(roomLight);
            }
        }
    }
}
