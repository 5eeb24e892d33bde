using System.Collections.Generic;
using UnityEngine;
using Mitevel.Transposition;

/// <summary>
/// One tutorial tooltip, shown as one or more pages.
/// </summary>
[System.Serializable]
public class FTUETooltipData
{
	/// <summary>
	/// Will be used as translation id
	/// </summary>
	public string id;
	public string title;
	public Vector2 position;
	public float timeBeforeDisplay;
	public bool blocksStorytellingEventProgression;

	public float screenFaderOpacity;

	public bool blocksAllInput;
	public bool stopsTime;

	/// <summary>
	/// Saves the player's state on tooltip close to resume where they were at, story-wise. Useful when there are tooltips over the game's dialogue boxes
	/// </summary>
	public bool saveCharacterStateOnClose;
	public bool forceFullSaveOnClose;

	/// <summary>
	/// Id of the tooltip to open after this one.
	/// </summary>
	public string followUpTooltip;

	//Set this back to default after the event so you can have events farther away with different zoom levels
	public float forceCameraOrthoSize;

	/// <summary>
	/// Marks the tooltip as optional to the tutorial flow.
	/// </summary>
	public bool nonEssential;

	public List<FTUETooltipPageData> tooltipPages;
}

/// <summary>
/// One page of a tooltip; mask and fader fields set what stays visible and clickable while it
/// shows.
/// </summary>
[System.Serializable]
public class FTUETooltipPageData
{
	public string text;

	/// <summary>
	/// Defaults to the screen centre when not set in the inspector.
	/// </summary>
	public UIUtility.Anchor tooltipAnchor = UIUtility.Anchor.MID_MID;
	public Vector2 positionOverride;
	public Vector2 worldPosition;

	public UIUtility.Anchor maskAnchor = UIUtility.Anchor.MID_MID;
	public bool lockDragNDrop;
	public float screenFaderOpacity;
	public bool useFaderMasking;
	public Vector2 maskWorldPosition;
	public Rect maskRect;
	public bool blocksAllInput;
	public bool hideMaskOnMaskHover;
	public bool releaseInputBlockOnMaskHover;
	public float forceCameraOrthoSize;

	/// <summary>
	/// Id of the text to be used as constraint - for the generically defined classic ones
	/// </summary>
	public string tooltipConstraintText;
	public FTUEAction inputConstraint;
	public FTUEAction closureEvent;
	public FTUECameraMovement cameraMovement;
}

/// <summary>
/// Camera move for a page; only the field matching movementType is meant to be read.
/// </summary>
[System.Serializable]
public class FTUECameraMovement
{
	public enum MovementType
	{
		NONE,
		MOVE_TO_WORLD_POSITION,
		MOVE_TO_POSITION2D,
		MOVE_TO_ENTITY
	}

	public MovementType movementType;

	/// <summary>
	/// Position (in world coordinates) on which to center the camera
	/// </summary>
	public Vector3 worldPosition;

	/// <summary>
	/// Position (in 2D coordinates) on which to center the camera
	/// </summary>
	public Vector2 position2D;

	/// <summary>
	/// Id of the entity on which to center the camera
	/// </summary>
	public string entityId;
	/// <summary>
	/// Tags of the entity on which to center the camera
	/// </summary>
	public TranspositionEntity.EntityTags entityTags;
}

/// <summary>
/// Ties a tutorial id to a tooltip, game event or storytelling event via eventId.
/// </summary>
[System.Serializable]
public class FTUEEvent
{
	public enum EventType
	{
		tooltipOnly,
		gameEvent,
		storytellingEvent
	}
	public string id;
	public EventType eventType;
	public string eventId;
}
