/*
 * Debug switches for hub travel. Enabling the maintenance bypass sets a global flag, removes the
 * Maintenance time event, re-enables travel, refreshes the area map and saves hub data. Disabling
 * it only clears the flag. UnlockAllAreas unlocks each locked area and then restarts the scene.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Debugging;
using Mitevel.Patterns;
public class DebugNavigation : MonoBehaviour
{
    private AreaMapMenu _areaMapMenu;
    private GameState _gameState;
    private SceneLoader _sceneLoader;

    private void Awake()
    {
        _areaMapMenu = FindObjectOfType<AreaMapMenu>();
        _gameState = FindObjectOfType<GameState>();
        _sceneLoader = FindObjectOfType<SceneLoader>();
    }

    public void SetIgnoringMaintenance(bool state)
    {
        if (!state)
        {
            Singleton<DebugParameters>.Instance.IgnoreMaintenance = false;
            return;
        }
        
        Singleton<DebugParameters>.Instance.IgnoreMaintenance = true;
        
        List<TimeEvent> timeEvents = _gameState.hubState.timeState.timeEvents;
        // Only the first event with this id is removed.
        int maintenanceIndex = timeEvents.FindIndex(x => x.Id == "Maintenance");
        if (maintenanceIndex >= 0)
        {
            timeEvents.RemoveAt(maintenanceIndex);
        }

        _gameState.hubState.travelEnabled = true;
        _areaMapMenu.DebugUpdateMaintenanceState();
        _gameState.SaveHubData();
    }

    public void UnlockAllAreas()
    {
        if (_gameState.areaMap is null)
        {
            // With no area map, nothing is unlocked and the scene is not restarted.
            return;
        }
        foreach (string areaId in _gameState.areaMap.Areas.Keys)
        {
            // areaStates is indexed directly, so an area id with no hub state throws
            // KeyNotFoundException.
            if (_gameState.hubState.areaStates[areaId].travelUnlocked)
            {
                continue;
            }
            _areaMapMenu.UnlockAreaTravel(areaId, true);
        }
        
        // The restart happens even when every area was already unlocked.
        _sceneLoader.RestartScene();
    }
}
