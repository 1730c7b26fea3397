// The session plugin on the atom that is not a Person, as the example hosts it.
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Exercises the session plugin on the atom that is not a Person. This plugin reaches every
/// Person's skin by scanning the scene, so it acts on more than one atom. The tests check its
/// defaults, that every skin is retargeted, including a Person added after start, and the main
/// camera's buffer with no Persons and with two. Running frames after adding a Person gives the
/// scan time to find it.
/// </summary>
public class SessionPluginTests : PluginRun
{
    [Fact]
    public void InitRegistersTheControlsWithTheirDefaults()
    {
        var plugin = Host.AddPlugin("session");
        Assert.True(Param<JSONStorableBool>(plugin, "Enable Subsurface Scattering").val);
        Assert.True(Param<JSONStorableBool>(plugin, "Use Diffuse Tex as SSS Tex").val);
        Assert.True(Param<JSONStorableBool>(plugin, "SSS on Screenshot Camera").val);
        Assert.False(Param<JSONStorableBool>(plugin, "SSS on Window Camera").val);
        Assert.False(Param<JSONStorableBool>(plugin, "SSS on Window Camera HUD").val);
        Assert.Equal(3f, Param<JSONStorableFloat>(plugin, "Blur Iterations").val);
        // These defaults differ from the person plugin's: Scatter Distance 0.1, Scatter Intensity
        // 5 and Soft Depth Bias 0.001.
        Assert.Equal(0.1f, Param<JSONStorableFloat>(plugin, "Scatter Distance").val);
        Assert.Equal(5f, Param<JSONStorableFloat>(plugin, "Scatter Intensity").val);
        Assert.Equal(0.001f, Param<JSONStorableFloat>(plugin, "Soft Depth Bias").val);
        Assert.Equal(0.2f, Param<JSONStorableFloat>(plugin, "Color Affect Direct").val);
        Assert.Equal("1", Param<JSONStorableStringChooser>(plugin, "StorableChooser").val);
        Assert.Equal(new Color(1f, 0.5f, 0.5f).ToString(), Param<JSONStorableColor>(plugin, "Subdermal Scatter Color").colorPicker.currentColor.ToString());
        Assert.Equal("", ErrorLog);
    }

    [Fact]
    public void TheScanRetargetsEveryPersonsSkin_AndPicksUpAPersonAddedLater()
    {
        Start("session");
        foreach (var person in Persons())
        {
            Assert.Equal("Custom/Subsurface/GlossNMTessMappedFixedComputeBuff", SkinMaterial(person, "Face").shader.name);
            Assert.Equal(3.35f, SkinMaterial(person, "Face").GetFloat("_Tess"));
            Assert.Equal(0.5f, SkinMaterial(person, "Legs-1").GetFloat("_TessPhong"));
            Assert.Equal(Host.TransparentShader, SkinMaterial(person, "Lacrimals").shader.name);
            // Here Lacrimals is tessellated along with getting the transparent shader. The
            // excluded set is also larger, adding the irises, teeth, tongue and inner mouth.
            Assert.Equal(3.35f, SkinMaterial(person, "Lacrimals").GetFloat("_Tess"));
            foreach (var excluded in new[] { "Irises", "Irises-1", "Teeth", "Teeth-1", "Tongue", "InnerMouth", "Sclera", "Cornea", "Pupils", "Eyelashes", "Tear", "EyeReflection" })
                Assert.Equal(0f, SkinMaterial(person, excluded).GetFloat("_Tess"));
        }

        var later = Host.AddPerson("Person#3");
        // A Person added later is found within 60 frames.
        Scene.RunFrames(60);
        Assert.Equal(3.35f, SkinMaterial(later, "Face").GetFloat("_Tess"));
    }

    [Fact]
    public void TheMaskDrawsTheAtomsRenderersOncePerPerson_AndNoneWithoutPersons_WithNoNewMaterialsEachFrame()
    {
        foreach (var person in Persons()) Object.DestroyImmediate(person);
        Start("session");
        var commands = Commands("MainCamera");
        Assert.DoesNotContain(commands, c => c.StartsWith("Draw"));
        // With no Persons there is nothing to draw. The third and fourth commands set the mask as
        // the target and bind it globally.
        Assert.Equal(new[] { "SetRenderTarget _MaskTex", "SetGlobalTexture _MaskTex _MaskTex" }, commands.Skip(2).Take(2));

        Host.AddPerson("Person#3");
        Host.AddPerson("Person#4");
        Scene.RunFrames(60);
        commands = Commands("MainCamera");
        // Two Persons give exactly two mask draws, and the global binding of the mask seen with no
        // Persons is gone.
        Assert.Equal(2, commands.Count(c => c == "DrawRenderer Handle material CP_SSSSS_Mask [_MainTex=white; ScatteringColor=RGBA(1, 0.5, 0.5, 1)]"));
        Assert.DoesNotContain("SetGlobalTexture _MaskTex _MaskTex", commands);
        // Three iterations scale 0.1 by 0.058, 0.036 and 0.014. The twelve pass-0 blits are four
        // per iteration.
        Assert.Equal(new[] { 0.0058f, 0.0036f, 0.0014f }, commands.Where(c => c.StartsWith("SetGlobalFloat _BlurStr")).Select(c => (float)System.Math.Round(Value(c), 6)));
        Assert.Equal(12, commands.Count(c => c.EndsWith("material CP_VR_SSSSS_Shader [] pass 0")));
        // 0.001 × 0.0001 is printed with float rounding.
        Assert.Contains("SetGlobalFloat _SoftDepthBias 1.0000001E-05", commands);
        Assert.Equal("Blit _CPSSSSSSource -> CameraTarget material CP_VR_SSSSS_Shader [] pass 1", commands[commands.Count - 4]);

        // The frames' rebuilds make no more materials.
        int materials = Resources.FindObjectsOfTypeAll<Material>().Length;
        // Resources.FindObjectsOfTypeAll also counts materials that are never assigned to anything
        // in the scene.
        Scene.RunFrames(10);
        Assert.Equal(materials, Resources.FindObjectsOfTypeAll<Material>().Length);
    }
}
