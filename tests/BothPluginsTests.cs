// What the two plugins do alike, each through its own file.
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using PersonPlugin = SubsurfaceScatteringSkinBeta_PersonAtom_ValroLin.SSSSkin_ValroLin;
using SessionPlugin = SubsurfaceScatteringSkinBetaSessionPlugin_ValroLin.SSSSkin_ValroLin;

/// <summary>
/// Runs each shared behaviour once for each plugin kind, "person" and "session", as xUnit theories
/// built on the helpers in PluginRun. A test starts a plugin with Start or StartElsewhere, may
/// restore settings by name, and runs frames. It then checks the command strings recorded on named
/// cameras and the host's error log. The shader tests put one kind's bundle beside the other kind's
/// plugin file, so that a missing bundle can be told apart from one that lacks the mask shader.
/// Host.BuildScene resets the scene between the stages of one test.
/// </summary>
public class BothPluginsTests : PluginRun
{
    /// <summary>
    /// Expected log text when the bundle loads but lacks the mask shader. The double space is part
    /// of the text, so the substring match depends on it.
    /// </summary>
    const string NoMaskShader = "Not found location in  assetbundle";
    /// <summary>
    /// Expected log text when no bundle loads at all. The first test requires this text without
    /// NoMaskShader, which keeps the two failures apart.
    /// </summary>
    const string NoShader = "main.Failed to load shader";

    /// <summary>
    /// Gives the opposite kind, so a test can hand a plugin the other kind's bundle, which these
    /// tests show lacks the mask shader this plugin needs.
    /// </summary>
    static string Other(string kind) => kind == "person" ? "session" : "person";

