/*
 * Reads every .cs file under Assets/_Scripts and its subfolders when the object starts, sums their
 * line counts and logs the total once.
 */
using UnityEngine;
using System.Linq;
using System.IO;

public class CountLines : MonoBehaviour
{
    private void Start()
    {
        var files = Directory.GetFiles("Assets/_Scripts/", "*.cs", SearchOption.AllDirectories)
                                            .Select(file => new { file, fileText = File.ReadAllLines(file) });

        int fileCount = files.Sum(f => f.fileText.Length);

        WLog.Log("Number of lines of code = " + fileCount);
    }

    void Update()
    {
        
    }
}
