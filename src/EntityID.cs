/*
 * Entity identifiers numbered from a static counter shared by every EntityID, so the first
 * generated one is 1. A value of -1 marks an unreal ID, and the shared fake instance is handed
 * back when parsing fails.
 */
using System;
using Mitevel.Logging;

[Serializable]
public class EntityID : ID
{
    public static EntityID fake = new EntityID(false);

    private static int lastID;

    public bool immaterial = false;
    public bool invisible = false;

    public EntityID()
    {
        SetID();
    }

    public EntityID(bool isReal) 
    {
        if (isReal)
        {
            SetID();
            return;
        }

        Value = -1;
    }

    public EntityID(int value) 
    {
        // An explicit value does not advance the counter, so later generated IDs can coincide with
        // it.
        Value = value;
    }

    protected override void SetID()
    {
        lastID++;
        Value = lastID;
    }

    public override bool IsReal()
    {
        return Value >= 0;
    }

    public override string ToString()
    {
        return Value.ToString();
    }

    public static EntityID FromString(string s)
    {
        int i = -1;
        if (!int.TryParse(s, out i))
            i = -1;

        // The text "-1" also ends here, because -1 doubles as the parse-failure marker.
        if(i == -1)
        {
            WLog.LogError("Can't parse string " + s + " to entity id", WLog.LogLevel.fundamental);
            return EntityID.fake;
        }

        return new EntityID(i);
    }
}
