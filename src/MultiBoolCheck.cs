/*
 * Marks off a fixed number of slots in order; the next-slot index doubles as the check count, and
 * a count of zero is fully checked at once.
 */
using System.Collections.Generic;
using UnityEngine;

public class MultiBoolCheck
{
    private List<bool> _checks;
    private int _nextCheck;

    public bool IsFullyChecked()
    {
        return _nextCheck >= _checks.Count;
    }

    public void Check()
    {
        // Calls past the end are ignored: with count 2, a third Check leaves CheckCount at 2.
        if (IsFullyChecked()) return;

        _checks[_nextCheck] = true;
        _nextCheck++;
    }

    public int CheckCount()
    {
        return _nextCheck;
    }

    public MultiBoolCheck(int count)
    {
        _checks = new();
        for (int index = 0; index < count; index++)
        {
            _checks.Add(false);
        }
    }

}
