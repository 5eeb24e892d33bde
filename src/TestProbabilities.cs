/*
 * Estimates by simulation the chance that throwing comparedResults.Count six-sided dice gives the
 * values in comparedResults in any order. With doubles set, it instead estimates the chance that
 * all the dice show the same face. Start runs CalculateProbability once. That method rolls
 * triesPerRound sets in each round, scores each round as the percentage of sets that match,
 * averages the rounds and logs the result both as a percentage and as roughly one in N.
 */
using System.Collections.Generic;
using UnityEngine;

public class TestProbabilities : MonoBehaviour
{
   public List<int> comparedResults = new List<int>();
    public int rounds;
    public int triesPerRound;
    public bool doubles;
    // Start is called before the first frame update
    void Start()
    {
        CalculateProbability();
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    private void CalculateProbability()
    {
        if (comparedResults == null) return;
        List<float> probabilityRounds = new List<float>();
        for (int r = 0; r < rounds; r++)
        {
            //Create random test round
            List<List<int>> testRounds = new List<List<int>>();
            for (int i = 0; i < triesPerRound; i++) // create testround
            {
                List<int> testResults = new List<int>();
                for (int k = 0; k < comparedResults.Count; k++)
                {
                    // The integer overload of Random.Range excludes its upper bound, so each die
                    // shows 1 to 6.
                    testResults.Add(Random.Range(1, 7));
                }

                testRounds.Add(testResults);
            }

            int testOkay = 0;
            // Sorting the target and each rolled set makes the comparison ignore order, so rolls
            // {5, 3} match the target {3, 5}.
            comparedResults.Sort();
            for (int i = 0; i < triesPerRound; i++)
            {
                testRounds[i].Sort();
                for (int k = 0; k < testRounds[i].Count; k++)
                {
                    // && binds tighter than ||, so a set fails at the first value that differs
                    // from the target, or, with doubles, at the first pair of neighbours that
                    // differ. With one die and doubles set, every set matches.
                    if (!doubles && comparedResults[k] != testRounds[i][k] || doubles && k < testRounds[i].Count-1 && testRounds[i][k] != testRounds[i][k + 1]) break;

                    if (k == testRounds[i].Count - 1)
                    {
                        testOkay++;
                    }
                }
            }

            // For example, 28 matches out of 1000 tries gives 2.8 percent.
            float probability = (testOkay / (float)triesPerRound) * 100f;

            probabilityRounds.Add(probability);
        }

        float combinedProbability = 0;
        for (int i = 0; i < rounds; i++)
        {
            combinedProbability += probabilityRounds[i];
        }

        float averageProbability = combinedProbability / rounds;

        // The "1 in N" figure is 100 divided by the average, so 2.8 percent is logged as 1/36.
        Debug.Log("Probability is " + averageProbability + "%" + "\nor 1/" + Mathf.RoundToInt(100f/averageProbability));

    }
}
