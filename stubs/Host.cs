// Stand-in for the host program that loads the two plugins: its plugin base class, storables and
// UI elements, the Person atom's character and skin components, its error log, image and asset
// bundle loaders and plugin manager, written from how the two plugin files call them; not the
// host. It has no UI: the host's part sets a storable's val where a user would use a control.
using System;
using System.Collections.Generic;
using System.IO;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

public class MVRScript : MonoBehaviour
{
    public Atom containingAtom;
    public string storeId;
    public MVRPluginManager manager;
    readonly Dictionary<string, JSONStorableParam> registered = new Dictionary<string, JSONStorableParam>();

    public virtual void Init()
    {
    }

    // The registered storable of that name, as a scene restore finds it.
    public JSONStorableParam GetParam(string name) => registered.TryGetValue(name, out var param) ? param : null;

    void Register(JSONStorableParam param) => registered[param.name] = param;

    public void RegisterBool(JSONStorableBool param) => Register(param);

    public void RegisterFloat(JSONStorableFloat param) => Register(param);

    public void RegisterColor(JSONStorableColor param) => Register(param);

    public void RegisterStringChooser(JSONStorableStringChooser param) => Register(param);

    public void RegisterUrl(JSONStorableUrl param) => Register(param);

    public void CreateToggle(JSONStorableBool param, bool rightSide = false)
    {
    }

    public void CreateSlider(JSONStorableFloat param, bool rightSide = false)
    {
    }

    public void CreatePopup(JSONStorableStringChooser param, bool rightSide = false)
    {
    }

    public void CreateColorPicker(JSONStorableColor param, bool rightSide = false) => param.colorPicker = new HSVColorPicker(param);

    public UIDynamicTextField CreateTextField(JSONStorableString param, bool rightSide = false) => new UIDynamicTextField();

    public UIDynamicButton CreateButton(string label, bool rightSide = false) => new UIDynamicButton();
}

public class UIDynamicTextField
{
    public float height;
    public Color textColor;
}

public class UIDynamicButton
{
    public Button button = new Button();
}

public abstract class JSONStorableParam
{
    public readonly string name;

    protected JSONStorableParam(string name)
    {
        this.name = name;
    }
}

// The stand-in's common part of the storables: setting val calls the callback, as a change in the
// UI or a scene restore does.
public class JSONStorableValue<T> : JSONStorableParam
{
    readonly Action<T> callback;
    T value;

    protected JSONStorableValue(string name, T startingValue, Action<T> callback) : base(name)
    {
        value = startingValue;
        this.callback = callback;
    }

    public T val
    {
        get => value;
        set
        {
            this.value = Constrain(value);
            callback?.Invoke(this.value);
        }
    }

    protected virtual T Constrain(T value) => value;
}

public class JSONStorableBool : JSONStorableValue<bool>
{
    public JSONStorableBool(string name, bool startingValue, Action<bool> callback = null) : base(name, startingValue, callback)
    {
    }
}

public class JSONStorableFloat : JSONStorableValue<float>
{
    readonly float min, max;
    readonly bool constrain;

    public JSONStorableFloat(string name, float startingValue, float minValue, float maxValue, bool constrain = true, bool interactable = true)
        : base(name, startingValue, null)
    {
        min = minValue;
        max = maxValue;
        this.constrain = constrain;
    }

    protected override float Constrain(float value) => constrain ? Math.Clamp(value, min, max) : value;
}

public class JSONStorableString : JSONStorableValue<string>
{
    public JSONStorableString(string name, string startingValue) : base(name, startingValue, null)
    {
    }

    public void SetVal(string value) => val = value;
}

public class JSONStorableStringChooser : JSONStorableValue<string>
{
    public List<string> choices;

    public JSONStorableStringChooser(string name, List<string> choicesList, string startingValue, string displayName, Action<string> callback)
        : base(name, startingValue, callback)
    {
        choices = choicesList;
    }
}

public class JSONStorableUrl : JSONStorableValue<string>
{
    public string suggestedPath;

    public JSONStorableUrl(string name, string startingValue, Action<string> callback = null, string fileExtensions = null)
        : base(name, startingValue, callback)
    {
    }

    // The host opens its file browser from this button and sets val to the picked file; the
    // host's part here sets val itself.
    public void RegisterFileBrowseButton(Button button)
    {
    }
}

public class JSONStorableColor : JSONStorableValue<HSVColor>
{
    public HSVColorPicker colorPicker;

    public JSONStorableColor(string name, HSVColor startingColor) : base(name, startingColor, null)
    {
    }
}

public struct HSVColor
{
    // Hue, saturation and value, each 0..1.
    public float H, S, V;
}

