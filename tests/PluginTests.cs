/*
 * Exercises the IronSightBlurr plugin end to end through a scripted player Rig and checks three
 * things: the config file it writes, the console output it logs, and the IronSightBlurrEffect it
 * attaches to cameras. Each test instance gets its own temporary config folder and its own
 * captured console writer. The constructor must run in order: it finds the project root, points
 * the plugin's config path at the temp folder, installs the shader bundle, and only then builds
 * the Rig. Dispose reverses this so the next test starts with no shader, no redirected console and
 * no leftover files.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using FistVR;
using Soltemex.IronSightBlur;
using Soltemex.IronSightBlur.Example;
using Sodalite.Api;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Each test starts from an empty scene and config folder, with the bundle from the menu item beside the plugin.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Menu button captions; the load test compares them in order, so they must match exactly.
    /// </summary>
    const string Toggle = "IronSightBlurr: Toggle", Diagnose = "IronSightBlurr: Diagnose";
    /// <summary>
    /// xUnit builds a fresh instance per test, so each test writes its config into a new GUID
    /// folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly StringWriter log = new StringWriter();
    /// <summary>
    /// Kept so Dispose can restore the real console after the log capture.
    /// </summary>
    readonly TextWriter console = Console.Out;
    readonly Rig rig;

    public PluginTests()
    {
        // Climbs from the test binaries to the first ancestor holding Assets. Relative paths such
        // as Assets/IronSightBlurr.shader rely on this. With no such ancestor, GetDirectoryName
        // reaches null and Path.Combine throws.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "Assets"))) root = Path.GetDirectoryName(root);
        Directory.SetCurrentDirectory(root);
        // The assignment runs first, so the plugin's config path and the created folder are the
        // same temp directory.
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath = folder);
        Rig.InstallBundle();
        // Redirected before the Rig is built, so output from Load onward lands in log.
        Console.SetOut(log);
        rig = new Rig();
    }

    public void Dispose()
    {
        rig.Dispose();
        // Object.Destroy only takes effect at frame end, so a frame runs after each destroy until
        // Shader.Find no longer returns the blur shader.
        for (Shader shader; (shader = Shader.Find("Hidden/IronSightBlurr/NearOnly")) != null; Time.RunFrame()) UnityEngine.Object.Destroy(shader);
        Console.SetOut(console);
        // Recursive, so it also removes the project copy that the old-shader case creates.
        Directory.Delete(folder, true);
    }

    string ConfigPath { get { return Path.Combine(folder, "SoltemexDLL.IronSightBlurr.cfg"); } }

    string Log { get { return log.ToString(); } }

    /// <summary>
    /// Writes the config first, so Load reads it. The default empty text leaves every setting at
    /// its default. The Rig then grabs, aims and runs 30 frames before the effect is returned.
    /// </summary>
    IronSightBlurrEffect LoadAndAim(string config = "")
    {
        File.WriteAllText(ConfigPath, config);
        rig.Load();
        rig.Grab(true);
        rig.Aim();
        Rig.Frames(30);
        return rig.Effect;
    }

    [Fact]
    public void Load_WritesEveryDefaultFindsPIPScopeAndAddsTheButtonsOnce()
    {
        rig.Load();
        Rig.Frames(3);
        // A scene load after Load checks that the wrist buttons are not added a second time.
        SceneManager.LoadScene("Range");
        Rig.Frames(3);
        string[] defaults = { "Enabled = True", "ForceAim = False", "VisualizeNear = False", "DebugView = 0", "HeadRangeX = 0.05", "HeadRangeY = 0.25", "MinMuzzleDistance = 0.25", "MaxMuzzleDistance = 1.5", "MaxAimAngle = 45", "BlurDistance = 0.25", "TransitionWidth = 0.025", "BlurRadius = 10", "PIPScopeEyepieceRange = 0.3" };
        // The trailing newline stops a prefix match, so BlurRadius = 10 could not pass on a line
        // reading BlurRadius = 100.
        Assert.All(defaults, line => Assert.Contains(line + Environment.NewLine, File.ReadAllText(ConfigPath)));
        Assert.DoesNotContain("PIPScope type unavailable", Log);
        Assert.Equal(new[] { Toggle, Diagnose }, WristMenuAPI.Buttons.Select(button => button.Text));
    }

    [Fact]
    public void Load_KeepsAValueFromTheFileWithinItsRange()
    {
        // 99 is above the radius range and comes back clamped to 32.
        Assert.Equal(32f, LoadAndAim("[DepthOfField]\nBlurRadius = 99\n").Radius);
    }

    [Fact]
    public void Shader_FromTheMenuItemBundleLoadsAtRevision104()
    {
        rig.Load();
        Assert.Contains("shader=Hidden/IronSightBlurr/NearOnly; revision=104", Log);
        Assert.DoesNotContain("[Error", Log);
    }

    [Theory]
    [InlineData(null, "Near-only shader missing/unsupported")]
    [InlineData("100", "OLD SHADER BUNDLE")]
    public void Shader_MissingOrOldLeavesTheEffectOff(string revision, string error)
    {
        // Removing the bundle beside the plugin assembly gives the missing-shader case. The 100
        // case then rebuilds a bundle from a copied shader whose revision line is edited.
        File.Delete(Path.Combine(Path.GetDirectoryName(typeof(IronSightBlurr).Assembly.Location), "ironsightblurr-shaders"));
        if (revision != null)
        {
            string shader = File.ReadAllText("Assets/IronSightBlurr.shader").Replace("= 104", "= " + revision);
            // The working directory moves to the temp project, so InstallBundle builds from the
            // edited copy, not the real Assets folder.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(folder, "project")).FullName);
            File.WriteAllText(Directory.CreateDirectory("Assets").FullName + "/IronSightBlurr.shader", shader);
            Rig.InstallBundle();
        }
        // No effect component is returned when the shader is rejected.
        Assert.Null(LoadAndAim());
        Assert.Contains("[Error  :IronSightBlurr] " + error, Log);
    }

    [Fact]
    public void Aim_TurnsTheEffectOnWithTheConfigAndLoweringPassesFramesThrough()
    {
        IronSightBlurrEffect effect = LoadAndAim();
        Assert.True(effect.Active);
        Assert.Equal(new[] { 0.25f, 0.025f, 10f }, new[] { effect.Distance, effect.Transition, effect.Radius });
        // While aimed, every render call goes through the blur.
        Assert.Equal(effect.RenderCalls, effect.ProcessedCalls);
        Assert.StartsWith("_CameraDepthTexture 1024x1024", effect.DepthTextureInfo);
        rig.Lower();
        Rig.Frames(30);
        Assert.False(effect.Active);
        // After lowering, the 30 extra frames are rendered but not processed, so processed trails
        // by exactly 30.
        Assert.Equal(effect.RenderCalls - 30, effect.ProcessedCalls);
    }

    /// <summary>
    /// The first row is inside every limit. Each other row breaks exactly one: x 0.06 &gt; 0.05, y
    /// 0.26 &gt; 0.25, distance 0.2 &lt; 0.25, distance 1.6 &gt; 1.5, yaw 50° &gt; 45°.
    /// </summary>
    [Theory]
    [InlineData(0f, 0.04f, -0.6f, 40f, true)]
    [InlineData(0.06f, 0.04f, -0.6f, 0f, false)]
    [InlineData(0f, 0.26f, -0.6f, 0f, false)]
    [InlineData(0f, 0.04f, -0.2f, 0f, false)]
    [InlineData(0f, 0.04f, -1.6f, 0f, false)]
    [InlineData(0f, 0.04f, -0.6f, 50f, false)]
    public void Aim_CountsOnlyWithinAllFiveLimits(float x, float y, float z, float yaw, bool active)
    {
        LoadAndAim();
        rig.Aim(x, y, z, yaw);
        // The effect is already on, so one frame is enough to pick up the new pose.
        Rig.Frames(1);
        Assert.Equal(active, rig.Effect.Active);
    }

    [Theory]
    [InlineData("alternate grip", true)]
    [InlineData("part of the gun this hand holds", true)]
    [InlineData("part of the gun the other hand holds", false)]
    [InlineData("gun without a muzzle", false)]
    [InlineData("nothing", false)]
    public void Aim_FindsTheGunThroughWhatTheHandHolds(string held, bool active)
    {
        rig.Load();
        rig.Aim();
        FVRAlternateGrip grip = Rig.Child("Grip", rig.Pistol.transform).AddComponent<FVRAlternateGrip>();
        grip.PrimaryObject = rig.Pistol;
        FVRInteractiveObject part = Rig.Child("Slide", rig.Pistol.transform).AddComponent<FVRInteractiveObject>();
        if (held == "alternate grip") rig.LeftHand.CurrentInteractable = grip;
        if (held.StartsWith("part")) rig.LeftHand.CurrentInteractable = part;
        // A held part only counts when the gun records the same hand as the one holding it.
        if (held.StartsWith("part")) rig.Pistol.m_hand = held.Contains("this") ? rig.LeftHand : rig.RightHand;
        // Grabbed normally, but with no muzzle position there is no axis to measure the head
        // against.
        if (held == "gun without a muzzle") { rig.Grab(true); rig.Pistol.MuzzlePos = null; }
        Rig.Frames(30);
        Assert.Equal(active, rig.Effect.Active);
    }

    [Fact]
    public void Scope_LensAtTheHeadBlocksTheBlur()
    {
        LoadAndAim();
        rig.SetScope(true);
        Rig.Frames(1);
        Assert.False(rig.Effect.Active);
        rig.SetScope(false);
        Rig.Frames(1);
        Assert.True(rig.Effect.Active);
    }

    [Theory]
    [InlineData(true, true, false)]
    [InlineData(false, true, true)]
    [InlineData(true, false, true)]
    public void Scope_OnlyAnEnabledScopesShownBiocularLensBlocks(bool lensShown, bool scopeEnabled, bool active)
    {
        Renderer secondary = Rig.Child("SecondLens", rig.Scope.transform).AddComponent<Renderer>();
        rig.Scope.biocularSecondaryLensRenderer = secondary;
        secondary.enabled = lensShown;
        rig.Scope.enabled = scopeEnabled;
        // With the main lens cleared, only the secondary lens can block, and it is moved onto the
        // head after loading.
        rig.Scope.lensRenderer = null;
        LoadAndAim();
        secondary.transform.position = rig.Head.position;
        Rig.Frames(1);
        Assert.Equal(active, rig.Effect.Active);
    }

    [Theory]
    [InlineData("PIPScope_Camera", false)]
    [InlineData("render texture", false)]
    [InlineData("PIPScope_MainCamera", true)]
    [InlineData("head", true)]
    public void Cameras_OnlyPlayerViewsGetTheEffect(string kind, bool gets)
    {
        // The main PIPScope camera hangs off the rig root rather than the head, yet still counts
        // as a player view.
        Camera camera = Rig.Child(kind, kind == "PIPScope_MainCamera" ? rig.Root.transform : rig.Head).AddComponent<Camera>();
        if (kind == "PIPScope_Camera") camera.gameObject.AddComponent<PIPScope_Camera>();
        if (kind == "PIPScope_MainCamera") camera.gameObject.AddComponent<PIPScope_MainCamera>();
        if (kind == "render texture") camera.targetTexture = new RenderTexture(64, 64);
        LoadAndAim();
        // Passes only if the camera has the component and it is active.
        Assert.Equal(gets, camera.GetComponent<IronSightBlurrEffect>() != null && camera.GetComponent<IronSightBlurrEffect>().Active);
    }

    [Fact]
    public void Toggle_SavesEnabledAndStopsTheEffectUntilClickedAgain()
    {
        IronSightBlurrEffect effect = LoadAndAim();
        rig.Click(Toggle);
        Assert.Contains("Enabled = False", File.ReadAllText(ConfigPath));
        Assert.Contains("IronSightBlurr OFF", Log);
        // Thirty frames show the effect stays off rather than turning back on.
        Rig.Frames(30);
        Assert.False(effect.Active);
        rig.Click(Toggle);
        Rig.Frames(1);
        Assert.True(effect.Active);
        Assert.Contains("Enabled = True", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void Diagnose_LogsTheStateTheGunAndTheEffectCamera()
    {
        LoadAndAim();
        rig.Click(Diagnose);
        // The axes match the Rig's default aim pose, which is the first row of the limits theory.
        Assert.Contains("IronSightBlurr 1.0.6: Active; Pistol; head in muzzle axes=(0.000, 0.040, -0.600)", Log);
        Assert.Contains("Hand=RightHand; interactable=Pistol (FistVR.FVRFireArm)", Log);
        Assert.Contains("Effect camera=EyeCam; active=True; renderCalls=29; processedCalls=29; depthTexture=_CameraDepthTexture 1024x1024", Log);
        Assert.Contains("Available camera=EyeCam; isEyeCam=True", Log);
        Assert.DoesNotContain("near clipping plane", Log);
        // A near plane of 0.3 lies beyond the 0.25 blur distance, which triggers the warning.
        rig.Eye.nearClipPlane = 0.3f;
        rig.Click(Diagnose);
        Assert.Contains("BlurDistance is at/before the near clipping plane", Log);
    }

    [Fact]
    public void DiagnosticsFromTheConfig_ReachTheEffectAndItsShader()
    {
        // ForceAim turns the effect on with no grab or aim.
        File.WriteAllText(ConfigPath, "[Diagnostics]\nForceAim = true\nVisualizeNear = true\nDebugView = 2\n");
        rig.Load();
        Rig.Frames(30);
        IronSightBlurrEffect effect = rig.Effect;
        Assert.True(effect.Active && effect.VisualizeNear);
        Assert.Equal(2, effect.DebugView);
        // The material is private, so reflection reads it to check the shader received the values.
        Material material = (Material)typeof(IronSightBlurrEffect).GetField("material", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(effect);
        Assert.Equal(new[] { 1f, 2f }, new[] { material.GetFloat("_VisualizeNear"), material.GetFloat("_DebugView") });
    }

    /// <summary>
    /// A 0.5 transition is capped at the 0.1 distance. A zero radius leaves nothing to draw, so
    /// frames pass unprocessed while the effect stays active, unless VisualizeNear has it draw
    /// anyway.
    /// </summary>
    [Theory]
    [InlineData("[DepthOfField]\nBlurDistance = 0.1\nTransitionWidth = 0.5\n", 0.1f, 0.1f, true)]
    [InlineData("[DepthOfField]\nBlurRadius = 0\n", 0.25f, 0.025f, false)]
    [InlineData("[DepthOfField]\nBlurRadius = 0\n[Diagnostics]\nVisualizeNear = true\n", 0.25f, 0.025f, true)]
    public void Effect_CapsTheTransitionAndPassesThroughWithNothingToDraw(string config, float distance, float transition, bool processed)
    {
        IronSightBlurrEffect effect = LoadAndAim(config);
        Assert.True(effect.Active);
        Assert.Equal(new[] { distance, transition }, new[] { effect.Distance, effect.Transition });
        Assert.Equal(processed, effect.ProcessedCalls > 0);
    }

    [Fact]
    public void Refresh_SceneLoadTearsDownReloadsTheFileAndRebinds()
    {
        IronSightBlurrEffect old = LoadAndAim();
        // The file is edited before the scene load, so a 0.4 distance proves the reload rereads
        // it.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("BlurDistance = 0.25", "BlurDistance = 0.4"));
        SceneManager.LoadScene("Range");
        Rig.Frames(1);
        // Unity's overloaded == reports destroyed objects as null, which Assert.Null would not
        // see.
        Assert.True(old == null);
        Rig.Frames(30);
        Assert.True(rig.Effect.Active);
        Assert.Equal(0.4f, rig.Effect.Distance);
    }

    [Fact]
    public void Refresh_ARebuiltRigIsRebound()
    {
        IronSightBlurrEffect old = LoadAndAim();
        // Building a second Rig while the first exists must move the effect onto the new one.
        using (Rig rebuilt = new Rig())
        {
            rebuilt.Grab(true);
            rebuilt.Aim();
            Rig.Frames(30);
            Assert.True(old == null);
            Assert.True(rebuilt.Effect.Active);
        }
    }

    [Fact]
    public void Teardown_DestroyingThePluginRemovesItsButtonsAndEndsTheRefreshes()
    {
        IronSightBlurrEffect effect = LoadAndAim();
        UnityEngine.Object.Destroy(rig.Plugin);
        Rig.Frames(1);
        Assert.Empty(WristMenuAPI.Buttons);
        Assert.True(effect == null);
        SceneManager.LoadScene("Range");
        // Nothing is logged for this scene load once the plugin is destroyed.
        Assert.DoesNotContain("Scene loaded", Log);
    }
}
