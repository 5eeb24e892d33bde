public enum InputLockLevel
{
    /// <summary>
    /// Members use default ordered integers, so inserting a member changes the values of those
    /// after it.
    /// </summary>
    UNLOCKED,
    
    //Camera can still move
    CAMERA_ONLY,
    SOFT_LOCKED,
    
    //Used in editor, map editor, entity editor, etc.
    EDIT_MODE,
    HARD_LOCKED,
    
    //Used during level transitions. Camera can't move.
    LOADING
}
