/*
 * Adds screen-space subsurface scattering to skin by attaching Unity command buffers to scene
 * cameras. Init registers the UI storables and starts LoadShaderAndInit. That coroutine loads the
 * mask, blur and depth-copy shaders from an asset bundle, then goes through QueueRescan and
 * nowStart to attach buffers to the main and screenshot cameras and set nowStarted. Once
 * nowStarted is set, Update rescans Person atoms every 60 frames and moves their skin materials to
 * a tessellated shader, while LateUpdate refills each selected camera's buffer every frame through
 * AddSSS. OnEnable and OnDisable attach and detach the buffers.
 */
using System;
using System.Collections.Generic;
using MVR.FileManagement;
using UnityEngine;
using UnityEngine.Rendering;
using LightType = UnityEngine.LightType;
using Object = UnityEngine.Object;
using System.Collections;

namespace SubsurfaceScatteringSkinBetaSessionPlugin_ValroLin
{
    public class SSSSkin_ValroLin : MVRScript
    {
        // Script properties
        private Atom _person;
        private DAZCharacterSelector _selector;
        private DAZCharacter _character;
        private DAZSkinV2 skin;
        /// <summary>
        /// Rebuilt from scratch on each Update scan; stays null until the first scan, and
        /// AddMakeSSSMaskCommands treats null like an empty list.
        /// </summary>
        private List<DAZSkinV2> activeSkin;
        private JSONStorableFloat alpha;
        private JSONStorableFloat artremvlatency;
        private JSONStorableFloat artremvpixbias;

        private JSONStorableFloat blurIterations;
        private JSONStorableFloat scatterDistance;
        private JSONStorableFloat scatterIntensity;
        private JSONStorableFloat softDepthBias;
        private JSONStorableFloat affectDirect;

        private JSONStorableFloat _Tess;
        private JSONStorableFloat _TessPhong;
        private JSONStorableFloat _TessellationUniform;

        private JSONStorableUrl lookUpTable;
        private JSONStorableUrl TextureLoaderFaceUrl;
        private JSONStorableUrl TextureLoaderTorsoUrl;
        private JSONStorableUrl TextureLoaderLimbsUrl;
        private JSONStorableUrl TextureLoaderGensUrl;
        private JSONStorableUrl storable1FaceUrl;
        private JSONStorableUrl storable1TorsoUrl;
        private JSONStorableUrl storable1LimbsUrl;
        private JSONStorableUrl storable1GensUrl;
        private JSONStorableStringChooser _samplingRes;
        /// <summary>
        /// Holds the chosen sampling scale as text, "1" by default, which AddSSS parses as a float
        /// each frame for the main camera's blur targets.
        /// </summary>
        private JSONStorableString _selectedsamplingRes = new JSONStorableString("_selectedsamplingRes", "1");


        /// <summary>
        /// Registered as a URL storable in Init, so the bundle path that loaded successfully is
        /// saved with the scene and tried first on the next load.
        /// </summary>
        private JSONStorableUrl loadedShaderPath = new JSONStorableUrl("shader", "");

        private Texture2D textureFace;
        private Texture2D textureTorso;
        private Texture2D textureLimbs;
        private Texture2D textureGens;

        private int downscaleval;
        private int blurIterationsval;

        private float scatterDistanceval;
        private float scatterIntensityval;
        private float softDepthBiasval;
        private float affectDirectval;
        
        private bool directionalLightFound = false;

        private JSONStorableBool enableSSS;
        private JSONStorableBool enableSSSCompare;
        private JSONStorableBool enableScreenshotCamera;
        private JSONStorableBool enableWindowCamera;
        private JSONStorableBool enableWindowCameraHUD;
        private JSONStorableBool enableTessellation;
        private JSONStorableBool diffuseSSS;
        private JSONStorableBool decalSSS;

        private bool loadedAssetBundle;
        /// <summary>
        /// Gates Update and LateUpdate; nothing is scanned or rendered until nowStart sets it,
        /// which needs the shaders to have loaded.
        /// </summary>
        private bool nowStarted = false;

        /// <summary>
        /// Suggested folder for the file browse buttons of the texture URL storables.
        /// </summary>
        private static readonly string defaultDir = "Custom/Scripts/ValroLin/";
        private static readonly string BUNDLE_NAME = "sssskinpelteliomodcua.assetbundle";
        /// <summary>
        /// LoadShaderAndInit tries this name and then BUNDLE_NAME; the second try returns at once
        /// when the first one set maskShader.
        /// </summary>
        private static readonly string BUNDLE_NAMEWIP = "sssskinpelteliomodcua.assetbundle";

        /// <summary>
        /// When true, nowStart restarts the shader load instead of setting nowStarted, and
        /// QueueRescan allows up to 200 attempts instead of 5.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// Counts QueueRescan runs; compared against 5, or 200 while isLoading is set.
        /// </summary>
        private int retryAttempts;

        private int timer;
        /// <summary>
        /// Frame countdown for the Person rescan in Update. Init sets it to 1, so the first scan
        /// happens on the second started frame, and after each scan it restarts at 60.
        /// </summary>
        private int scantimer;

