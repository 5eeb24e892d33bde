/*
 * Sorts patient ids for one area into available and unavailable lists; the constructor starts both
 * lists empty, so AddPatient can append at once.
 */
using System.Collections.Generic;

public class AreaPatientState
{
    public List<string> availablePatients;
    public List<string> unavailablePatients;

    public void AddPatient(string id, bool available)
    {
        if (available)
        {
            availablePatients.Add(id);
        }
        else
        {
            unavailablePatients.Add(id);
        }
    }

    public AreaPatientState()
    {
        availablePatients = new List<string>();
        unavailablePatients = new List<string>();
    }
}
