/*
 * Adds screen-space subsurface scattering to a Person atom's skin and moves most skin materials
 * onto a tessellating shader. Init builds the UI storables, queues four region textures and starts
 * LoadShaderAndInit, which loads shaders from an asset bundle, reads the character's skin and
 * hands off to QueueRescan. QueueRescan calls nowStart, which attaches one command buffer per
 * camera and, once the skin exists, creates a private copy material for each skin material. After
 * that, Update swaps the eligible skin materials to tessellation once and LateUpdate rebuilds
 * every active camera's buffer each frame through AddSSS. The flags nowStarted and
 * materialProcessed carry the order of these steps from the coroutines to the per-frame callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;


namespace SubsurfaceScatteringSkinBeta_PersonAtom_ValroLin
{

        /// <summary>
        /// Plugin component for a Person atom. The coroutine chain sets nowStarted, Update then
        /// sets materialProcessed, and LateUpdate draws nothing until both are true.
        /// </summary>
        public class SSSSkin_ValroLin : MVRScript
        {

/// BEGIN VARIABLE DECLARATION --------------------------------------------------------------------------------------

        private Atom _person;
        /// <summary>
        /// Found once in Init; its selectedCharacter is cached in _character, and LoadShaderAndInit
        /// reads the skin from that cached character.
        /// </summary>
        private DAZCharacterSelector _selector;
        private DAZCharacter _character;
        /// <summary>
        /// Null until LoadShaderAndInit finds the character's skin. Its GPUmaterials array sets the
        /// size and indices of sss1Materials and skinmatname.
        /// </summary>
        private DAZSkinV2 skin;

        /// <summary>
        /// Used as the suggested folder for every texture file-browse button.
        /// </summary>
        private static readonly string defaultDir = "Custom/Scripts/ValroLin/";
        /// <summary>
        /// Holds the same file name as BUNDLE_NAMEWIP. Once one attempt has set maskShader2,
        /// AttemptLoadShader returns at once for every later path.
        /// </summary>
        private static readonly string BUNDLE_NAME =
            "sssskinhuntsucmodpersonatomv15.assetbundle";
        private static readonly string BUNDLE_NAMEWIP =
            "sssskinhuntsucmodpersonatomv15.assetbundle";

// class/delegate declarations--------------------------------------------------------------------------------------
        private class LoadAssetBundle : CustomYieldInstruction
        {
            /// <summary>
            /// Only meaningful after keepWaiting turns false. Before the callback runs, assetBundle
            /// is still unset.
            /// </summary>
            public bool success => req.assetBundle != null;

            MeshVR.AssetLoader.AssetBundleFromFileRequest req;
            bool done;

            /// <summary>
            /// Yields null when the bundle failed to load, because of the null-conditional call, so
            /// callers have to check each shader they fetch.
            /// </summary>
            public T GetAsset<T>(string name) where T : UnityEngine.Object
            {
                return req.assetBundle?.LoadAsset<T>(name);
            }

            /// <summary>
            /// Queues the load as soon as the object is built. The callback sets done, which lets a
            /// coroutine waiting on this instruction resume. On failure it releases the request for
            /// this path, so a later attempt on the same file starts fresh.
            /// </summary>
            public LoadAssetBundle(string url)
            {
                req = new MeshVR.AssetLoader.AssetBundleFromFileRequest();
                req.path = url;
                req.callback = (MeshVR.AssetLoader.AssetBundleFromFileRequest _) =>
                {
                    done = true;
                    if (req.assetBundle == null) MeshVR.AssetLoader.DoneWithAssetBundleFromFile(req.path);
                };
                MeshVR.AssetLoader.QueueLoadAssetBundleFromFile(req);
            }

            /// <summary>
            /// Unity polls this every frame while a coroutine yields on the instruction.
            /// </summary>
            public override bool keepWaiting => !done;
        }

        /// <summary>
        /// Receives the loaded texture, or null when the image loader returned none.
        /// </summary>
        public delegate void TextureSetCallback(Texture2D tex);

// JSONStorables/UI Elements declaration --------------------------------------------------------------------------------------
        private JSONStorableFloat alpha;
        private JSONStorableFloat artremvlatency;
        private JSONStorableFloat artremvpixbias;
        private JSONStorableFloat scalpalphathreshold;
        private JSONStorableFloat blurIterations;
        private JSONStorableFloat scatterDistance;
        private JSONStorableFloat scatterIntensity;
        private JSONStorableFloat softDepthBias;
        private JSONStorableFloat affectDirect;
        private JSONStorableFloat _Tess;
        private JSONStorableFloat _TessPhong;
        private JSONStorableFloat _TessellationUniform;
        /// <summary>
        /// Text form of the chosen sampling scale. AddSSS parses it with the invariant culture, so
        /// "0.50" reads as one half in every locale.
        /// </summary>
        private JSONStorableString _selectedsamplingRes = new JSONStorableString("_selectedsamplingRes", "1");
        private JSONStorableUrl lookUpTable;
        private JSONStorableUrl TextureLoaderFaceUrl;
        private JSONStorableUrl TextureLoaderTorsoUrl;
        private JSONStorableUrl TextureLoaderLimbsUrl;
        private JSONStorableUrl TextureLoaderGensUrl;
        private JSONStorableUrl storable1FaceUrl;
        private JSONStorableUrl storable1TorsoUrl;
        private JSONStorableUrl storable1LimbsUrl;
        private JSONStorableUrl storable1GensUrl;

        /// <summary>
        /// Records the bundle path that last loaded successfully. LoadShaderAndInit tries this path
        /// before the files in the plugin folder.
        /// </summary>
        private JSONStorableUrl loadedShaderPath = new JSONStorableUrl("shader", "");
        JSONStorableStringChooser _samplingRes;

        /// <summary>
        /// The four region textures are set only by the *TextureLoaded callbacks. A null one leaves
        /// _MainTex2 as it was copied from the skin material.
        /// </summary>
        Texture2D textureFace;
        Texture2D textureTorso;
        Texture2D textureLimbs;
        Texture2D textureGens;

        int downscaleval;
        int blurIterationsval;
        float scatterDistanceval;
        float scatterIntensityval;
        float softDepthBiasval;
        float affectDirectval;

        JSONStorableBool enableSSS;
        JSONStorableBool enableSSSCompare;
        JSONStorableBool enableScreenshotCamera;
        JSONStorableBool enableWindowCamera;
        JSONStorableBool enableWindowCameraHUD;
        JSONStorableBool enableTessellation;
        JSONStorableBool diffuseSSS;
        JSONStorableBool decalSSS;
        /// <summary>
        /// isLoading is true while the character has no skin yet. It sends nowStart back into
        /// LoadShaderAndInit instead of building materials.
        /// </summary>
        bool loadedAssetBundle;
        bool isLoading;
        int retryAttempts;
        int timer;
        /// <summary>
        /// Counts frames between fixScalp runs in Update. Init starts it at 1.
        /// </summary>
        int scalptimer=0;
        /// <summary>
        /// Set only by nowStart after sss1Materials exists. Update and LateUpdate do nothing before
        /// it is set.
        /// </summary>
        bool nowStarted = false;
        /// <summary>
        /// Becomes true during the first pass over the skin materials. It stops Update from
        /// swapping shaders again and lets LateUpdate start drawing.
        /// </summary>
        bool materialProcessed = false;
        bool directionalLightFound = false;
        /// <summary>
        /// One temporary render-texture ID that every camera's mask commands reuse. It is then
        /// exposed to shaders as the global _MaskTex.
        /// </summary>
        private int maskRT = Shader.PropertyToID("_MaskTex");
        /// <summary>
        /// Material names in the same order as skin.GPUmaterials, filled once in Update.
        /// AddMakeSSSMaskCommands indexes it by material index, so it must be complete before
        /// LateUpdate runs.
        /// </summary>
        List<string> skinmatname = new List<string>();
		
// String arrays --------------------------------------------------------------------------------------
        string[] tessellationExcludedNames = new string[] { "EyeReflection-1", "EyeReflection", "0Irises", "0Irises-1", "Eyelashes", "Eyelashes-1","Cornea-1", "Cornea", "Sclera-1", "Sclera", "Pupils-1", "Pupils", "Tear", "Tear-1", "0Teeth-1", "0Teeth", "0Tongue","0Tongue-1","0InnerMouth-1","0InnerMouth"};
        /// <summary>
        /// AddMakeSSSMaskCommands tests these same names written out inline, so changing this array
        /// alone does not change which materials reach the mask.
        /// </summary>
        string[] maskMaterialNames = new string[] { "Teeth", "Teeth-1", "Head", "Hips-2", "Genitalia", "Genitalia-1", "Feet", "Feet-1", "Shoulders", "Neck", "Hips", "Torso", "Nipples", "Forearms", "Tongue", "Ears", "Legs", "Nostrils", "Lacrimals", "Lips", "Face", "Hands", "Legs", "defaultMat", "Head-1", "Shoulders-1", "Neck-1", "Hips-1", "Torso-1", "Nipples-1", "Forearms-1", "Tongue-1", "Ears-1", "Legs-1", "Nostrils-1", "Lacrimals-1", "Lips-1", "Face-1", "Hands-1", "Legs-1", "defaultMat-1", "InnerMouth", "InnerMouth-1", "Gums", "Gums-1", "0Sclera", "0Sclera-1", "Irises", "Irises-1", "Fingernails", "Fingernails-1", "Toenails", "Toenails-1" };

//Shaders --------------------------------------------------------------------------------------
        protected Shader shader;
        protected Shader sssshader;
        protected Shader maskShader;
        protected Shader copyDepthShader;
        protected Shader sssshader2;
        protected Shader maskShader2;
        protected Shader copyDepthShader2;
        /// <summary>
        /// Of the shader fields, only the ones AttemptLoadShader assigns get a value. maskShader2
        /// also serves as the marker that the bundle has loaded.
        /// </summary>
        protected Shader tessShader;
        protected Shader tessShader2;
        protected Shader tessShader3;
        protected Shader tessShader4;
        protected Shader tessShader5;
        protected Shader shadowShader;
        protected Shader skyshop;
        /// <summary>
        /// Template for every entry in sss1Materials. Those materials take their properties from
        /// the skin each frame, but they keep this shader.
        /// </summary>
        protected Shader tessellation;
        public Material maskmaterial;
        public Material blurshadermaterial;
        public Material copyDepthShadermaterial;
        public Material maskmaterial2;
        public Material blurshadermaterial2;
        public Material copyDepthShadermaterial2;
		public Material test;
        /// <summary>
        /// Parallel to skin.GPUmaterials. Entry i is the material that draws submesh i into the
        /// mask.
        /// </summary>
        private Material[] sss1Materials;
		
//Filters, buffers and List---------------------------------------------------------------------------------
        protected List<Material[]> ourMaterials = new List<Material[]>();
        /// <summary>
        /// Every buffer is attached at this event, so the scattering pass runs after opaque
        /// geometry and before opaque image effects.
        /// </summary>
        CameraEvent camEvent = CameraEvent.BeforeImageEffectsOpaque;

//Cameras----------------------------------------------------------------------------------
        public Camera cam;
        public Camera cam1;
        public Camera cam2;
        public Camera cam3;
        public Camera cam4;
        public Camera cam5;

//Color  JSonStorables-------------------------------------------------------------------------------
        protected JSONStorableColor color;
		
//CommandBuffers---------------------------------------------------------------------------------------
        private CommandBuffer buffer;
        CommandBuffer buffer1;
        CommandBuffer buffer2;
        CommandBuffer buffer3;
        CommandBuffer buffer4;
        CommandBuffer buffer5;
		
        static int scatteringColorID;
        /// <summary>
        /// Builds the storables and UI, queues the default textures and starts loading the shaders.
        /// Any exception is logged and not rethrown, so a failure part-way through leaves the
        /// plugin half-built.
        /// </summary>
        public override void Init()
        {
            try
            {
                // A missing atom also fails this test, because the null-conditional gives null,
                // which is not "Person".
                if (containingAtom?.type != "Person")
                {
                    SuperController.LogError("This plugin only works on Person atoms");
                    DestroyImmediate(this);

                    return;
                }

                this._person = containingAtom;
                this._selector = this._person.GetComponentInChildren<DAZCharacterSelector>();
                // Captured once. A character picked later on the selector is not seen by this
                // plugin.
                this._character = this._selector.selectedCharacter;

//UI Section------------------------------------------------------------------------------------------------
                this.enableSSS = new JSONStorableBool("Enable Subsurface Scattering", true);
                this.RegisterBool(this.enableSSS);
                this.CreateToggle(this.enableSSS);
                this.diffuseSSS = new JSONStorableBool("Blend Diffuse Tex with SSS Tex", true);
                this.RegisterBool(this.diffuseSSS);
                this.CreateToggle(this.diffuseSSS);
                // Its callback reloads all four region textures whenever the toggle changes.
                this.enableSSSCompare = new JSONStorableBool("Compare Skin", false,
                    (_) => toggleCompare());
                this.RegisterBool(this.enableSSSCompare);
                this.CreateToggle(this.enableSSSCompare);
                this.enableTessellation = new JSONStorableBool("Tessellation", true);
                this.RegisterBool(this.enableTessellation);
                this.CreateToggle(this.enableTessellation);

                this.enableScreenshotCamera = new JSONStorableBool("SSS on Screenshot Camera", true);
                this.RegisterBool(this.enableScreenshotCamera);
                this.CreateToggle(this.enableScreenshotCamera);

                this.enableWindowCamera = new JSONStorableBool("SSS on Window Camera", false);
                this.RegisterBool(this.enableWindowCamera);
                this.CreateToggle(this.enableWindowCamera);
                
                this.enableWindowCameraHUD = new JSONStorableBool("SSS on Window Camera HUD", false);
                this.RegisterBool(this.enableWindowCameraHUD);
                this.CreateToggle(this.enableWindowCameraHUD);
            
                
                // fixScalp compares each scalp's _AlphaAdjust with this value. At the default -1,
                // only scalps whose _AlphaAdjust is -1 or lower are moved.
                this.scalpalphathreshold = new JSONStorableFloat("Scalp Fixer Alpha Threshold", -1.00f, -1.00f, 1.00f, true, true);
                RegisterFloat(this.scalpalphathreshold);
                CreateSlider(this.scalpalphathreshold);
                
                //sss parameters
                color = new JSONStorableColor("Subdermal Scatter Color", HSVColorPicker.RGBToHSV(1.00f,0.50f,0.50f));
                this.RegisterColor(color);
                this.CreateColorPicker(color, true);
                
                // Each choice is a scale factor for buffer1's blur textures. For example, "0.25"
                // on a 1920x1080 camera gives 480x270.
                var samplingOptions = new List<string>();
                samplingOptions.Add("1");
                samplingOptions.Add("0.50");
                samplingOptions.Add("0.25");
                samplingOptions.Add("0.125");
                
                // Starts from _selectedsamplingRes ("1"), and SetSamplingRes copies every later
                // choice back into it. The choices are assigned only after the popup is created.
                this._samplingRes = new JSONStorableStringChooser("StorableChooser", null, _selectedsamplingRes.val, "Sampling Resolution", SetSamplingRes);
                this.CreatePopup(_samplingRes, true);
                this._samplingRes.choices = samplingOptions;
                this.RegisterStringChooser(this._samplingRes);
                this.RegisterUrl(this.loadedShaderPath);
            
                // AddSSS truncates this value to an int, so 2.9 means two iterations. Each
                // iteration costs four full-screen blits.
                this.blurIterations = new JSONStorableFloat("Blur Iterations", 3.00f, 0.00f, 6.00f, true, true);
                this.RegisterFloat(this.blurIterations);
                this.CreateSlider(this.blurIterations, true);
                
                // Scales the per-iteration blur strength in AddSSS.
                this.scatterDistance = new JSONStorableFloat("Scatter Distance", 0.051f, 0.00f, 0.1f, true, true);
                this.RegisterFloat(this.scatterDistance);
                this.CreateSlider(this.scatterDistance, true);

                this.scatterIntensity = new JSONStorableFloat("Scatter Intensity", 3.00f, 0, 5.00f, true, true);
                this.RegisterFloat(this.scatterIntensity);
                this.CreateSlider(this.scatterIntensity, true);

                // AddSSS multiplies this by 0.0001 before it reaches the shader. The default 0.05
                // becomes 0.000005.
                this.softDepthBias = new JSONStorableFloat("Soft Depth Bias", 0.050f, 0.00f, 0.2f, true, true);
                this.RegisterFloat(this.softDepthBias);
                this.CreateSlider(this.softDepthBias, true);

                // Sent to the shader as 1 minus this value. The default 0.2 gives 0.8, and the
                // maximum 2 gives -1.
                this.affectDirect = new JSONStorableFloat("Color Affect Direct", 0.20f, 0.00f, 2.00f, true, true);
                this.RegisterFloat(this.affectDirect);
                this.CreateSlider(this.affectDirect, true);

                //texture
                TextureLoader();
                UIDynamicTextField textField = CreateTextField(new JSONStorableString("Info", "SubsurfaceScatteringSkin by ValroLin Version : 8"));
                textField.height = 12;
                UIDynamicTextField textField2 = CreateTextField(new JSONStorableString("Info", "enabling SSS on Window Camera may show blinking artifact but during video recording it will not show."));
                textField2.textColor = Color.gray;
//START ------------------------------------------------------------------------------------------------
                StartCoroutine(LoadShaderAndInit());
		
		// timer is only set here; scalptimer's count starts from this value.
		timer = 1;
                scalptimer = 1;
           
           }//end try
            catch (Exception e)
            {
                SuperController.LogError("Exception caught: " + e);
            } //end try-catch
        } //end Init()

        /// <summary>
        /// Callback of the sampling chooser. The change takes effect the next time LateUpdate
        /// rebuilds buffer1.
        /// </summary>
        private void SetSamplingRes(string inselectedSamplingRes)
        {
            _selectedsamplingRes.SetVal(inselectedSamplingRes);
        }

        /// <summary>
        /// Checks only active DAZSkinWrap children, since includeInactive is false. A wrap matches
        /// when Unity's ToString text, which contains its GameObject name, includes "Scalp". Only
        /// the first GPU material is tested and changed. A scalp above the threshold keeps whatever
        /// render queue it already has.
        /// </summary>
        private void fixScalp()
        {
            DAZSkinWrap[] skinWraps = containingAtom.gameObject.GetComponentsInChildren<DAZSkinWrap>(false);
            foreach (DAZSkinWrap skinWrap in skinWraps)
            {
                if (skinWrap.ToString().Contains("Scalp"))
                {
                    if (skinWrap.GPUmaterials[0].GetFloat("_AlphaAdjust") <= scalpalphathreshold.val)
                        skinWrap.GPUmaterials[0].renderQueue = 2504;
                }
            }
        }
        
        /// <summary>
        /// Each call is one rescan attempt. While the skin is missing, it restarts
        /// LoadShaderAndInit, which rereads the skin and queues the next attempt. Once the skin is
        /// present, it creates the copy materials and sets nowStarted.
        /// </summary>
        protected IEnumerator nowStart()
        {
            
            // ApplyBuffer also runs from OnEnable, so on every retry it detaches the buffers it
            // attached before and attaches new ones.
            ApplyBuffer();
            if (isLoading)
            {
                StartCoroutine(LoadShaderAndInit());
            }
            
            else
            {
                // One tessellation-shader material per skin material, so the indices line up with
                // GPUmaterials and skinmatname.
                sss1Materials = new Material[skin.GPUmaterials.Length];
                for (int i = 0; i < skin.GPUmaterials.Length; i++)
                    sss1Materials[i] = new Material(tessellation);
        
                fixScalp();
                nowStarted = true;
            }
            
            yield return new WaitForEndOfFrame();
        }//nowStart IEnumerator

        // Update is called once per frame
        void Update()
        {
            if (nowStarted)
            if (!materialProcessed)
            {
                foreach (var sm in skin.GPUmaterials)
                {
                    skinmatname.Add(sm.name);
                    // Eye, teeth, tongue and inner-mouth materials named in tessellationExcludedNames
                    // are excluded from tessellation. Every name is still recorded in skinmatname,
                    // so its indices stay aligned with GPUmaterials.
                    if (sm != null && sm.name != tessellationExcludedNames[0] && sm.name != tessellationExcludedNames[1] && sm.name != tessellationExcludedNames[2] && sm.name != tessellationExcludedNames[3] && sm.name != tessellationExcludedNames[4] && sm.name != tessellationExcludedNames[5] && sm.name != tessellationExcludedNames[6] && sm.name != tessellationExcludedNames[7] && sm.name != tessellationExcludedNames[8] && sm.name != tessellationExcludedNames[9] && sm.name != tessellationExcludedNames[10] && sm.name != tessellationExcludedNames[11] && sm.name != tessellationExcludedNames[12] && sm.name != tessellationExcludedNames[13] && sm.name != tessellationExcludedNames[14] && sm.name != tessellationExcludedNames[15] && sm.name != tessellationExcludedNames[16] && sm.name != tessellationExcludedNames[17] && sm.name != tessellationExcludedNames[18] && sm.name != tessellationExcludedNames[19])
                    {
                        // Materials already using the transparent separate-alpha shader keep it
                        // but still receive the tessellation properties. _Tess is set to 3.35,
                        // _TessPhong to 0.5 and _TessTex to white.
                        if (sm.shader.name != "Custom/Subsurface/TransparentGlossNMNoCullSeparateAlphaComputeBuff") sm.shader = Shader.Find("Custom/Subsurface/GlossNMTessMappedFixedComputeBuff");
                        sm.SetFloat("_Tess", 3.35f);
                        sm.SetFloat("_TessPhong", 0.50f);
                        sm.SetTexture("_TessTex", Texture2D.whiteTexture);
                        skin.BroadcastMessage("OnApplicationFocus", true);
                    
                    }//if -> tesselation applied
                    // Set inside the loop, but the foreach still finishes. All names are recorded
                    // and all materials processed in this single frame.
                    materialProcessed = true;
                }//foreach
            } //if - !materialProcessed
            //periodically reapply the scalp fix
            if (scalptimer == 250)
            {
                fixScalp();
                scalptimer = 1;
            }
            scalptimer++;
        } //Update()
        
      /// <summary>
      /// Rebuilds the scattering buffers after Update has run. cam1 is refreshed on every frame.
      /// When a toggle is off, that camera's buffer is cleared, not detached, so it stays attached
      /// and draws nothing.
      /// </summary>
      void LateUpdate()
        {
            if (nowStarted)
            if (materialProcessed)
            {
                AddSSS(buffer1, cam1);
                
                if (enableScreenshotCamera.val)
                {
                    if(cam2.enabled)
                        AddSSS(buffer2, cam2);
                     if(cam3.enabled)
                        AddSSS(buffer3, cam3);
                } 
                else
                {
                    buffer2.Clear();
                    buffer3.Clear();
                }
                
                
                // The search repeats every frame until a camera named "MiniCamera" exists. buffer4
                // is attached to every match, and cam4 ends up as the last match found.
                if(cam4 == null) {
                    var cameras = FindObjectsOfType<Camera>();
                    foreach(var camera in cameras) {
                       if (camera.name == "MiniCamera") {
                            cam4 = camera;
                            cam4.depthTextureMode = DepthTextureMode.Depth;
                            cam4.AddCommandBuffer(camEvent, buffer4);
                       }
                   }
                }
                if(cam5 == null) {
                    var cameras = FindObjectsOfType<Camera>();
                    foreach(var camera in cameras) {
                       if (camera.name == "MainWindowCamera") {
                            cam5 = camera;
                            cam5.depthTextureMode = DepthTextureMode.Depth;
                            cam5.AddCommandBuffer(camEvent, buffer5);
                       }
                   }
                }
                
                // The HUD toggle drives the "MiniCamera" buffer, and the window-camera toggle
                // below drives "MainWindowCamera".
                if (enableWindowCameraHUD.val)
                {
                    if (cam4 != null && cam4.enabled)
                        AddSSS(buffer4, cam4);
                } 
                else
                {
                    buffer4.Clear();
                }
                
                if (enableWindowCamera.val)
                {
                    if (cam5 != null && cam5.enabled)
                        AddSSS(buffer5, cam5);
                } 
                else
                {
                    buffer5.Clear();
                }
            } // if materialProcessed
        } //LateUpdate()
        

//Codes for Buffer show below -------------------------------------------------------------------------------------------------------
        public void AddMakeSSSMaskCommands(CommandBuffer passedbuffer, Camera passedcam)
        {
//Mask Section
            if (passedcam.name == "Camera (eye)" || passedcam.name == "CenterEyeAnchor") passedbuffer.GetTemporaryRT(maskRT, passedcam.pixelWidth * 2, passedcam.pixelHeight, 24, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
            else passedbuffer.GetTemporaryRT(maskRT, passedcam.pixelWidth, passedcam.pixelHeight, 24, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
            passedbuffer.Blit(BuiltinRenderTextureType.None, maskRT, copyDepthShadermaterial);
            passedbuffer.SetRenderTarget(maskRT);
            // skinmatname must hold at least as many entries as GPUmaterials, which the
            // materialProcessed gate in LateUpdate provides.
            for (int i = 0; i < skin.GPUmaterials.Length; i++)
            {
                if((skinmatname[i]=="Teeth")||(skinmatname[i]=="Teeth-1")||(skinmatname[i]=="Head")||(skinmatname[i]=="Hips-2")||(skinmatname[i]=="Genitalia")||(skinmatname[i]=="Genitalia-1")||(skinmatname[i]=="Feet")||(skinmatname[i]=="Feet-1")||(skinmatname[i]=="Shoulders")||(skinmatname[i]=="Neck")||(skinmatname[i]=="Hips")||(skinmatname[i]=="Torso")||(skinmatname[i]=="Nipples")||(skinmatname[i]=="Forearms")||(skinmatname[i]=="Tongue")||(skinmatname[i]=="Ears")||(skinmatname[i]=="Legs")||(skinmatname[i]=="Nostrils")||(skinmatname[i]=="Lacrimals")||(skinmatname[i]=="Lips")||(skinmatname[i]=="Face")||(skinmatname[i]=="Hands")||(skinmatname[i]=="Legs")||(skinmatname[i]=="defaultMat")||(skinmatname[i]=="Head-1")||(skinmatname[i]=="Shoulders-1")||(skinmatname[i]=="Neck-1")||(skinmatname[i]=="Hips-1")||(skinmatname[i]=="Torso-1")||(skinmatname[i]=="Nipples-1")||(skinmatname[i]=="Forearms-1")||(skinmatname[i]=="Tongue-1")||(skinmatname[i]=="Ears-1")||(skinmatname[i]=="Legs-1")||(skinmatname[i]=="Nostrils-1")||(skinmatname[i]=="Lacrimals-1")||(skinmatname[i]=="Lips-1")||(skinmatname[i]=="Face-1")||(skinmatname[i]=="Hands-1")||(skinmatname[i]=="Legs-1")||(skinmatname[i]=="defaultMat-1")||(skinmatname[i]=="InnerMouth")||(skinmatname[i]=="InnerMouth-1")||(skinmatname[i]=="Gums")||(skinmatname[i]=="Gums-1")||(skinmatname[i]=="0Sclera")||(skinmatname[i]=="0Sclera-1")||(skinmatname[i]=="Irises")||(skinmatname[i]=="Irises-1")||(skinmatname[i]=="Fingernails")||(skinmatname[i]=="Fingernails-1")||(skinmatname[i]=="Toenails")||(skinmatname[i]=="Toenails-1"))
                {
                    // Written to the live skin material, not the copy, so the tessellation toggle
                    // takes effect on the next rendered frame.
                    if(enableTessellation.val) 
                        skin.GPUmaterials[i].SetTexture("_TessTex", Texture2D.whiteTexture);//this show tessellation variation across body parts
                    else 
                        skin.GPUmaterials[i].SetTexture("_TessTex", Texture2D.blackTexture);//this percentage tessellation all around the body
                    
                    // Copied every frame so the mask material follows any change made to the skin
                    // material. The overrides below must come after this copy, or it would
                    // overwrite them.
                    sss1Materials[i].CopyPropertiesFromMaterial(skin.GPUmaterials[i]);
                    sss1Materials[i].SetColor("ScatteringColor", color.colorPicker.currentColor);
                    if (!diffuseSSS.val)
                        sss1Materials[i].SetTexture("_MainTex", null);
                    
                    // Each name belongs to at most one region list. A null region texture leaves
                    // whatever _MainTex2 the skin material had.
                    if (textureFace != null && (skinmatname[i] == "Face-1" || skinmatname[i] == "Lips" || skinmatname[i] == "Lips-1" || skinmatname[i] == "Face" || skinmatname[i] == "Tongue-1" || skinmatname[i] == "Tongue" || skinmatname[i] == "Teeth" || skinmatname[i] == "Teeth-1" || skinmatname[i] == "InnerMouth" || skinmatname[i] == "InnerMouth-1" || skinmatname[i] == "Gums" || skinmatname[i] == "Gums-1"))
                        sss1Materials[i].SetTexture("_MainTex2", textureFace);
                    if (textureTorso != null && (skinmatname[i] == "Torso" || skinmatname[i] == "Torso-1" || skinmatname[i] == "Nostrils" || skinmatname[i] == "Lacrimals" || skinmatname[i] == "Nostrils-1" || skinmatname[i] == "Lacrimals-1" || skinmatname[i] == "Ears" || skinmatname[i] == "Ears-1" || skinmatname[i] == "Head" || skinmatname[i] == "Head-1" || skinmatname[i] == "Neck" || skinmatname[i] == "Neck-1" || skinmatname[i] == "Nipples" || skinmatname[i] == "Nipples-1" || skinmatname[i] == "Hips-1" || skinmatname[i] == "Hips" || skinmatname[i] == "Hips-2" || skinmatname[i] == "0Sclera" || skinmatname[i] == "0Sclera-1" || skinmatname[i] == "Irises" || skinmatname[i] == "Irises-1"))
                        sss1Materials[i].SetTexture("_MainTex2", textureTorso);
                    if (textureLimbs != null && (skinmatname[i] == "Feet" || skinmatname[i] == "Feet-1" || skinmatname[i] == "Hands" || skinmatname[i] == "Legs" || skinmatname[i] == "Forearms" || skinmatname[i] == "Legs-1" || skinmatname[i] == "Forearms-1" || skinmatname[i] == "Hands-1" || skinmatname[i] == "Legs-1" || skinmatname[i] == "Shoulders" || skinmatname[i] == "Shoulders-1" || skinmatname[i] == "Legs" || skinmatname[i] == "Fingernails" || skinmatname[i] == "Fingernails-1" || skinmatname[i] == "Toenails" || skinmatname[i] == "Toenails-1"))
                        sss1Materials[i].SetTexture("_MainTex2", textureLimbs);
                    if (textureGens != null && (skinmatname[i] == "Genitalia" || skinmatname[i] == "Genitalia-1" || skinmatname[i] == "defaultMat" || (skinmatname[i] == "defaultMat-1")))
                        sss1Materials[i].SetTexture("_MainTex2", textureGens);
              
                    // Disabled materials are skipped, and so are those whose copied _AlphaAdjust
                    // is exactly -1. Submesh i is drawn with material i in object space, since the
                    // matrix is identity.
                    if(skin.materialsEnabled[i])
                    if (sss1Materials[i].GetFloat("_AlphaAdjust") != -1f) passedbuffer.DrawMesh(skin.Mesh, Matrix4x4.identity, sss1Materials[i], i);
                }
            } //for  end  

            // Shaders in later passes of this buffer can read the mask through the global
            // _MaskTex.
            passedbuffer.SetGlobalTexture("_MaskTex", maskRT);
        } //AddMakeSSSMaskCommands End

        /// <summary>
        /// Rebuilds one camera's buffer from scratch. It draws the mask, copies the camera image
        /// twice, blurs one copy and composites it back over the camera target. When SSS is
        /// disabled, the buffer stays empty and the camera renders unchanged.
        /// </summary>
        public void AddSSS(CommandBuffer passingbuffer, Camera passingcam)
        {
            passingbuffer.Clear();

            if(enableSSS.val) 
            {
                AddMakeSSSMaskCommands(passingbuffer , passingcam);

                int blurPass1 = Shader.PropertyToID("_CPSSSSSBlur1");
                int blurPass2 = Shader.PropertyToID("_CPSSSSSBlur2");
                int temporaryRenderTexture = Shader.PropertyToID("_CPSSSSSSource");
                // In Unity, -1 asks for the camera's full pixel size. Only buffer1 gets an
                // explicit scaled size; for example, "0.50" on a 1920x1080 camera gives 960x540.
                int width = -1;
                int height = -1;
                if (passingcam != null && passingbuffer.name == "Screen Space Subsurface Scattering")
                {
                    width = (int)(float.Parse(_selectedsamplingRes.val, CultureInfo.InvariantCulture) * passingcam.pixelWidth);
                    height = (int)(float.Parse(_selectedsamplingRes.val, CultureInfo.InvariantCulture) * passingcam.pixelHeight);
                }

                passingbuffer.GetTemporaryRT(blurPass1, width, height, 16, FilterMode.Bilinear, RenderTextureFormat.ARGBFloat);
                passingbuffer.GetTemporaryRT(blurPass2, width, height, 16, FilterMode.Bilinear, RenderTextureFormat.ARGBFloat);

                
                passingbuffer.GetTemporaryRT(temporaryRenderTexture, -1, -1, 24, FilterMode.Bilinear, RenderTextureFormat.ARGBFloat);
                // With the default 0.05, this sets 0.05 x 0.0001 = 0.000005.
                passingbuffer.SetGlobalFloat("_SoftDepthBias", (0.01f * softDepthBias.val * 0.05f * 0.2f));
                // blurPass2 seeds the blur chain, while temporaryRenderTexture keeps an untouched
                // copy of the frame that the final composite reads from.
                passingbuffer.Blit(BuiltinRenderTextureType.CameraTarget, blurPass2);
                passingbuffer.Blit(BuiltinRenderTextureType.CameraTarget, temporaryRenderTexture);
                // Each iteration does four directional passes: horizontal, vertical and the two
                // diagonals. The ping-pong ends in blurPass2, which is what gets bound as _BlurTex
                // below. At zero iterations blurPass2 still holds the unblurred camera copy.
                for (int i = 1; i <= (int)blurIterations.val; i++)
                {
                    // _BlurStr equals clamp01(d x (0.08 - 0.022 x i)). At the default d = 0.051 it
                    // is 0.002958 for i = 1, 0.001836 for i = 2 and 0.000714 for i = 3. From i = 4
                    // the term turns negative and clamps to 0.
                    passingbuffer.SetGlobalFloat("_BlurStr", Mathf.Clamp01(scatterDistance.val * 0.08f - i * 0.022f * scatterDistance.val));
                    passingbuffer.SetGlobalVector("_BlurVec", new Vector4(1, 0, 0, 0));
                    passingbuffer.Blit(blurPass2, blurPass1, blurshadermaterial2, 0);
                    passingbuffer.SetGlobalVector("_BlurVec", new Vector4(0, 1, 0, 0));
                    passingbuffer.Blit(blurPass1, blurPass2, blurshadermaterial2, 0);
                    passingbuffer.SetGlobalVector("_BlurVec", new Vector4(1, 1, 0, 0).normalized);
                    passingbuffer.Blit(blurPass2, blurPass1, blurshadermaterial2, 0);
                    passingbuffer.SetGlobalVector("_BlurVec", new Vector4(-1, 1, 0, 0).normalized);
                    passingbuffer.Blit(blurPass1, blurPass2, blurshadermaterial2, 0);
                }
                passingbuffer.SetGlobalTexture("_BlurTex", blurPass2);
                passingbuffer.SetGlobalFloat("_EffectStr", scatterIntensity.val);
                passingbuffer.SetGlobalFloat("_PreserveOriginal", 1 - affectDirect.val);
                // Pass 1 reads the untouched copy and writes to the camera target, with _EffectStr
                // and _PreserveOriginal set just above.
                passingbuffer.Blit(temporaryRenderTexture, BuiltinRenderTextureType.CameraTarget, blurshadermaterial2, 1); // need a blit that doesn't use destination alpha
                
                // These releases are recorded into the buffer, so the textures are freed when the
                // buffer executes.
                passingbuffer.ReleaseTemporaryRT(blurPass1);
                passingbuffer.ReleaseTemporaryRT(blurPass2);
                passingbuffer.ReleaseTemporaryRT(temporaryRenderTexture);
            } //end if SSS enabled
        } //AddSSS command buffer End
        
        /// <summary>
        /// Cleans up first, so repeated calls from OnEnable and every nowStart retry leave one set
        /// of buffers, not several. buffer4 and buffer5 are created here but attached in
        /// LateUpdate, because those cameras may not exist yet.
        /// </summary>
        private void ApplyBuffer()
        {
            CleanupBuffer();
            cam1 = Camera.main;
            cam1.depthTextureMode = DepthTextureMode.Depth;
            buffer1 = new CommandBuffer();
            buffer1.name = "Screen Space Subsurface Scattering";
            cam1.AddCommandBuffer(camEvent, buffer1);
            // Camera names select the screenshot cameras. If several cameras share a name, the
            // last one found is kept in the field.
            var cameras = FindObjectsOfType<Camera>();
            foreach(var camera in cameras) {
                if (camera.name == "LoResScreenshotCamera")
                {
                    cam2 = camera;
                    cam2.depthTextureMode = DepthTextureMode.Depth;
                    buffer2 = new CommandBuffer();
                    buffer2.name = "Screen Space Subsurface Scattering 2";
                    cam2.AddCommandBuffer(camEvent, buffer2);
                }
                if (camera.name == "HiResScreenshotCamera")
                {
                    cam3 = camera;
                    cam3.depthTextureMode = DepthTextureMode.Depth;
                    buffer3 = new CommandBuffer();
                    buffer3.name = "Screen Space Subsurface Scattering 3";
                    cam3.AddCommandBuffer(camEvent, buffer3);
                }
            }
            buffer4 = new CommandBuffer();
            buffer4.name = "Screen Space Subsurface Scattering 4";
            buffer5 = new CommandBuffer();
            buffer5.name = "Screen Space Subsurface Scattering 5";
        }// Apply buffer End

        /// <summary>
        /// Does nothing until buffer1 exists. It resets cam4 and cam5 to null so LateUpdate
        /// searches for those cameras again.
        /// </summary>
        private void CleanupBuffer()
        {
            if (buffer1 != null) {
                buffer1.Clear();
                cam1.RemoveCommandBuffer(camEvent, buffer1);
                buffer1 = null;
                buffer2.Clear();
                cam2.RemoveCommandBuffer(camEvent, buffer2);
                buffer2 = null;
                buffer3.Clear();
                cam3.RemoveCommandBuffer(camEvent, buffer3);
                buffer3 = null;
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
                
            } //if buffer end
        } //Cleanup buffer End
       
        /// <summary>
        /// Unity calls this whenever the component becomes enabled. The buffers are attached again
        /// here.
        /// </summary>
        private void OnEnable() 
        {
            ApplyBuffer();
        } //OnEnable buffer
        
        /// <summary>
        /// Detaches every buffer, so the cameras render without scattering while the plugin is
        /// disabled.
        /// </summary>
        private void OnDisable() 
        {
            CleanupBuffer();
        } //OnDisable buffer
        
//Codes for Buffer Show Ends Here ---------------------------------------------------------------------------------------------------

//Codes for Textures for SSS Skin starts here ---------------------------------------------------------------------------------------
        private void toggleCompare() {            
                if (enableSSSCompare.val) {
                    QueueLoadTexture(GetPluginPath() + "/CompareSkin.png", FaceTextureLoaded);
                    QueueLoadTexture(GetPluginPath() + "/CompareSkin.png", TorsoTextureLoaded);
                    QueueLoadTexture(GetPluginPath() + "/CompareLimbsSkin.png", LimbsTextureLoaded);
                    QueueLoadTexture(GetPluginPath() + "/CompareSkin.png", GensTextureLoaded);
                } else {
                    QueueLoadTexture(storable1FaceUrl.val, FaceTextureLoaded);
                    QueueLoadTexture(storable1TorsoUrl.val, TorsoTextureLoaded);
                    QueueLoadTexture(storable1LimbsUrl.val, LimbsTextureLoaded);
                    QueueLoadTexture(storable1GensUrl.val, GensTextureLoaded);
                }
        }

        /// <summary>
        /// Creates the four region URL storables, each defaulting to DefaultSSSTex.png in the
        /// plugin folder. Picking a new file queues its load. The four defaults are also queued
        /// right away, before any saved values are applied.
        /// </summary>
        void TextureLoader() {
            string facepath = GetPluginPath() + "/DefaultSSSTex.png";
            string torsopath = GetPluginPath() + "/DefaultSSSTex.png";
            string limbspath = GetPluginPath() + "/DefaultSSSTex.png";
            string genspath = GetPluginPath() + "/DefaultSSSTex.png";
            storable1FaceUrl = new JSONStorableUrl("Load Face Subdermis Texture", facepath, url => {
                QueueLoadTexture(url, FaceTextureLoaded);
            }, "jpg|png|tif|tiff");
            RegisterUrl(storable1FaceUrl);
            var storable1ButtonFace = CreateButton("Load Face Subdermis Texture");
            storable1FaceUrl.suggestedPath = defaultDir;
            storable1FaceUrl.RegisterFileBrowseButton(storable1ButtonFace.button);
            storable1TorsoUrl = new JSONStorableUrl("Load Torso Subdermis Texture", torsopath, url => {
                QueueLoadTexture(url, TorsoTextureLoaded);
            }, "jpg|png|tif|tiff");
            RegisterUrl(storable1TorsoUrl);
            var storable1ButtonTorso = CreateButton("Load Torso Subdermis Texture");
            storable1TorsoUrl.suggestedPath = defaultDir;
            storable1TorsoUrl.RegisterFileBrowseButton(storable1ButtonTorso.button);
            storable1LimbsUrl = new JSONStorableUrl("Load Limbs Subdermis Texture", limbspath, url => {
                QueueLoadTexture(url, LimbsTextureLoaded);
            }, "jpg|png|tif|tiff");
            RegisterUrl(storable1LimbsUrl);
            var storable1ButtonLimbs = CreateButton("Load Limbs Subdermis Texture");
            storable1LimbsUrl.suggestedPath = defaultDir;
            storable1LimbsUrl.RegisterFileBrowseButton(storable1ButtonLimbs.button);
            storable1GensUrl = new JSONStorableUrl("Load Gens Subdermis Texture", genspath, url => {
                QueueLoadTexture(url, GensTextureLoaded);
            }, "jpg|png|tif|tiff");
            RegisterUrl(storable1GensUrl);
            var storable1ButtonGens = CreateButton("Load Gens Subdermis Texture");
            storable1GensUrl.suggestedPath = defaultDir;
            storable1GensUrl.RegisterFileBrowseButton(storable1ButtonGens.button);
            QueueLoadTexture(facepath, FaceTextureLoaded);
            QueueLoadTexture(torsopath, TorsoTextureLoaded);
            QueueLoadTexture(limbspath, LimbsTextureLoaded);
            QueueLoadTexture(genspath, GensTextureLoaded);
        }        

        /// <summary>
        /// Builds a URL storable whose changes load into the given callback, with a browse button
        /// on the chosen side. The storable is registered on the given script.
        /// </summary>
        public static JSONStorableUrl SetupTexture2DChooser(MVRScript self, string label, string defaultValue, bool rightSide, TextureSetCallback callback) {
            var textureUrl = new JSONStorableUrl(label, defaultValue, (url) => { QueueLoadTexture(url, callback); }, "jpg|png|tif|tiff");
            self.RegisterUrl(textureUrl);            
            var browseButton = self.CreateButton(label, rightSide);
            textureUrl.suggestedPath = defaultDir;
            textureUrl.RegisterFileBrowseButton(browseButton.button);
            return textureUrl;            
        }//Setup Texture2DChooser

        /// <summary>
        /// Returns without calling the callback when the loader singleton is missing or the URL is
        /// empty, so the region keeps its current texture. Otherwise the image loads linear and
        /// uncompressed without mipmaps, bypassing the cache.
        /// </summary>
        private static void QueueLoadTexture(string url, TextureSetCallback callback)
        {
            if (ImageLoaderThreaded.singleton == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            var qi = new ImageLoaderThreaded.QueuedImage();
            qi.imgPath = url;
            qi.forceReload = true;
            qi.skipCache = true;
            qi.compress = false;
            qi.createMipMaps = false;
            qi.isNormalMap = false;
            qi.linear = true;
            qi.createAlphaFromGrayscale = false;
            qi.createNormalFromBump = false;
            qi.bumpStrength = 1.0f;
            qi.isThumbnail = false;
            qi.fillBackground = false;
            qi.invert = false;
            // Sets clamp wrapping and trilinear filtering on a texture that arrives. The callback
            // still runs when the texture is null, which clears that region.
            qi.callback = (ImageLoaderThreaded.QueuedImage qimg) =>
            {
                var tex = qimg.tex;
                if (tex != null)
                {
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Trilinear;
                    tex.anisoLevel = 0;
                }
                callback(tex);
            };
            ImageLoaderThreaded.singleton.QueueImage(qi);
        }//QueueLoadTexture End

        // Callbacks 
        private void FaceTextureLoaded(Texture2D tex)
        {
            if (textureFace != null) Destroy(textureFace);
            textureFace = tex;
        }
        private void TorsoTextureLoaded(Texture2D tex)
        {
            if (textureTorso != null) Destroy(textureTorso);
            textureTorso = tex;
        }
        private void LimbsTextureLoaded(Texture2D tex)
        {
            if (textureLimbs != null) Destroy(textureLimbs);
            textureLimbs = tex;
        }
        private void GensTextureLoaded(Texture2D tex)
        {
            if (textureGens != null) Destroy(textureGens);
            textureGens = tex;
        }
        
        /// <summary>
        /// Loads the shaders from one bundle path and returns early once maskShader2 is set.
        /// Success is judged only by the mask shader. The SSS and copy-depth materials are built
        /// only then, and the path is recorded. On failure the bundle request is released.
        /// </summary>
        IEnumerator AttemptLoadShader(string url)
        {
            if (maskShader2 != null) yield break;
            
            LoadAssetBundle request = new LoadAssetBundle(url);
            yield return StartCoroutine(request);
            
            if (!request.success) yield break;
            // Both branches fetch the same asset path, so tessShader4 gets the same shader
            // whatever the main camera is.
            if (Camera.main.name == "Camera (eye)" || Camera.main.name == "CenterEyeAnchor")
            {
                tessShader4 = request.GetAsset<Shader>("Assets/Resources folder/PersonAtomV15/GeneratedFromSurface-TessellationSample3.shader");
            }
            else
            {
                tessShader4 = request.GetAsset<Shader>("Assets/Resources folder/PersonAtomV15/GeneratedFromSurface-TessellationSample3.shader");
            }
            maskShader2 = request.GetAsset<Shader>("Assets/Resources folder/PersonAtomV15/VAMCP_VR_SSSSS_Mask.shader");
            copyDepthShader2 = request.GetAsset<Shader>("Assets/Resources folder/PersonAtomV15/VAMCP_SSSSS_BlitDepthTextureToDepth.shader");
            sssshader2 = request.GetAsset<Shader>("Assets/Resources folder/PersonAtomV15/CP_VR_SSSSS_Shader.shader");
            tessellation = request.GetAsset<Shader>("Assets/Resources folder/PersonAtomV15/UniyuPhongTessellationFixed.shader");
            if (maskShader2 != null)
            {
                blurshadermaterial2 = new Material(sssshader2);
                copyDepthShadermaterial = new Material(copyDepthShader2);
                loadedShaderPath.val = url;
                loadedAssetBundle = true;
            }
            else
            {
                SuperController.LogError("Not found location in  assetbundle,this error occurs when diff plugin version is used in same session(save scene and restart vam). User should extract VAR package and select script from there!");
                MeshVR.AssetLoader.DoneWithAssetBundleFromFile(url);
            }
        } //AttemptLoadShader End

        // Folder that holds the plugin file
        private string GetPluginPath()
        {
            // Takes the storeId text before the first underscore as the key under "plugins" in the
            // manager's JSON. That entry holds the plugin file path. For example, "a/b/Plugin.cs"
            // gives "a/b". The path needs at least one '/' or '\'; otherwise the Substring length
            // is -1 and the call throws.
            var actualStoreId = storeId.Split('_')[0];
            string pluginPath = manager.GetJSON()["plugins"][actualStoreId].Value;

            return pluginPath.Substring(0, pluginPath.LastIndexOfAny(new char[] { '/', '\\' }) );
        }//GetPluginPath END

        /// <summary>
        /// Tries three bundle sources in order: the recorded path, then the two files in the plugin
        /// folder. It logs and stops if all of them fail. When the shaders are already loaded, as
        /// on every retry from nowStart, it goes straight to reading the skin.
        /// </summary>
        protected IEnumerator LoadShaderAndInit()
        {
            yield return new WaitForEndOfFrame();

            if (maskShader2 == null)
            {
                // Each yield runs AttemptLoadShader to completion as a nested coroutine before the
                // next source is tried.
                if(loadedShaderPath.val != "") yield return AttemptLoadShader(loadedShaderPath.val);
                yield return AttemptLoadShader(GetPluginPath() + "/" + BUNDLE_NAMEWIP);
                yield return AttemptLoadShader(GetPluginPath() + "/" + BUNDLE_NAME);

                if (maskShader2 == null) {
                    SuperController.LogError("main.Failed to load shader,this error occurs when diff plugin version is used in same session(save scene and restart vam). User can extract VAR package and select script from there!");
                    yield break;
                }
            }
            
            skin = _character.skin;
            
            if (skin == null)
                isLoading = true;
            else
                isLoading = false;
            
            // Each pass starts a new QueueRescan, so retries form a chain of coroutines, one after
            // another, not a loop.
            StartCoroutine(QueueRescan());
        } //Load Shader and Initialize End

        /// <summary>
        /// One attempt per call. retryAttempts is never reset, so after 200 attempts the plugin
        /// stays unstarted and logs nothing.
        /// </summary>
        private IEnumerator QueueRescan()
        {
            // There are up to 200 attempts 0.2 s apart (about 40 s); the first that finds the skin
            // starts the plugin.
            if (retryAttempts < 200)
            {
                yield return new WaitForSeconds(0.2f);
                retryAttempts++;
                yield return nowStart();
            }
        } //QueueRescan End

//End Functions --------------------------------------------------------------------------------------------------------------------------------------
        } //MVRScript End
} //Namespace End       
