// The Person plugin on the first Person, as the example hosts it.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Exercises the person plugin on the first Person atom. The tests cover its control defaults, its
/// refusal to run on other atoms, its wait for a skin, and how it retargets skin materials. Most
/// checks read the main camera's commands, where each mask draw names a submesh index. Index turns
/// a material name into that position in the skin, so Draw can pick out one material's draw. The
/// second Person serves as a control that the plugin must leave unchanged.
/// </summary>
public class PersonPluginTests : PluginRun
{
    /// <summary>
    /// Materials that keep their plain shader, zero tessellation and no tessellation texture, and
    /// get no mask draw.
    /// </summary>
    static readonly string[] excluded = { "Sclera", "Cornea", "Pupils", "Eyelashes", "Tear", "EyeReflection" };

    /// <summary>
    /// The position of the named material in the first Person's skin. The plugin's DrawMesh
    /// commands identify materials by this index.
    /// </summary>
    static int Index(string material) => Array.FindIndex(Host.Skin(Persons()[0]).GPUmaterials, m => m.name == material);

    // The mask draw of the first Person's material of that name.
    static string Draw(string material) => Commands("MainCamera").Single(c => c.StartsWith($"DrawMesh PersonMesh submesh {Index(material)} "));

    [Fact]
    public void InitRegistersTheControlsWithTheirDefaults_AndOnAnAtomThatIsNotAPersonRemovesItself()
    {
        // No frames run here, so these are the values registered at Init, before any restore.
        var plugin = Host.AddPlugin("person");
        Assert.True(Param<JSONStorableBool>(plugin, "Enable Subsurface Scattering").val);
        Assert.True(Param<JSONStorableBool>(plugin, "Blend Diffuse Tex with SSS Tex").val);
        Assert.False(Param<JSONStorableBool>(plugin, "Compare Skin").val);
        Assert.True(Param<JSONStorableBool>(plugin, "Tessellation").val);
        Assert.True(Param<JSONStorableBool>(plugin, "SSS on Screenshot Camera").val);
        Assert.False(Param<JSONStorableBool>(plugin, "SSS on Window Camera").val);
        Assert.False(Param<JSONStorableBool>(plugin, "SSS on Window Camera HUD").val);
        Assert.Equal(-1f, Param<JSONStorableFloat>(plugin, "Scalp Fixer Alpha Threshold").val);
        Assert.Equal(3f, Param<JSONStorableFloat>(plugin, "Blur Iterations").val);
        Assert.Equal(0.051f, Param<JSONStorableFloat>(plugin, "Scatter Distance").val);
        Assert.Equal(3f, Param<JSONStorableFloat>(plugin, "Scatter Intensity").val);
        Assert.Equal(0.05f, Param<JSONStorableFloat>(plugin, "Soft Depth Bias").val);
        Assert.Equal(0.2f, Param<JSONStorableFloat>(plugin, "Color Affect Direct").val);
        Assert.Equal("1", Param<JSONStorableStringChooser>(plugin, "StorableChooser").val);
        Assert.Equal(new Color(1f, 0.5f, 0.5f).ToString(), Param<JSONStorableColor>(plugin, "Subdermal Scatter Color").colorPicker.currentColor.ToString());
        Assert.EndsWith("/DefaultSSSTex.png", Param<JSONStorableUrl>(plugin, "Load Gens Subdermis Texture").val);
        Assert.Equal("", ErrorLog);

        // The one atom that is not a Person gets a second instance. That instance must log the
        // refusal and destroy itself, which is why it compares false. It must also leave no script
        // behind.
        var other = UnityEngine.Object.FindObjectsOfType<Atom>().Single(atom => atom.type != "Person");
        var stray = Host.AddPlugin("person", other);
        Assert.Contains("This plugin only works on Person atoms", ErrorLog);
        Assert.False(stray);
        Assert.Empty(other.GetComponentsInChildren<MVRScript>());
    }