        private static int scatteringColorID;

        public Material test;

        /// <summary>
        /// maskShader also acts as the loaded flag: AttemptLoadShader and LoadShaderAndInit skip
        /// loading once it is set.
        /// </summary>
        protected Shader shader = null, sssshader = null, maskShader = null, copyDepthShader = null;
        protected Shader sssshader2 = null, maskShader2 = null, copyDepthShader2 = null;
        protected Shader tessShader = null, tessShader2 = null, tessShader3 = null, tessShader4 = null, tessShader5 = null;
        protected Shader shadowShader = null, skyshop = null;

        /// <summary>
        /// rendmaterial is overwritten as the out target of the mask-material lookup in
        /// AddMakeSSSMaskCommands, so it holds whichever renderer's mask material was handled last.
        /// </summary>
        public Material
        rendmaterial, 
        maskmaterial,
        blurshadermaterial,
        copyDepthShadermaterial;

        /// <summary>
        /// blurshadermaterial2 pass 0 does the directional blur and pass 1 does the final
        /// composite; copyDepthShadermaterial2 fills the mask target first.
        /// </summary>
        public Material
        maskmaterial2,
        blurshadermaterial2,
        copyDepthShadermaterial2;

        private Material[] sss1Materials;

        /// <summary>
        /// cam1 is Camera.main, cam2 and cam3 are the low- and high-resolution screenshot cameras,
        /// cam4 is MiniCamera and cam5 is MainWindowCamera; each is paired with the buffer of the
        /// same number.
        /// </summary>
        public Camera
        cam,
        cam1,
        cam2,
        cam3,
        cam4,
        cam5;

        protected JSONStorableColor color;

        CommandBuffer buffer, buffer1, buffer2, buffer3, buffer4, buffer5;

        protected List<Material[]> ourMaterials = new List<Material[]>();
        /// <summary>
        /// One mask material per renderer, created on first use and reused on later frames, so a
        /// new Material is not made every frame.
        /// </summary>
        private Dictionary<Renderer, Material> maskMaterials = new Dictionary<Renderer, Material>();

        /// <summary>
        /// All buffers run at this event, after opaque geometry and before opaque image effects, so
        /// the camera target already holds the lit scene when they copy it.
        /// </summary>
        CameraEvent camEvent = CameraEvent.BeforeImageEffectsOpaque;

        public delegate void TextureSetCallback(Texture2D tex);

        public override void Init()


        {
            try
            {


                // Each storable is registered so its value is saved and restored with the scene,
                // and a UI control is created for it.
                enableSSS = new JSONStorableBool("Enable Subsurface Scattering", true);
                RegisterBool(enableSSS);
                CreateToggle(enableSSS, false);

                diffuseSSS = new JSONStorableBool("Use Diffuse Tex as SSS Tex", true);
                RegisterBool(diffuseSSS);
                CreateToggle(diffuseSSS, false);

                enableScreenshotCamera = new JSONStorableBool("SSS on Screenshot Camera", true);
                RegisterBool(enableScreenshotCamera);
                CreateToggle(enableScreenshotCamera, false);

                enableWindowCamera = new JSONStorableBool("SSS on Window Camera", false);
                RegisterBool(enableWindowCamera);
                CreateToggle(enableWindowCamera, false);

                enableWindowCameraHUD = new JSONStorableBool("SSS on Window Camera HUD", false);
                RegisterBool(enableWindowCameraHUD);
                CreateToggle(enableWindowCameraHUD, false);

                color = new JSONStorableColor("Subdermal Scatter Color", HSVColorPicker.RGBToHSV(1, 0.5f, 0.5f));
                RegisterColor(color);
                CreateColorPicker(color, true);


                List<string> samplingOptions = new List<string> { "1", "0.50", "0.25", "0.125" };
                // The chooser's callback copies each new choice into _selectedsamplingRes, which
                // AddSSS reads; the choices list is set after the popup is created.
                _samplingRes = new JSONStorableStringChooser("StorableChooser", null,
                _selectedsamplingRes.val, "Sampling Resolution", SetSamplingRes);
                CreatePopup(_samplingRes, true);
                _samplingRes.choices = samplingOptions;
                RegisterStringChooser(_samplingRes);
                RegisterUrl(loadedShaderPath);

                // Stored as a float; AddSSS truncates it to a whole count, and 0 skips the blur
                // loop entirely.
                blurIterations = new JSONStorableFloat("Blur Iterations", 3, 0, 6, true, true);
                RegisterFloat(blurIterations);
                CreateSlider(blurIterations, true);

                scatterDistance = new JSONStorableFloat("Scatter Distance", 0.1f, 0.0f, 0.1f, true, true);
                RegisterFloat(scatterDistance);
                CreateSlider(scatterDistance, true);

                scatterIntensity = new JSONStorableFloat("Scatter Intensity", 5f, 0f, 5f, true, true);
                RegisterFloat(scatterIntensity);
                CreateSlider(scatterIntensity, true);

                // AddSSS multiplies this by 0.01 before handing it to the shader, so the default
                // 0.001 becomes 0.00001.
                softDepthBias = new JSONStorableFloat("Soft Depth Bias", 0.001f, 0f, 0.002f, true, true);
                RegisterFloat(softDepthBias);
                CreateSlider(softDepthBias, true);

                // AddSSS passes 1 minus this value as _PreserveOriginal, so its range of 0 to 2
                // maps to 1 down to -1.
                affectDirect = new JSONStorableFloat("Color Affect Direct", 0.2f, 0f, 2f, true, true);
                RegisterFloat(affectDirect);
                CreateSlider(affectDirect, true);


                UIDynamicTextField infos = CreateTextField(new JSONStorableString("Info", "SubsurfaceScatteringSkin by ValroLin"), false);
                infos.height = 12f;
                UIDynamicTextField infos2 = CreateTextField(new JSONStorableString("Info", "Load atleast one person in scene, otherwise plugin will not work"), false);
                infos2.textColor = Color.gray;

                
                // Shader loading is asynchronous, so setup continues in the coroutine and
                // rendering waits for nowStarted.
                StartCoroutine(LoadShaderAndInit());

                timer = 1;
                scantimer = 1;

            } catch (Exception e)
            {
                SuperController.LogError("Exception caught: " + e);
            }
        }

