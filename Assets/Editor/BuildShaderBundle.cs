// Unity Editor menu item: builds the bundle that the plugin loads from beside its DLL.
using System.IO;
using UnityEditor;

namespace Soltemex.IronSightBlur
{
    public static class BuildShaderBundle
    {
        [MenuItem("Tools/IronSightBlurr/Build Shader Bundle")]
        private static void Build()
        {
            Directory.CreateDirectory("AssetBundles");
            AssetBundleBuild build = new AssetBundleBuild { assetBundleName = "ironsightblurr-shaders", assetNames = new[] { "Assets/IronSightBlurr.shader" } };
            BuildPipeline.BuildAssetBundles("AssetBundles", new[] { build }, BuildAssetBundleOptions.None, BuildTarget.StandaloneWindows64);
        }
    }
}
