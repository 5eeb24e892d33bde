using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class DirectoryManipulation
{
    public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overridesExisting)
    {
        // The whole destination tree is deleted before copying, including files absent from the
        // source.
        if (overridesExisting && Directory.Exists(sourceDirName))
        {
            DirectoryInfo directoryToDestroy = new DirectoryInfo(destDirName);
            if (directoryToDestroy.Exists)
                directoryToDestroy.Delete(true);
        }

        //  Get the subdirectories for the specified directory.
        DirectoryInfo dir = new DirectoryInfo(sourceDirName);

        // This check runs after the delete, which is skipped when the source is missing, so the
        // destination is kept.
        if (!dir.Exists)
            throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);

        DirectoryInfo[] dirs = dir.GetDirectories();
        // If the destination directory doesn't exist, create it.
        if (!Directory.Exists(destDirName))
            Directory.CreateDirectory(destDirName);

        // Get the files in the directory and copy them to the new location.
        FileInfo[] files = dir.GetFiles();
        foreach (FileInfo file in files)
        {
            string temppath = Path.Combine(destDirName, file.Name);
            // Overwrite is false, so a file already present in the destination throws IOException.
            file.CopyTo(temppath, false);
        }

        // If copying subdirectories, copy them and their contents to new location.
        if (copySubDirs)
        {
            foreach (DirectoryInfo subdir in dirs)
            {
                string temppath = Path.Combine(destDirName, subdir.Name);
                DirectoryCopy(subdir.FullName, temppath, copySubDirs, overridesExisting);
            }
        }
    }
}