        /// <summary>
        /// Called by the sampling chooser whenever its value changes.
        /// </summary>
        private void SetSamplingRes(string inselectedSamplingRes) {
            _selectedsamplingRes.SetVal(inselectedSamplingRes);
        }

        /// <summary>
        /// Searches only active skin wraps under this plugin's own atom, and changes only the first
        /// GPU material of those whose ToString contains "Scalp".
        /// </summary>
        private void fixScalp()
        {
                //Just for scalp to not render over water
                var skinWraps = containingAtom.gameObject.GetComponentsInChildren<DAZSkinWrap>(false);
                foreach (var skinWrap in skinWraps)
                {
                    if (skinWrap.ToString().Contains("Scalp"))
                        skinWrap.GPUmaterials[0].renderQueue = 2504;
                }
                
        }

        /// <summary>
        /// Runs from QueueRescan, attaching fresh buffers through ApplyBuffer before deciding
        /// whether to reload or start rendering.
        /// </summary>
        protected IEnumerator nowStart()
        {
            ApplyBuffer();
            if (isLoading) StartCoroutine(LoadShaderAndInit());
            else
            {
                nowStarted = true;
            }
            yield return new WaitForEndOfFrame();
        }

        /// <summary>
        /// Each scan replaces activeSkin and reapplies the shader switch, so Person atoms added
        /// after start are picked up within 60 frames.
        /// </summary>
        void Update() {
            if (nowStarted) {

                if (scantimer == 0)
                {

                activeSkin = new List<DAZSkinV2>();
                // The scene-wide search runs only when scantimer reaches zero, which spreads its
                // cost to once per 60 frames.
                foreach (Atom atom in Object.FindObjectsOfType(typeof(Atom)))
                {
                    if (atom.type == "Person")
                    {
                        // Atoms with no character selector or no selected character give null here
                        // and are skipped.
                        DAZSkinV2 curskin = atom.GetComponentInChildren<DAZCharacterSelector>()?.selectedCharacter?.skin;
                        if (curskin)
                        {
                            activeSkin.Add(curskin);
                            foreach (Material mat in curskin.GPUmaterials)
                            {
                                // Eye, mouth, teeth, lash and tear materials are left out by name,
                                // in both the plain and the "-1" suffixed forms, so they keep
                                // their own shaders.
                                if (mat != null
                                && mat.name != "EyeReflection-1"
                                && mat.name != "EyeReflection"
                                && mat.name != "Irises"
                                && mat.name != "Irises-1"
                                && mat.name != "Eyelashes"
                                && mat.name != "Eyelashes-1"
                                && mat.name != "Cornea-1"
                                && mat.name != "Cornea"
                                && mat.name != "Sclera-1"
                                && mat.name != "Sclera"
                                && mat.name != "Pupils-1"
                                && mat.name != "Pupils"
                                && mat.name != "Tear"
                                && mat.name != "Tear-1"
                                && mat.name != "Teeth-1"
                                && mat.name != "Teeth"
                                && mat.name != "Tongue"
                                && mat.name != "Tongue-1"
                                && mat.name != "InnerMouth-1"
                                && mat.name != "InnerMouth"
                                )
                                {
                                    // Materials already on the transparent subsurface shader keep
                                    // it; any other skin material is moved to the tessellated one,
                                    // but both kinds get the tessellation values below.
                                    if (mat.shader.name != "Custom/Subsurface/TransparentGlossNMNoCullSeparateAlphaComputeBuff")
                                        mat.shader = Shader.Find("Custom/Subsurface/GlossNMTessMappedFixedComputeBuff");
                                    mat.SetFloat("_Tess", 3.35f);
                                    mat.SetFloat("_TessPhong", 0.5f);
                                    // Sent once for each material that passes the name filter, to
                                    // every component on the skin's object and its children.
                                    curskin.BroadcastMessage("OnApplicationFocus", true);

                                }
                            }
                        }
                    }
                }

                scantimer = 60;

                }

                scantimer--;
            }
        }