    [Fact]
    public void TheStartWaitsForTheSkin_ThenRetargetsTheSkinMaterialsButTheExcludedAndTheTransparentShader()
    {
        var character = Persons()[0].GetComponentInChildren<DAZCharacterSelector>().selectedCharacter;
        var skin = character.skin;
        // Without a skin, the plugin waits. After 150 frames nothing has been recorded and the
        // first material is still untessellated.
        character.skin = null;
        Host.AddPlugin("person");
        Scene.RunFrames(150);
        Assert.Empty(Commands("MainCamera"));
        Assert.Equal(0f, skin.GPUmaterials[0].GetFloat("_Tess"));

        character.skin = skin;
        // Once the skin is back, the usual start frames are enough, so the plugin keeps checking
        // for the skin instead of giving up.
        Scene.RunFrames(Host.StartFrames);
        foreach (var material in skin.GPUmaterials)
        {
            bool kept = excluded.Contains(material.name);
            // Excluded materials stay at zero with no tessellation texture. Lacrimals takes the
            // host's transparent shader. All the others get tessellation 3.35, phong 0.5, a white
            // tessellation texture and the tessellated shader.
            Assert.Equal(kept ? 0f : 3.35f, material.GetFloat("_Tess"));
            Assert.Equal(kept ? 0f : 0.5f, material.GetFloat("_TessPhong"));
            Assert.Same(kept ? null : Texture2D.whiteTexture, material.GetTexture("_TessTex"));
            string shader = kept ? "Custom/Subsurface/GlossNMComputeBuff" : material.name == "Lacrimals" ? Host.TransparentShader : "Custom/Subsurface/GlossNMTessMappedFixedComputeBuff";
            Assert.Equal(shader, material.shader.name);
        }
        // The second Person's face stays untessellated, because the plugin acts only on its own
        // atom.
        Assert.Equal(0f, SkinMaterial(Persons()[1], "Face").GetFloat("_Tess"));
        Assert.NotEmpty(Commands("MainCamera"));
    }

    [Fact]
    public void TheMainCameraBufferDrawsTheMaskBlursAndComposites_AndIsEmptyWithSubsurfaceScatteringOff()
    {
        var skin = Host.Skin(Persons()[0]);
        skin.materialsEnabled[Index("Hands")] = false;
        // A disabled Hands material and Nipples with _AlphaAdjust set to -1 both drop out, so the
        // draws follow the skin order minus these two and the excluded names.
        skin.GPUmaterials[Index("Nipples")].SetFloat("_AlphaAdjust", -1f);
        var plugin = Start("person", "Blur Iterations=2");

        var commands = Commands("MainCamera");
        // The buffer first allocates the full-size mask, blits depth into it and sets it as the
        // render target. The draws come after that.
        Assert.Equal(new[] { "GetTemporaryRT _MaskTex 1920x1080 depth 24 Bilinear ARGB32", "Blit None -> _MaskTex material VAMCP_SSSSS_BlitDepthTextureToDepth [] pass -1", "SetRenderTarget _MaskTex" }, commands.Take(3));
        // The fourth word of a DrawMesh command is the submesh index.
        var drawn = commands.Where(c => c.StartsWith("DrawMesh")).Select(c => skin.GPUmaterials[int.Parse(c.Split(' ')[3])].name);
        var listed = skin.GPUmaterials.Select(m => m.name).Where(name => !excluded.Contains(name) && name != "Hands" && name != "Nipples");
        Assert.Equal(listed, drawn);
        Assert.All(commands.Where(c => c.StartsWith("DrawMesh")), c => Assert.Contains("material UniyuPhongTessellationFixed [", c));
        Assert.Contains("ScatteringColor=RGBA(1, 0.5, 0.5, 1)", Draw("Face"));

        var blur = commands.SkipWhile(c => !c.StartsWith("SetGlobalTexture _MaskTex")).ToList();
        // Soft Depth Bias 0.05 is sent scaled by 0.0001, giving 0.000005.
        Assert.Equal(0.05f * 0.0001f, Value(blur.Single(c => c.StartsWith("SetGlobalFloat _SoftDepthBias"))), 1e-9f);
        // With Blur Iterations set to 2 there are two strengths: 0.051 × 0.058 = 0.002958, then
        // 0.051 × 0.036 = 0.001836. The eight pass-0 blits are four per iteration.
        var strengths = blur.Where(c => c.StartsWith("SetGlobalFloat _BlurStr")).Select(Value).ToArray();
        Assert.Equal(2, strengths.Length);
        Assert.Equal(0.051f * 0.058f, strengths[0], 1e-6f);
        Assert.Equal(0.051f * 0.036f, strengths[1], 1e-6f);
        Assert.Equal(8, blur.Count(c => c.EndsWith("material CP_VR_SSSSS_Shader [] pass 0")));
        // Starting seven commands from the end come the blur texture, intensity 3, a preserve
        // factor of 0.8 and the composite blit onto the camera target.
        Assert.Equal(new[] { "SetGlobalTexture _BlurTex _CPSSSSSBlur2", "SetGlobalFloat _EffectStr 3", "SetGlobalFloat _PreserveOriginal 0.8", "Blit _CPSSSSSSource -> CameraTarget material CP_VR_SSSSS_Shader [] pass 1" }, blur.Skip(blur.Count - 7).Take(4));

        Restore(plugin, "Enable Subsurface Scattering=false");
        Assert.Empty(Commands("MainCamera"));
    }

