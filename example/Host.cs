// The host's part for the two plugins, and no more: builds a scene as the host has it, adds a
// plugin to an atom as the host does, restores its storables from name=value pairs, runs frames
// and prints what the plugin recorded.
//   dotnet run --project example -- person|session [name=value ...]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using static System.FormattableString;
using Object = UnityEngine.Object;
using PersonPlugin = SubsurfaceScatteringSkinBeta_PersonAtom_ValroLin.SSSSkin_ValroLin;
using SessionPlugin = SubsurfaceScatteringSkinBetaSessionPlugin_ValroLin.SSSSkin_ValroLin;

public static class Host
{
    // Enough frames for the start, a 60-frame person scan and a 250-frame scalp cycle.
    public const int StartFrames = 330;
    public const string TransparentShader = "Custom/Subsurface/TransparentGlossNMNoCullSeparateAlphaComputeBuff";
    public static readonly string SessionFile = Path.Combine(Root(), "SubsurfaceScatteringSkinBetaSessionPlugin_ValroLin", "SSSSkin_ValroLin.cs");
    public static readonly string PersonFile = Path.Combine(Root(), "SubsurfaceScatteringSkinBeta_PersonAtom_ValroLin", "SubsurfaceScatteringSkinBeta_PersonAtom_Tessellation_ValroLin.cs");

    static readonly string[] skinMaterials =
    {
        "Face", "Face-1", "Lips", "Head", "Neck", "Torso", "Hips", "Nipples", "Shoulders", "Forearms", "Hands", "Legs", "Legs-1",
        "Feet", "Genitalia", "Ears", "Nostrils", "Lacrimals", "Fingernails", "Toenails", "Teeth", "Teeth-1", "Tongue", "InnerMouth",
        "Gums", "Irises", "Irises-1", "Sclera", "Cornea", "Pupils", "Eyelashes", "Tear", "EyeReflection",
    };

    // The repository's root, from where this file was compiled, so that it holds from any working folder.
    static string Root([CallerFilePath] string source = "") => Path.GetDirectoryName(Path.GetDirectoryName(source));

    public static void BuildScene()
    {
        Scene.Clear();
        ImageLoaderThreaded.singleton = new ImageLoaderThreaded();
        Camera.main = AddCamera("MainCamera", true);
        // The host enables the screenshot cameras only while it takes a screenshot.
        AddCamera("LoResScreenshotCamera", false);
        AddCamera("HiResScreenshotCamera", false);
        AddCamera("MiniCamera", true);
        AddCamera("MainWindowCamera", true);
        AddPerson("Person");
        AddPerson("Person#2");
        var session = new GameObject("Session");
        session.AddComponent<Atom>().type = "Session";
        var handle = new Material(Shader.Find("Standard")) { name = "Handle" };
        handle.SetTexture("_MainTex", Texture2D.whiteTexture);
        new GameObject("Handle", session).AddComponent<Renderer>().sharedMaterial = handle;
    }

    static Camera AddCamera(string name, bool enabled)
    {
        var camera = new GameObject(name).AddComponent<Camera>();
        camera.enabled = enabled;
        camera.pixelWidth = 1920;
        camera.pixelHeight = 1080;
        return camera;
    }

    public static Atom AddPerson(string name)
    {
        var root = new GameObject(name);
        var person = root.AddComponent<Atom>();
        person.type = "Person";
        var geometry = new GameObject("Character", root);
        var skin = geometry.AddComponent<DAZSkinV2>();
        skin.Mesh = new Mesh { name = "PersonMesh" };
        skin.GPUmaterials = skinMaterials.Select(material => new Material(Shader.Find(material == "Lacrimals" ? TransparentShader : "Custom/Subsurface/GlossNMComputeBuff")) { name = material }).ToArray();
        foreach (var material in skin.GPUmaterials) material.SetTexture("_MainTex", Texture2D.whiteTexture);
        skin.materialsEnabled = skin.GPUmaterials.Select(_ => true).ToArray();
        var character = geometry.AddComponent<DAZCharacter>();
        character.skin = skin;
        root.AddComponent<DAZCharacterSelector>().selectedCharacter = character;
        var scalp = new Material(Shader.Find("Custom/Hair/Scalp")) { name = "Scalp" };
        scalp.SetFloat("_AlphaAdjust", -1f);
        new GameObject("HairScalp", root).AddComponent<DAZSkinWrap>().GPUmaterials = new[] { scalp };
        return person;
    }

