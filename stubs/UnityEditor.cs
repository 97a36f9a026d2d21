// Stand-in for the Unity Editor's scripting API (UnityEditor): runs menu items, and builds asset bundles in the
// UnityEngine stand-in's plain format, from asset paths relative to the Unity project (the current directory).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MenuItem : Attribute
    {
        public readonly string menuItem;

        public MenuItem(string itemName) { menuItem = itemName; }
    }

    public struct AssetBundleBuild
    {
        public string assetBundleName;
        public string[] assetNames;
    }

    public enum BuildAssetBundleOptions { None }

    public enum BuildTarget { StandaloneWindows64 = 19 }

    public static class BuildPipeline
    {
        public static void BuildAssetBundles(string outputPath, AssetBundleBuild[] builds, BuildAssetBundleOptions options, BuildTarget targetPlatform)
        {
            foreach (AssetBundleBuild build in builds)
            {
                Dictionary<string, string> files = new Dictionary<string, string>();
                foreach (string asset in build.assetNames) files[asset] = File.ReadAllText(asset);
                AssetBundle.Write(Path.Combine(outputPath, build.assetBundleName), files);
            }
        }
    }

    public static class EditorApplication
    {
        /// <summary>Runs the static method that carries this MenuItem path, in any loaded assembly.</summary>
        public static bool ExecuteMenuItem(string menuItemPath)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException) { continue; }
                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        foreach (MenuItem item in method.GetCustomAttributes(typeof(MenuItem), false))
                        {
                            if (item.menuItem == menuItemPath) { method.Invoke(null, null); return true; }
                        }
                    }
                }
            }
            return false;
        }
    }
}
