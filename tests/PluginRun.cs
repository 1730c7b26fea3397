// What the tests share: a fresh scene from the example's own code, the host's error log, and
// readers of what the plugin recorded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in's scene is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class PluginRun : IDisposable
{
    readonly StringWriter errorLog = new StringWriter();
    readonly TextWriter standardError = Console.Error;
    readonly CultureInfo culture = CultureInfo.CurrentCulture;

    protected PluginRun()
    {
        Console.SetError(errorLog);
        Host.BuildScene();
    }

    public void Dispose()
    {
        Console.SetError(standardError);
        CultureInfo.CurrentCulture = culture;
    }

    protected string ErrorLog => errorLog.ToString();

    // Adds the plugin as the example does, restores the settings as a scene would and runs the start.
    protected static MVRScript Start(string kind, params string[] settings)
    {
        var plugin = Host.AddPlugin(kind);
        foreach (var setting in settings) Host.Restore(plugin, setting);
        Scene.RunFrames(Host.StartFrames);
        return plugin;
    }

    protected static void Restore(MVRScript plugin, string setting)
    {
        Host.Restore(plugin, setting);
        Scene.RunFrames(1);
    }

    protected static T Param<T>(MVRScript plugin, string name) where T : JSONStorableParam => Assert.IsAssignableFrom<T>(plugin.GetParam(name));

    protected static Camera Camera(string name) => Object.FindObjectsOfType<Camera>().Single(camera => camera.name == name);

    protected static CommandBuffer[] Buffers(string camera) => Camera(camera).GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque);

    // What the camera's buffers hold now; those the plugin no longer records into are empty.
    protected static List<string> Commands(string camera) => Buffers(camera).SelectMany(buffer => buffer.commands).ToList();

    protected static float Value(string command) => float.Parse(command.Split(' ').Last(), CultureInfo.InvariantCulture);

    protected static Atom[] Persons() => Object.FindObjectsOfType<Atom>().Where(atom => atom.type == "Person").ToArray();

    protected static Material SkinMaterial(Atom person, string name) => Host.Skin(person).GPUmaterials.Single(material => material.name == name);

    protected static string Bundle(string kind) => Directory.GetFiles(Path.GetDirectoryName(kind == "person" ? Host.PersonFile : Host.SessionFile), "*.assetbundle").Single();

    // An image file that a user picks, named as given.
    protected static string ImageFile(string name)
    {
        var path = Path.Combine(Path.GetTempPath(), name + ".png");
        File.Copy(Path.Combine(Path.GetDirectoryName(Host.PersonFile), "DefaultSSSTex.png"), path, true);
        return path;
    }
}