        /// <summary>
        /// Runs after Update every frame and refills each selected camera's buffer, so slider and
        /// color changes show on the next frame.
        /// </summary>
        private void LateUpdate()
        {

            if (nowStarted)
            {
                // The main camera is processed every frame; AddSSS clears its buffer first, so
                // turning SSS off leaves it empty.
                AddSSS(buffer1, cam1);

                if (enableScreenshotCamera.val)
                {
                    if (cam2.enabled)
                        AddSSS(buffer2, cam2);
                    if (cam3.enabled)
                        AddSSS(buffer3, cam3);
                }
                else
                {
                    // Cleared so the screenshot cameras carry no SSS commands while the toggle is
                    // off.
                    buffer2.Clear();
                    buffer3.Clear();
                }

                // The window cameras are looked up every frame until found, and buffer4 and
                // buffer5 are attached only here, after ApplyBuffer has created them.
                if (cam4 == null)
                {
                    // Refresh list of all active camera 
                    Camera[] allCameras = Object.FindObjectsOfType<Camera>();
                    foreach (Camera cam in allCameras)
                    {
                        if (cam.name == "MiniCamera")
                        {
                            cam4 = cam;
                            cam4.depthTextureMode = DepthTextureMode.Depth;
                            cam4.AddCommandBuffer(camEvent, buffer4);
                        }
                    }

                }

                if (cam5 == null)
                {
                    // Refresh list of all active camera 
                    Camera[] allCameras = Object.FindObjectsOfType<Camera>();
                    foreach (Camera cam in allCameras)
                    {
                        if (cam.name == "MainWindowCamera")
                        {
                            cam5 = cam;
                            cam5.depthTextureMode = DepthTextureMode.Depth;
                            cam5.AddCommandBuffer(camEvent, buffer5);
                        }
                    }
                }

                // When the toggle is off the buffer stays attached but empty.
                if (enableWindowCameraHUD.val == true)
                {
                    if (cam4 != null  && cam4.enabled)
                        AddSSS(buffer4, cam4);
                }
                else
                    buffer4.Clear();

                if (enableWindowCamera.val == true)
                {   
                    if (cam5 != null &&  cam5.enabled)
                        AddSSS(buffer5, cam5);
                }
                else
                    buffer5.Clear();
            }
        }