    [Fact]
    public void AFaceSubdermisTextureReachesTheFaceMaterialsAndNotTheLimbs()
    {
        var plugin = Start("person");
        Restore(plugin, "Load Face Subdermis Texture=" + ImageFile("UserFace"));
        // The face texture reaches Face and Lips, while Legs and Torso keep the default, so the
        // face and limb groups are set separately.
        Assert.Contains("_MainTex2=UserFace", Draw("Face"));
        Assert.Contains("_MainTex2=UserFace", Draw("Lips"));
        Assert.Contains("_MainTex2=DefaultSSSTex", Draw("Legs"));
        Assert.Contains("_MainTex2=DefaultSSSTex", Draw("Torso"));
    }

    [Fact]
    public void CompareSkinSwapsTheCompareImagesIn_AndTheChosenOnesBack()
    {
        // The limbs texture is restored before start, so Compare Skin has to hand it back when it
        // is switched off.
        var plugin = Start("person", "Load Limbs Subdermis Texture=" + ImageFile("UserLimbs"));
        Restore(plugin, "Compare Skin=true");
        Assert.Contains("_MainTex2=CompareSkin", Draw("Face"));
        Assert.Contains("_MainTex2=CompareLimbsSkin", Draw("Legs"));
        Restore(plugin, "Compare Skin=false");
        Assert.Contains("_MainTex2=DefaultSSSTex", Draw("Face"));
        Assert.Contains("_MainTex2=UserLimbs", Draw("Legs"));
    }

    [Fact]
    public void TheScalpFixSetsRenderQueue2504AtOrUnderTheThreshold_AndLeavesItOtherwise()
    {
        // A copy of the scalp with _AlphaAdjust 0.5 is added under a new skin-wrap object, to test
        // the threshold from the other side.
        var scalp = Persons()[0].GetComponentInChildren<DAZSkinWrap>().GPUmaterials[0];
        var opaque = new Material(scalp);
        opaque.SetFloat("_AlphaAdjust", 0.5f);
        new GameObject("LongHairScalp", Persons()[0].gameObject).AddComponent<DAZSkinWrap>().GPUmaterials = new[] { opaque };
        var plugin = Start("person");
        // Under the default threshold, only the original scalp moves to queue 2504. The 0.5 copy
        // and the second Person's scalp stay at 2000.
        Assert.Equal(2504, scalp.renderQueue);
        Assert.Equal(2000, opaque.renderQueue);
        Assert.Equal(2000, Persons()[1].GetComponentInChildren<DAZSkinWrap>().GPUmaterials[0].renderQueue);

        // Host.Restore runs no frame, so 250 frames pass before the copy, now at the threshold, is
        // expected at 2504.
        Host.Restore(plugin, "Scalp Fixer Alpha Threshold=0.5");
        Scene.RunFrames(250);
        Assert.Equal(2504, opaque.renderQueue);
    }

    [Fact]
    public void TessellationOffGivesTheListedMaterialsABlackTessTex()
    {
        var plugin = Start("person");
        Restore(plugin, "Tessellation=false");
        // With tessellation off, the tessellation texture turns black both on the material and in
        // its mask draw.
        Assert.Same(Texture2D.blackTexture, SkinMaterial(Persons()[0], "Face").GetTexture("_TessTex"));
        Assert.Contains("_TessTex=black", Draw("Face"));
    }
}
