/// <summary>
/// Team identifier numbered from its own static counter, starting at 1.
/// </summary>
public class TeamID : ID
{
    private static int lastID;

    public TeamID()
    {
        SetID();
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
}
