// Stand-in for Unity's UnityEngine.Application and UnityEngine.Resources: a player build (isEditor false) whose save folder is GAME_DATA_PATH, whose Quit
// ends EngineLoop.Run, and whose Resources are the files under Assets/Resources beside the program (text files as TextAsset, images as blank sprites).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static string version { get { return "1.0"; } }
        public static int targetFrameRate { get; set; } = -1;

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Path.GetTempPath(), "game-data");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit()
        {
            Quit(0);
        }

        public static void Quit(int exitCode)
        {
            EngineLoop.quitRequested = true;
        }

        public static void OpenURL(string url)
        {
            Console.Out.WriteLine("OpenURL: " + url);
        }
    }

    public static class Resources
    {
        static readonly string[] textExtensions = { ".json", ".txt", ".csv", ".xml", ".bytes", ".html", ".htm", ".yaml", ".md" };
        static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".psd", ".tga" };

        static string Root
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Assets", "Resources"); }
        }

        // An asset of the type asked for made from the file, or null when the file is not of that kind.
        static Object FromFile(string file, Type type)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            Object asset = null;
            if (Array.IndexOf(textExtensions, extension) >= 0 && type.IsAssignableFrom(typeof(TextAsset)))
            {
                byte[] bytes = File.ReadAllBytes(file);
                asset = new TextAsset(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'), bytes);
            }
            else if (Array.IndexOf(imageExtensions, extension) >= 0)
            {
                if (type.IsAssignableFrom(typeof(Texture2D)))
                    asset = new Texture2D();
                else if (type.IsAssignableFrom(typeof(Sprite)))
                    asset = new Sprite();
            }
            if (asset != null)
                asset.name = name;
            return asset;
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        // The file at that path (without its extension) under Assets/Resources; null when there is none.
        public static Object Load(string path, Type systemTypeInstance)
        {
            string full = Path.Combine(Root, path ?? "");
            string directory = Path.GetDirectoryName(full);
            if (!Directory.Exists(directory))
                return null;
            string name = Path.GetFileName(full);
            var files = Directory.GetFiles(directory, name + ".*");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                if (Path.GetFileNameWithoutExtension(file) != name)
                    continue;
                Object asset = FromFile(file, systemTypeInstance);
                if (asset != null)
                    return asset;
            }
            return null;
        }

        public static Object[] LoadAll(string path)
        {
            return LoadAll(path, typeof(Object));
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            foreach (Object asset in LoadAll(path, typeof(T)))
                found.Add((T)asset);
            return found.ToArray();
        }

        // Every asset of that type in the folder at that path and its subfolders; empty when there is none.
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var found = new List<Object>();
            string folder = Path.Combine(Root, path ?? "");
            if (!Directory.Exists(folder))
                return found.ToArray();
            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                Object asset = FromFile(file, systemTypeInstance);
                if (asset != null)
                    found.Add(asset);
            }
            return found.ToArray();
        }

    }
}