    public static DAZSkinV2 Skin(Atom person) => person.GetComponentInChildren<DAZCharacterSelector>().selectedCharacter.skin;

    // As the host adds a plugin: the atom's plugin manager knows its file, the plugin is set up and
    // enabled, then started. "person" goes on the first Person, "session" on the atom that is not one.
    public static MVRScript AddPlugin(string kind, Atom atom = null)
    {
        bool person = kind == "person";
        atom = atom ?? Object.FindObjectsOfType<Atom>().First(a => (a.type == "Person") == person);
        var manager = atom.gameObject.AddComponent<MVRPluginManager>();
        manager.plugins["plugin#0"] = person ? PersonFile : SessionFile;
        void SetUp(MVRScript plugin)
        {
            plugin.containingAtom = atom;
            plugin.storeId = "plugin#0_SSSSkin_ValroLin";
            plugin.manager = manager;
        }
        MVRScript script = person ? atom.gameObject.AddComponent<PersonPlugin>(SetUp) : atom.gameObject.AddComponent<SessionPlugin>(SetUp);
        script.Init();
        return script;
    }

    // Sets the registered storable of that name, as a saved scene restores it; a colour as h,s,v.
    public static void Restore(MVRScript plugin, string setting)
    {
        var parts = setting.Split('=', 2);
        switch (plugin.GetParam(parts[0]))
        {
            case JSONStorableBool storable:
                storable.val = bool.Parse(parts[1]);
                break;
            case JSONStorableFloat storable:
                storable.val = float.Parse(parts[1], CultureInfo.InvariantCulture);
                break;
            case JSONStorableValue<string> storable:
                storable.val = parts[1];
                break;
            case JSONStorableColor storable:
                var hsv = parts[1].Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
                storable.val = new HSVColor { H = hsv[0], S = hsv[1], V = hsv[2] };
                break;
            default:
                throw new ArgumentException("The plugin has no storable named " + parts[0]);
        }
    }

    public static void Print(TextWriter output)
    {
        foreach (var camera in Object.FindObjectsOfType<Camera>())
        {
            output.WriteLine($"Camera {camera.name}, enabled {camera.enabled}");
            foreach (var buffer in camera.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque))
            {
                output.WriteLine($"  Buffer {buffer.name}");
                foreach (var command in buffer.commands) output.WriteLine("    " + command);
            }
        }
        foreach (var person in Object.FindObjectsOfType<Atom>().Where(atom => atom.type == "Person"))
        {
            output.WriteLine($"Person {person.name}");
            foreach (var material in Skin(person).GPUmaterials)
                output.WriteLine(Invariant($"  {material.name}: {material.shader.name}, _Tess {material.GetFloat("_Tess")}, _TessPhong {material.GetFloat("_TessPhong")}, _TessTex {material.GetTexture("_TessTex")?.name ?? "none"}"));
            foreach (var wrap in person.GetComponentsInChildren<DAZSkinWrap>())
                output.WriteLine($"  {wrap.name}: render queue {wrap.GPUmaterials[0].renderQueue}");
        }
    }

    static int Main(string[] args)
    {
        if (args.Length == 0 || args[0] != "person" && args[0] != "session")
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- person|session [name=value ...]");
            return 2;
        }
        // The host's error log, printed first.
        var errorLog = new StringWriter();
        Console.SetError(errorLog);
        BuildScene();
        var plugin = AddPlugin(args[0]);
        foreach (var setting in args.Skip(1)) Restore(plugin, setting);
        Scene.RunFrames(StartFrames);
        Console.WriteLine("Error log:");
        Console.Write(errorLog);
        Print(Console.Out);
        return 0;
    }
}