    // Starts the plugin with its file in another folder, which holds the given bundle file under the plugin's bundle name.
    MVRScript StartElsewhere(string kind, string bundle, params string[] settings)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // With null, nothing is copied. Otherwise the file is renamed to this kind's bundle name,
        // so the plugin finds a file with the right name but the other kind's content.
        if (bundle != null) File.Copy(bundle, Path.Combine(folder, Path.GetFileName(Bundle(kind))));
        var plugin = Host.AddPlugin(kind);
        // Repointing the manager's "plugin#0" path is what moves the plugin's file into the
        // temporary folder. It happens before the start frames, which is when the bundle beside
        // that path is sought.
        plugin.manager.plugins["plugin#0"] = Path.Combine(folder, "plugin.cs");
        // Settings are restored before the start frames, so a restored shader path is already set
        // when loading begins.
        foreach (var setting in settings) Host.Restore(plugin, setting);
        Scene.RunFrames(Host.StartFrames);
        return plugin;
    }

    [Theory, InlineData("person"), InlineData("session")]
    public void TheBundleBesideThePluginLoads_AndAMissingOneOrOneWithoutTheMaskShaderIsLogged(string kind)
    {
        var plugin = Start(kind);
        Assert.Equal("", ErrorLog);
        Assert.Equal(Bundle(kind), Param<JSONStorableUrl>(plugin, "shader").val);
        Assert.NotEmpty(Commands("MainCamera"));

        Host.BuildScene();
        // With no bundle at all, only the general failure is logged and the main camera records
        // nothing.
        StartElsewhere(kind, null);
        Assert.Contains(NoShader, ErrorLog);
        Assert.DoesNotContain(NoMaskShader, ErrorLog);
        Assert.Empty(Commands("MainCamera"));

        Host.BuildScene();
        // A file with the right name but the wrong content logs the mask-shader message, and the
        // camera still records nothing.
        StartElsewhere(kind, Bundle(Other(kind)));
        Assert.Contains(NoMaskShader, ErrorLog);
        Assert.Empty(Commands("MainCamera"));
    }

    [Theory, InlineData("person"), InlineData("session")]
    public void AShaderPathRestoredFromASceneIsTriedFirst(string kind)
    {
        // The restored path names this kind's real bundle, while the file beside the plugin is the
        // wrong one. A clean log therefore shows that the restored path was tried first.
        var plugin = StartElsewhere(kind, Bundle(Other(kind)), "shader=" + Bundle(kind));
        Assert.Equal("", ErrorLog);
        Assert.Equal(Bundle(kind), Param<JSONStorableUrl>(plugin, "shader").val);
        Assert.NotEmpty(Commands("MainCamera"));

        Host.BuildScene();
        // In the reverse case, the restored path holds the other kind's bundle, so the mask-shader
        // message is logged. The plugin then falls back to its own bundle, and the URL is
        // rewritten to that bundle's path.
        plugin = Start(kind, "shader=" + Bundle(Other(kind)));
        Assert.Contains(NoMaskShader, ErrorLog);
        Assert.DoesNotContain(NoShader, ErrorLog);
        Assert.Equal(Bundle(kind), Param<JSONStorableUrl>(plugin, "shader").val);
        Assert.NotEmpty(Commands("MainCamera"));
    }

    [Theory, InlineData("person"), InlineData("session")]
    public void TheScreenshotCamerasGetTheEffectOnlyWithTheirToggleOnAndWhileEnabled(string kind)
    {
        var plugin = Start(kind);
        Assert.Empty(Commands("LoResScreenshotCamera"));
        Camera("LoResScreenshotCamera").enabled = true;
        // One frame after the camera is enabled is enough for its buffer to be filled.
        Scene.RunFrames(1);
        Assert.Contains("SetGlobalTexture _BlurTex _CPSSSSSBlur2", Commands("LoResScreenshotCamera"));
        Assert.Empty(Commands("HiResScreenshotCamera"));

        // Turning the toggle off empties the buffer even though the camera stays enabled.
        Restore(plugin, "SSS on Screenshot Camera=false");
        Assert.Empty(Commands("LoResScreenshotCamera"));
    }

    [Theory, InlineData("person"), InlineData("session")]
    public void TheWindowAndHudCamerasGetTheEffectOnlyWithTheirTogglesOn(string kind)
    {
        var plugin = Start(kind);
        // With its toggle off, the HUD camera already holds exactly one buffer, but that buffer
        // records no commands.
        Assert.Single(Buffers("MiniCamera"));
        Assert.Empty(Commands("MiniCamera"));
        Assert.Empty(Commands("MainWindowCamera"));

        // Each toggle governs only its own camera: the HUD toggle fills MiniCamera, and
        // MainWindowCamera stays empty until its own toggle is set.
        Restore(plugin, "SSS on Window Camera HUD=true");
        Assert.NotEmpty(Commands("MiniCamera"));
        Assert.Empty(Commands("MainWindowCamera"));
        Restore(plugin, "SSS on Window Camera=true");
        Assert.NotEmpty(Commands("MainWindowCamera"));
    }

    [Theory, InlineData("person"), InlineData("session")]
    public void DisableRemovesTheBuffers_AndEnableBringsThemBackOnEveryCamera(string kind)
    {
        var plugin = Start(kind, "SSS on Window Camera=true", "SSS on Window Camera HUD=true");
        Camera("HiResScreenshotCamera").enabled = true;
        // Five frames pass after the disable. Every listed camera must then be empty, and
        // MiniCamera must have no buffer left.
        plugin.enabled = false;
        Scene.RunFrames(5);
        foreach (var camera in new[] { "MainCamera", "HiResScreenshotCamera", "MiniCamera", "MainWindowCamera" })
            Assert.Empty(Commands(camera));
        Assert.Empty(Buffers("MiniCamera"));

        plugin.enabled = true;
        Scene.RunFrames(1);
        foreach (var camera in new[] { "MainCamera", "HiResScreenshotCamera", "MiniCamera", "MainWindowCamera" })
            Assert.Contains("SetGlobalTexture _BlurTex _CPSSSSSBlur2", Commands(camera));
    }

    [Theory, InlineData("person"), InlineData("session")]
    public void SetupTexture2DChooserGivesAnotherScriptARegisteredUrlWhoseFileLoadsThroughTheCallback(string kind)
    {
        // The chooser is set up on a bare script on the second Person, so no running plugin
        // instance is involved.
        var other = Persons()[1].gameObject.AddComponent<MVRScript>();
        Texture2D loaded = null;
        var url = kind == "person"
            ? PersonPlugin.SetupTexture2DChooser(other, "Skin Map", "", false, tex => loaded = tex)
            : SessionPlugin.SetupTexture2DChooser(other, "Skin Map", "", false, tex => loaded = tex);
        // The returned URL must be the same parameter that is registered on the other script under
        // the given name.
        Assert.Same(url, other.GetParam("Skin Map"));

        // Restoring a file path triggers the load. The callback receives a texture named after the
        // file, with clamped wrapping and trilinear filtering.
        Host.Restore(other, "Skin Map=" + ImageFile("UserSkinMap"));
        Assert.Equal("UserSkinMap", loaded.name);
        Assert.Equal(TextureWrapMode.Clamp, loaded.wrapMode);
        Assert.Equal(FilterMode.Trilinear, loaded.filterMode);
    }

    [Theory, InlineData("person"), InlineData("session")]
    public void TheSamplingResolutionScalesOnlyTheMainCamerasBlurTargets_UnderACommaCultureToo(string kind)
    {
        // The German culture writes decimals with a comma, while the setting uses a dot. The
        // 960x540 result therefore shows that 0.50 is still read as a half. Dispose restores the
        // culture afterwards.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        Start(kind, "StorableChooser=0.50", "SSS on Window Camera=true");
        var main = Commands("MainCamera");
        // At 0.50, the main camera's 1920x1080 blur targets become 960x540. The source target, and
        // the window camera's blur target, keep -1x-1, which requests the camera's own size.
        Assert.Contains("GetTemporaryRT _CPSSSSSBlur1 960x540 depth 16 Bilinear ARGBFloat", main);
        Assert.Contains("GetTemporaryRT _CPSSSSSBlur2 960x540 depth 16 Bilinear ARGBFloat", main);
        Assert.Contains("GetTemporaryRT _CPSSSSSSource -1x-1 depth 24 Bilinear ARGBFloat", main);
        Assert.Contains("GetTemporaryRT _CPSSSSSBlur1 -1x-1 depth 16 Bilinear ARGBFloat", Commands("MainWindowCamera"));
    }

    [Theory, InlineData("person", "Camera (eye)"), InlineData("session", "CenterEyeAnchor")]
    public void AVrEyeCameraGetsAMaskTwiceAsWide(string kind, string eye)
    {
        UnityEngine.Camera.main.name = eye;
        Start(kind, "SSS on Window Camera=true");
        // The eye camera's mask is 3840 wide, twice the 1920 of the window camera's mask.
        Assert.Equal("GetTemporaryRT _MaskTex 3840x1080 depth 24 Bilinear ARGB32", Commands(eye)[0]);
        Assert.Equal("GetTemporaryRT _MaskTex 1920x1080 depth 24 Bilinear ARGB32", Commands("MainWindowCamera")[0]);
    }

    [Theory, InlineData("person", "Blend Diffuse Tex with SSS Tex"), InlineData("session", "Use Diffuse Tex as SSS Tex")]
    public void TheDiffuseToggleOffClearsTheMainTexInTheMask(string kind, string toggle)
    {
        var plugin = Start(kind);
        var draws = Commands("MainCamera").Where(c => c.StartsWith("Draw")).ToList();
        Assert.NotEmpty(draws);
        Assert.All(draws, c => Assert.Contains("_MainTex=white;", c));

        // With the toggle off, every mask draw binds a null _MainTex. The two plugins give this
        // toggle different names.
        Restore(plugin, toggle + "=false");
        Assert.All(Commands("MainCamera").Where(c => c.StartsWith("Draw")), c => Assert.Contains("_MainTex=null;", c));
    }
}