        /// <summary>
        /// Fills the _MaskTex render target that the blur shader can read, by drawing this atom's
        /// renderers with per-renderer mask materials.
        /// </summary>
        public void AddMakeSSSMaskCommands(CommandBuffer passedbuffer, Camera passedcam)
        {
            // Nullable count: null before the first Update scan, and null > 0 is false, so the
            // else branch runs.
            var activeSkinCount = activeSkin?.Count;
            int _MaskTexPropId = Shader.PropertyToID("_MaskTex");
            if (passedcam.name == "Camera (eye)" || passedcam.name == "CenterEyeAnchor")                                           // VR cams are a different size, this is a semi-easy deteciton to let us know
                passedbuffer.GetTemporaryRT(_MaskTexPropId, passedcam.pixelWidth * 2, passedcam.pixelHeight, 24, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
            else
                passedbuffer.GetTemporaryRT(_MaskTexPropId, passedcam.pixelWidth, passedcam.pixelHeight, 24, FilterMode.Bilinear, RenderTextureFormat.ARGB32);

            // The source is None, so the mask starts out with whatever the depth-copy material
            // draws on its own.
            passedbuffer.Blit(BuiltinRenderTextureType.None, _MaskTexPropId, copyDepthShadermaterial2);




            // Every DrawRenderer call below draws into the mask instead of the camera target.
            passedbuffer.SetRenderTarget(_MaskTexPropId);
            maskmaterial.SetColor("ScatteringColor", color.colorPicker.currentColor);


            if (activeSkinCount>0)
            {

                // Every renderer under this plugin's own atom is drawn once per entry in
                // activeSkin. Two people in the scene therefore draw these renderers twice, each
                // with the one mask material kept for that renderer.
                foreach (var dazSkin in activeSkin)
                {
                    foreach (Renderer skinRenderer in containingAtom.GetComponentsInChildren<Renderer>())
                    {
                        // The lookup writes into the rendmaterial field; a miss creates a mask
                        // material and stores it for that renderer.
                        if (!maskMaterials.TryGetValue(skinRenderer, out rendmaterial))
                            maskMaterials[skinRenderer] = rendmaterial = new Material(maskShader);
                        // Copying the renderer's own material properties first keeps its textures
                        // and values, then the scatter color replaces the copied one.
                        rendmaterial.CopyPropertiesFromMaterial(skinRenderer.sharedMaterial);
                        rendmaterial.SetColor("ScatteringColor", color.colorPicker.currentColor);
                        // With the diffuse toggle off, the mask material's _MainTex is cleared, so
                        // the diffuse texture is not used as the SSS texture.
                        if (!diffuseSSS.val)
                            rendmaterial.SetTexture("_MainTex", null);

                        passedbuffer.DrawRenderer(skinRenderer, rendmaterial);


                    }
                }
            }
            else
                passedbuffer.SetGlobalTexture("_MaskTex", _MaskTexPropId);
        }
        
        /// <summary>
        /// Refills a camera's buffer with the whole SSS chain: mask, copy, iterated blur and
        /// composite.
        /// </summary>
        public void AddSSS(CommandBuffer passingbuffer, Camera passingcam)
        {

            // Clearing first makes each call replace the previous frame's commands instead of
            // adding to them.
            passingbuffer.Clear();
            if (enableSSS.val)
            {
                AddMakeSSSMaskCommands(passingbuffer, passingcam);
                int blurPass1 = Shader.PropertyToID("_CPSSSSSBlur1");
                int blurPass2 = Shader.PropertyToID("_CPSSSSSBlur2");
                int temporaryRenderTexture = Shader.PropertyToID("_CPSSSSSSource");                               //scenetexture needs to be copied somewhere

                // A width or height of -1 asks GetTemporaryRT for the camera's full pixel size.
                int reswidth = -1;
                int resheight = -1;

                // Only buffer1, the main camera's, gets the scaled size; for example, a 1920x1080
                // camera with "0.25" gives 480x270 blur targets.
                if (passingcam != null && passingbuffer.name== "Screen Space Subsurface Scattering")
                { 
                    // The chooser strings such as "0.125" are parsed with the invariant culture,
                    // so "0.50" reads as a half under every culture.
                    reswidth = (int)(float.Parse(_selectedsamplingRes.val, System.Globalization.CultureInfo.InvariantCulture) * passingcam.pixelWidth);
                    resheight = (int)(float.Parse(_selectedsamplingRes.val, System.Globalization.CultureInfo.InvariantCulture) * passingcam.pixelHeight);
                }
                passingbuffer.GetTemporaryRT(blurPass1, reswidth, resheight, 16, FilterMode.Bilinear, RenderTextureFormat.ARGBFloat);
                passingbuffer.GetTemporaryRT(blurPass2, reswidth, resheight, 16, FilterMode.Bilinear, RenderTextureFormat.ARGBFloat);
                passingbuffer.GetTemporaryRT(temporaryRenderTexture, -1, -1, 24, FilterMode.Bilinear, RenderTextureFormat.ARGBFloat);

                passingbuffer.SetGlobalFloat("_SoftDepthBias", softDepthBias.val * 0.05f * 0.2f);
                passingbuffer.Blit(BuiltinRenderTextureType.CameraTarget, blurPass2);                        //Copy pass em over to TempBlurPass2, used for blurring
                passingbuffer.Blit(BuiltinRenderTextureType.CameraTarget, temporaryRenderTexture);               //Also copy pass over to RT so it can be used later as _MainTex in last pass

                // Each iteration ping-pongs 2 to 1 to 2 to 1 to 2, so the result always ends in
                // blurPass2; with 0 iterations blurPass2 keeps the unblurred copy.
                for (int i = 1; i <= (int)blurIterations.val; i++)
                {
                    // Strength is distance times (0.08 - 0.022 * i). With distance 0.1 that is
                    // 0.0058, 0.0036 and 0.0014 for i from 1 to 3, while i of 4 or more goes
                    // negative and clamps to 0.
                    passingbuffer.SetGlobalFloat("_BlurStr", Mathf.Clamp01(0.08f * scatterDistance.val - i * 0.022f * scatterDistance.val));  //While blurring, decrement the blurstrength
                    passingbuffer.SetGlobalVector("_BlurVec", new Vector4(1f, 0f, 0f, 0f));
                    passingbuffer.Blit(blurPass2, blurPass1, blurshadermaterial2, 0);              //Blur horizontal
                    passingbuffer.SetGlobalVector("_BlurVec", new Vector4(0f, 1f, 0f, 0f));
                    passingbuffer.Blit(blurPass1, blurPass2, blurshadermaterial2, 0);              //Blur vertical
                    passingbuffer.SetGlobalVector("_BlurVec", new Vector4(1f, 1f, 0f, 0f).normalized);
                    passingbuffer.Blit(blurPass2, blurPass1, blurshadermaterial2, 0);              //Blur diagonal 1
                    passingbuffer.SetGlobalVector("_BlurVec", new Vector4(-1f, 1f, 0f, 0f).normalized);
                    passingbuffer.Blit(blurPass1, blurPass2, blurshadermaterial2, 0);              //Blur diagonal 2
                }

                // The blurred result in blurPass2 is what the composite pass reads as _BlurTex.
                passingbuffer.SetGlobalTexture("_BlurTex", blurPass2);
                passingbuffer.SetGlobalFloat("_EffectStr", scatterIntensity.val);


                // With the default 0.2 this passes 0.8 to the composite pass.
                passingbuffer.SetGlobalFloat("_PreserveOriginal", 1f-affectDirect.val);
                passingbuffer.Blit(temporaryRenderTexture, BuiltinRenderTextureType.CameraTarget, blurshadermaterial2, 1);            //Final pass to combine processed data with original so we get desired subsurface scattering
                // All three temporaries are released at the end of the buffer, so the next
                // execution reallocates them.
                passingbuffer.ReleaseTemporaryRT(blurPass1);
                passingbuffer.ReleaseTemporaryRT(blurPass2);
                passingbuffer.ReleaseTemporaryRT(temporaryRenderTexture);
            }
        }




        void ApplyBuffer()
        {
            // ApplyBuffer runs both from OnEnable and from nowStart, so the buffers of the last
            // call are detached before new ones are made.
            CleanupBuffer();
            // Camera.main must exist here, since its depth mode is set right away.
            cam1 = Camera.main;
            cam1.depthTextureMode = DepthTextureMode.Depth;
            buffer1 = new CommandBuffer();
            buffer1.name = "Screen Space Subsurface Scattering";
            cam1.AddCommandBuffer(camEvent, buffer1);

            // Refresh list of all active camera 
            Camera[] allCameras = Object.FindObjectsOfType<Camera>();
            // The screenshot cameras are matched by name, and buffer2 and buffer3 are created and
            // attached only when a matching camera is found.
            foreach (Camera cam in allCameras)
            {
                if (cam.name == "LoResScreenshotCamera")
                {
                    cam2 = cam;
                    cam2.depthTextureMode = DepthTextureMode.Depth;
                    buffer2 = new CommandBuffer();
                    buffer2.name = "Screen Space Subsurface Scattering 2";
                    cam2.AddCommandBuffer(camEvent, buffer2);

                }

                if (cam.name == "HiResScreenshotCamera")
                {
                    cam3 = cam;
                    cam3.depthTextureMode = DepthTextureMode.Depth;
                    buffer3 = new CommandBuffer();
                    buffer3.name = "Screen Space Subsurface Scattering 3";
                    cam3.AddCommandBuffer(camEvent, buffer3);

                }

                }
            // Buffers 4 and 5 are only created here; LateUpdate attaches them once it finds their
            // cameras.
            buffer4 = new CommandBuffer();
            buffer4.name = "Screen Space Subsurface Scattering 4";

            buffer5 = new CommandBuffer();
            buffer5.name = "Screen Space Subsurface Scattering 5";

        }


        /// <summary>
        /// Detaches every buffer from its camera and drops the references; the whole body runs only
        /// when buffer1 exists.
        /// </summary>
        void CleanupBuffer()
        {
            if (buffer1 != null)
            {
                buffer1.Clear();
                cam1.RemoveCommandBuffer(camEvent, buffer1);
                buffer1 = null;

                buffer2.Clear();
                cam2.RemoveCommandBuffer(camEvent, buffer2);
                buffer2 = null;

                buffer3.Clear();
                cam3.RemoveCommandBuffer(camEvent, buffer3);
                buffer3 = null;

                // cam4 and cam5 are set back to null so LateUpdate searches for them again and
                // attaches the new buffers.
                if (cam4 != null)
                {
                    buffer4.Clear();
                    cam4.RemoveCommandBuffer(camEvent, buffer4);
                    buffer4 = null;
                    cam4 = null;
                }


                if (cam5 != null)
                {
                    buffer5.Clear();
                    cam5.RemoveCommandBuffer(camEvent, buffer5);
                    buffer5 = null;
                    cam5 = null;
                }
            }
        }


        /// <summary>
        /// Paired with OnDisable, so a disabled plugin leaves no SSS commands on any camera.
        /// </summary>
        void OnEnable()
        {
            ApplyBuffer();
        }

        void OnDisable()
        {
            CleanupBuffer();
        }
            
        /// <summary>
        /// When on, the face, torso and genital slots load CompareSkin.png and the limbs slot loads
        /// CompareLimbsSkin.png from the plugin folder; when off, each slot reloads the path held
        /// in its URL storable.
        /// </summary>
        private void toggleCompare()
        {
            if (enableSSSCompare.val)
            {
                QueueLoadTexture(GetPluginPath() + "/CompareSkin.png", FaceTextureLoaded);
                QueueLoadTexture(GetPluginPath() + "/CompareSkin.png", TorsoTextureLoaded);
                QueueLoadTexture(GetPluginPath() + "/CompareLimbsSkin.png", LimbsTextureLoaded);
                QueueLoadTexture(GetPluginPath() + "/CompareSkin.png", GensTextureLoaded);
            }
            else
            {
                QueueLoadTexture(storable1FaceUrl.val, FaceTextureLoaded);
                QueueLoadTexture(storable1TorsoUrl.val, TorsoTextureLoaded);
                QueueLoadTexture(storable1LimbsUrl.val, LimbsTextureLoaded);
                QueueLoadTexture(storable1GensUrl.val, GensTextureLoaded);
            }
        }

        /// <summary>
        /// All four slots default to DefaultSSSTex.png next to the plugin; each URL storable
        /// reloads its slot when changed, and the defaults are queued right away at the end.
        /// </summary>
        private void TextureLoader()
        {
            string faceUrl = GetPluginPath() + "/DefaultSSSTex.png";
            string torsoUrl = GetPluginPath() + "/DefaultSSSTex.png";
            string limbsUrl = GetPluginPath() + "/DefaultSSSTex.png";
            string gensUrl = GetPluginPath() + "/DefaultSSSTex.png";


            storable1FaceUrl = new JSONStorableUrl("Load Face Subdermis Texture", faceUrl, url => { QueueLoadTexture(url, FaceTextureLoaded); }, "jpg|png|tif|tiff");
            RegisterUrl(storable1FaceUrl);
            var storable1ButtonFace = CreateButton("Load Face Subdermis Texture");
            storable1FaceUrl.suggestedPath = defaultDir;
            storable1FaceUrl.RegisterFileBrowseButton(storable1ButtonFace.button);

            storable1TorsoUrl = new JSONStorableUrl("Load Torso Subdermis Texture", torsoUrl, url => { QueueLoadTexture(url, TorsoTextureLoaded); }, "jpg|png|tif|tiff");
            RegisterUrl(storable1TorsoUrl);
            var storable1ButtonTorso = CreateButton("Load Torso Subdermis Texture");
            storable1TorsoUrl.suggestedPath = defaultDir;
            storable1TorsoUrl.RegisterFileBrowseButton(storable1ButtonTorso.button);

            storable1LimbsUrl = new JSONStorableUrl("Load Limbs Subdermis Texture", limbsUrl, url => { QueueLoadTexture(url, LimbsTextureLoaded); }, "jpg|png|tif|tiff");
            RegisterUrl(storable1LimbsUrl);
            var storable1ButtonLimbs = CreateButton("Load Limbs Subdermis Texture");
            storable1LimbsUrl.suggestedPath = defaultDir;
            storable1LimbsUrl.RegisterFileBrowseButton(storable1ButtonLimbs.button);

            storable1GensUrl = new JSONStorableUrl("Load Gens Subdermis Texture", gensUrl, url => { QueueLoadTexture(url, GensTextureLoaded); }, "jpg|png|tif|tiff");
            RegisterUrl(storable1GensUrl);
            var storable1ButtonGens = CreateButton("Load Gens Subdermis Texture");
            storable1GensUrl.suggestedPath = defaultDir;
            storable1GensUrl.RegisterFileBrowseButton(storable1ButtonGens.button);


            QueueLoadTexture(faceUrl, FaceTextureLoaded);
            QueueLoadTexture(torsoUrl, TorsoTextureLoaded);
            QueueLoadTexture(limbsUrl, LimbsTextureLoaded);
            QueueLoadTexture(gensUrl, GensTextureLoaded);
        }

        /// <summary>
        /// Same storable, button and browser wiring as TextureLoader, for any label and callback;
        /// the caller keeps the returned storable.
        /// </summary>
        public static JSONStorableUrl SetupTexture2DChooser(MVRScript self, string label, string defaultValue, bool rightSide, TextureSetCallback callback)
        {
            var textureUrl = new JSONStorableUrl(label, defaultValue, url => { QueueLoadTexture(url, callback); }, "jpg|png|tif|tiff");
            self.RegisterUrl(textureUrl);
            var browseButton = self.CreateButton(label);
            textureUrl.suggestedPath = defaultDir;
            textureUrl.RegisterFileBrowseButton(browseButton.button);

            return textureUrl;
        }
        /// <summary>
        /// Nothing is queued, and the callback never runs, when the threaded image loader does not
        /// exist or the URL is null or empty.
        /// </summary>
        private static void QueueLoadTexture(string url, TextureSetCallback callback)
        {
            if (ImageLoaderThreaded.singleton == null)
            {

            }
            else
            {
                if (string.IsNullOrEmpty(url)) { return; }
                var request = new ImageLoaderThreaded.QueuedImage();
                request.imgPath = url;
                // Forced reload with the cache skipped, so a changed file on disk is read again;
                // the image is loaded as linear data without mipmaps or compression.
                request.forceReload = true;
                request.skipCache = true;
                request.compress = false;
                request.createMipMaps = false;
                request.isNormalMap = false;
                request.linear = true;
                request.createAlphaFromGrayscale = false;
                request.createNormalFromBump = false;
                request.bumpStrength = 1f;
                request.isThumbnail = false;
                request.fillBackground = false;
                request.invert = false;
                request.callback = (qi) =>
                {
                    Texture2D tex = qi.tex;
                    if (tex != null)
                    {
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Trilinear;
                        tex.anisoLevel = 0;
                    }
                    // The callback runs even when loading failed, so a slot field can be set to
                    // null.
                    callback(tex);
                };
                ImageLoaderThreaded.singleton.QueueImage(request);
            }
        }

        /// <summary>
        /// Stores the loaded face texture, or null after a failed load.
        /// </summary>
        private void FaceTextureLoaded(Texture2D tex)
        {
            textureFace = tex;
        }

        private void TorsoTextureLoaded(Texture2D tex)
        {
            textureTorso = tex;
        }

        private void LimbsTextureLoaded(Texture2D tex)
        {
            textureLimbs = tex;
        }

        private void GensTextureLoaded(Texture2D tex)
        {
            textureGens = tex;
        }

        /// <summary>
        /// Lets a coroutine yield on an asset bundle load: keepWaiting stays true until the
        /// loader's callback sets done.
        /// </summary>
        private class LoadAssetBundle : CustomYieldInstruction
        {
            private MeshVR.AssetLoader.AssetBundleFromFileRequest req;

            private bool done;
            public bool success => req.assetBundle != null;

            /// <summary>
            /// Returns null when the bundle did not load.
            /// </summary>
            public T GetAsset<T>(string name) where T : UnityEngine.Object => req.assetBundle?.LoadAsset<T>(name);

            public LoadAssetBundle(string url)
            {
                req = new MeshVR.AssetLoader.AssetBundleFromFileRequest();
                req.path = url;
                req.callback = (_) =>
                {
                    done = true;
                    //If you use our caching system, you should either call DoneWithAssetBundleFromFile or not - not both.
                    if (req.assetBundle == null)
                        MeshVR.AssetLoader.DoneWithAssetBundleFromFile(req.path);
                };
                MeshVR.AssetLoader.QueueLoadAssetBundleFromFile(req);
            }

            public override bool keepWaiting => !done;
        }
        
        /// <summary>
        /// Returns at once if a mask shader is already loaded; otherwise it loads the bundle at url
        /// and takes the three shaders from it by their paths inside the bundle.
        /// </summary>
        private IEnumerator AttemptLoadShader(string url)
        {
            if (maskShader != null) yield break;
            var request = new LoadAssetBundle(url);
            yield return StartCoroutine(request);
            if (!request.success) yield break;               

            maskShader = request.GetAsset<Shader>("Assets/Resources folder/CUA/CP_SSSSS_Mask.shader");
            sssshader2 = request.GetAsset<Shader>("Assets/Resources folder/CUA/CP_VR_SSSSS_Shader.shader");
            copyDepthShader2 = request.GetAsset<Shader>("Assets/Resources folder/CUA/VAMCP_SSSSS_BlitDepthTextureToDepth.shader");

            // Success is judged by the mask shader alone; the blur and depth-copy materials are
            // then built from the other two shaders.
            if (maskShader != null)
            {
                rendmaterial = new Material(maskShader);
                maskmaterial = new Material(maskShader);
                blurshadermaterial2 = new Material(sssshader2);
                copyDepthShadermaterial2 = new Material(copyDepthShader2);

                // Saving the working path lets the next scene load try it first.
                loadedShaderPath.val = url;
                loadedAssetBundle = true;
            }
            else
            {
                SuperController.LogError("Not found location in  assetbundle,this error occurs when diff plugin version is used in same session(save scene and restart vam). User should extract VAR package and select script from there!");
                // The bundle loaded but lacked the mask shader, so it is released.
                MeshVR.AssetLoader.DoneWithAssetBundleFromFile(url);
            }
        }

        /// <summary>
        /// Cuts storeId at its first underscore and uses that prefix to look up the plugin's full
        /// path in the manager's JSON; for example, "Custom/Scripts/ValroLin/SSSSkin.cs" gives
        /// "Custom/Scripts/ValroLin".
        /// </summary>
        private string GetPluginPath()
        {
            var shortPluginId = storeId.Split('_')[0];
            var fullPluginId = manager.GetJSON()["plugins"][shortPluginId].Value;
            var lastDelim = fullPluginId.LastIndexOfAny(new char[] { '/', '\\' });

            return fullPluginId.Substring(0, lastDelim);
        }

        protected IEnumerator LoadShaderAndInit()
        {
            // Wait an end of frame for the scene to setup
            yield return new WaitForEndOfFrame();

            if (maskShader == null)
            {
                // A bundle path saved in the scene is tried first, then the bundle next to the
                // plugin. AttemptLoadShader returns at once when maskShader is already set.
                if (loadedShaderPath.val != "")
                    yield return AttemptLoadShader(loadedShaderPath.val);

                yield return AttemptLoadShader(GetPluginPath() + "/" + BUNDLE_NAMEWIP);
                yield return AttemptLoadShader(GetPluginPath() + "/" + BUNDLE_NAME);

                // On failure nowStarted is never set, so Update and LateUpdate do nothing.
                if (maskShader == null)
                {
                    SuperController.LogError("main.Failed to load shader,this error occurs when diff plugin version is used in same session(save scene and restart vam). User can extract VAR package and select script from there!");
                    yield break;
                }
            }
            isLoading = false;
            StartCoroutine(QueueRescan());
        }

        /// <summary>
        /// Runs nowStart once, 0.2 seconds later, if fewer than 5 attempts were made, or fewer than
        /// 200 while isLoading is set; a sixth call with isLoading false does nothing.
        /// </summary>
        private IEnumerator QueueRescan()
        {
            if (retryAttempts < 5 || (isLoading && retryAttempts < 200))
            {
                yield return new WaitForSeconds(0.2f);
                retryAttempts++;
                yield return nowStart();
            }
        }
    }
}