// The colour picker of a JSONStorableColor: its current colour follows the storable's value.
public class HSVColorPicker
{
    readonly JSONStorableColor storable;

    public HSVColorPicker(JSONStorableColor storable)
    {
        this.storable = storable;
    }

    public Color currentColor
    {
        get
        {
            var hsv = storable.val;
            float sector = (hsv.H - (float)Math.Floor(hsv.H)) * 6f;
            float Channel(float n)
            {
                float k = (n + sector) % 6f;
                return hsv.V - hsv.V * hsv.S * Math.Clamp(Math.Min(k, 4f - k), 0f, 1f);
            }
            return new Color(Channel(5f), Channel(3f), Channel(1f));
        }
    }

    public static HSVColor RGBToHSV(float r, float g, float b)
    {
        float max = Math.Max(r, Math.Max(g, b)), chroma = max - Math.Min(r, Math.Min(g, b));
        float hue = chroma == 0f ? 0f : max == r ? (g - b) / chroma : max == g ? 2f + (b - r) / chroma : 4f + (r - g) / chroma;
        return new HSVColor { H = (hue / 6f + 1f) % 1f, S = max == 0f ? 0f : chroma / max, V = max };
    }
}

public class Atom : MonoBehaviour
{
    public string type;
}

public class DAZCharacterSelector : MonoBehaviour
{
    public DAZCharacter selectedCharacter;
}

public class DAZCharacter : MonoBehaviour
{
    public DAZSkinV2 skin;
}

public class DAZSkinV2 : MonoBehaviour
{
    public Material[] GPUmaterials;
    public Mesh Mesh;
    public bool[] materialsEnabled;
}

public class DAZSkinWrap : MonoBehaviour
{
    public Material[] GPUmaterials;
}

public static class SuperController
{
    // The host's error log is standard error.
    public static void LogError(string message) => Console.Error.WriteLine(message);
}

// Reads an image file into a texture named after the file, and hands it to the request's callback.
public class ImageLoaderThreaded
{
    public static ImageLoaderThreaded singleton;

    public class QueuedImage
    {
        public string imgPath;
        public bool forceReload, skipCache, compress, createMipMaps, isNormalMap, linear;
        public bool createAlphaFromGrayscale, createNormalFromBump, isThumbnail, fillBackground, invert;
        public float bumpStrength;
        public Action<QueuedImage> callback;
        public Texture2D tex;
    }

    public void QueueImage(QueuedImage qi)
    {
        qi.tex = File.Exists(qi.imgPath) ? new Texture2D(Path.GetFileNameWithoutExtension(qi.imgPath)) : null;
        qi.callback?.Invoke(qi);
    }
}

// The plugins of its atom: id to the path of the plugin's .cs file.
public class MVRPluginManager : MonoBehaviour
{
    public readonly Dictionary<string, string> plugins = new Dictionary<string, string>();

    public JSONClass GetJSON()
    {
        var list = new JSONClass();
        foreach (var plugin in plugins) list[plugin.Key] = new JSONData(plugin.Value);
        var json = new JSONClass();
        json["plugins"] = list;
        return json;
    }
}

namespace UnityEngine.UI
{
    public class Button
    {
    }
}

namespace MVR.FileManagement
{
    // The host's file manager; the session plugin imports its namespace and calls nothing in it.
    public static class FileManager
    {
    }
}

namespace MeshVR
{
    // Loads a stand-in bundle file, one asset name a line, and keeps it until released.
    public static class AssetLoader
    {
        static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>();

        public class AssetBundleFromFileRequest
        {
            public string path;
            public Action<AssetBundleFromFileRequest> callback;
            public AssetBundle assetBundle;
        }

        public static void QueueLoadAssetBundleFromFile(AssetBundleFromFileRequest req)
        {
            if (!loaded.TryGetValue(req.path, out req.assetBundle) && File.Exists(req.path))
                loaded[req.path] = req.assetBundle = new AssetBundle(File.ReadAllLines(req.path));
            req.callback?.Invoke(req);
        }

        public static void DoneWithAssetBundleFromFile(string path) => loaded.Remove(path);
    }
}

namespace SimpleJSON
{
    public class JSONNode
    {
        public virtual JSONNode this[string key]
        {
            get => null;
            set { }
        }

        public virtual string Value => null;
    }

    public class JSONClass : JSONNode
    {
        readonly Dictionary<string, JSONNode> children = new Dictionary<string, JSONNode>();

        public override JSONNode this[string key]
        {
            get => children.TryGetValue(key, out var child) ? child : null;
            set => children[key] = value;
        }
    }

    public class JSONData : JSONNode
    {
        readonly string value;

        public JSONData(string value)
        {
            this.value = value;
        }

        public override string Value => value;
    }
}
