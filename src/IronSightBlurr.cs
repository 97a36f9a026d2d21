/*
 * Adds near-only depth-of-field blur to the player's view while a held firearm is raised to the
 * eye, and suppresses it whenever an active PIPScope eyepiece is near the head. Awake binds the
 * config, loads the shader and finds the PIPScope types. Scene events and player-rig changes go
 * through RequestRefresh, which destroys every effect and defers rebinding by one frame.
 * LateUpdate then finishes any pending refresh and gates on the master switch and the shader.
 * Every 0.25 s it rescans hands, scopes and cameras, then judges the aim and pushes the config
 * values into each IronSightBlurrEffect. The effects, playerHands and scopes lists are shared by
 * the scan, the per-frame logic and the teardown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using Sodalite.Api;
using UnityEngine;
using ButtonEvent = Sodalite.ButtonClickEventArgs;
using UnityEngine.SceneManagement;

namespace Soltemex.IronSightBlur
{
    [BepInPlugin("SoltemexDLL.IronSightBlurr", "IronSightBlurr", "1.0.6")]
    [BepInDependency("nrgill28.Sodalite", "1.4.1")]
    [BepInProcess("h3vr.exe")]
    public sealed class IronSightBlurr : BaseUnityPlugin
    {
        /// <summary>
        /// master gates all blur, forceAim skips the held-gun aim test, and visualizeNear is copied
        /// into every effect each frame.
        /// </summary>
        private ConfigEntry<bool> master, forceAim, visualizeNear;
        private ConfigEntry<int> debugView;
        private ConfigEntry<float> headX, headY, minZ, maxZ, angle;
        private ConfigEntry<float> blurEnd, transition, strength;
        private ConfigEntry<float> scopeDistance;
        /// <summary>
        /// Holds at most one effect per camera GameObject. Scan adds entries, LateUpdate prunes
        /// destroyed ones, and ClearRuntimeBindings destroys and empties the whole list.
        /// </summary>
        private readonly List<IronSightBlurrEffect> effects = new List<IronSightBlurrEffect>();
        /// <summary>
        /// Filled once in Awake. While it is empty, LateUpdate keeps every effect off.
        /// </summary>
        private readonly List<Type> scopeTypes = new List<Type>();
        /// <summary>
        /// Rebuilt from scratch on every Scan, so a scope destroyed between scans shows up as a
        /// null entry that NearScope skips.
        /// </summary>
        private readonly List<Component> scopes = new List<Component>();
        private readonly List<FVRViveHand> playerHands = new List<FVRViveHand>();
        private WristMenuButton button, diagnosticsButton;
        private float lastGunTime;
        /// <summary>
        /// These strings only feed Diagnose and the log; they never affect whether blur is applied.
        /// </summary>
        private string state = "Waiting for first update", gunDetails = "No held firearm", lastGunRuntimeDetails = "No firearm observed yet";
        private Shader shader;
        private AssetBundle bundle;
        /// <summary>
        /// Read from the shader's _IronSightRevision property. Any value below 104, including 0
        /// when the property is absent, keeps the effect off.
        /// </summary>
        private float shaderRevision;
        /// <summary>
        /// Unscaled time of the next allowed Scan. Setting it to 0 forces a scan on the next
        /// eligible LateUpdate.
        /// </summary>
        private float nextScan;
        private bool sceneEventsRegistered;
        private bool refreshPending;
        private bool configReloadPending;
        /// <summary>
        /// Frame number before which a pending refresh makes LateUpdate return early.
        /// </summary>
        private int refreshAfterFrame;
        // Player references observed on the previous frame, used to recover
        // after the VR rig/camera is rebuilt without a scene transition.
        private bool hasPlayerSnapshot;
        /// <summary>
        /// The rig objects seen on the previous frame. If any of them differs, LateUpdate treats it
        /// as a new scene and requests a refresh.
        /// </summary>
        private FVRPlayerBody trackedBody;
        private Camera trackedEye;
        private Transform trackedHead;
        /// <summary>
        /// Binds a float setting with an AcceptableValueRange, so BepInEx holds the stored value
        /// between low and high.
        /// </summary>
        private ConfigEntry<float> Number(string section, string key, float value, float low, float high, string description)
        {
            return Config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(low, high)));
        }

        private void Awake()
        {
            master = Config.Bind("General", "Enabled", true, "Enable near-only iron sight depth of field. Wrist button saves this value.");
            forceAim = Config.Bind("Diagnostics", "ForceAim", false, "TEST ONLY: bypass held-gun/aim checks. Master switch and optical-scope protection still apply.");
            visualizeNear = Config.Bind("Diagnostics", "VisualizeNear", false, "TEST ONLY: tint near-depth pixels red when active. Turn off after checking depth coverage.");
            debugView = Config.Bind("Diagnostics", "DebugView", 0, new ConfigDescription("0=normal/red near visualization; 1=depth-independent green tint; 2=depth grayscale (white at 1 metre). Requires active effect. Reset to 0 after testing.", new AcceptableValueRange<int>(0, 2)));
            headX = Number("Aim", "HeadRangeX", 0.05f, 0.005f, 0.5f, "Maximum head offset on muzzle local X, metres.");
            headY = Number("Aim", "HeadRangeY", 0.25f, 0.005f, 0.5f, "Maximum head offset on muzzle local Y, metres; allow sight height above bore.");
            minZ = Number("Aim", "MinMuzzleDistance", 0.25f, 0f, 3f, "Minimum distance behind muzzle along its forward axis, metres.");
            maxZ = Number("Aim", "MaxMuzzleDistance", 1.5f, 0.05f, 5f, "Maximum distance behind muzzle, metres. Must exceed minimum.");
            angle = Number("Aim", "MaxAimAngle", 45f, 1f, 90f, "Maximum angle between head forward and muzzle forward, degrees.");
            blurEnd = Number("DepthOfField", "BlurDistance", 0.25f, 0.005f, 2f, "Camera-space distance where near blur becomes zero, metres. Farther pixels remain unchanged.");
            transition = Number("DepthOfField", "TransitionWidth", 0.025f, 0.001f, 0.5f, "Soft depth transition ending at BlurDistance, metres. Larger values soften the distance threshold.");
            strength = Number("DepthOfField", "BlurRadius", 10f, 0f, 32f, "Foreground blur radius in render-target pixels, including silhouette spread. Try 8-12. Zero disables blur. Existing config values are preserved.");
            scopeDistance = Number("Optics", "PIPScopeEyepieceRange", 0.3f, 0.02f, 1f, "Suppress blur whenever an active PIPScope ocular lens is within this head distance, metres.");
            // The shader bundle is expected beside the plugin DLL, and a missing file falls
            // through to Shader.Find.
            string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location), "ironsightblurr-shaders");
            // Load the bundled Unity shader (assets/IronSightBlurr.shader),
            // falling back to a shader already known to Unity.
            if (File.Exists(bundlePath))
            {
                bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle != null) shader = bundle.LoadAsset<Shader>("Assets/IronSightBlurr.shader");
            }
            if (shader == null) shader = Shader.Find("Hidden/IronSightBlurr/NearOnly");
            if (shader == null || !shader.isSupported) Logger.LogError("Near-only shader missing/unsupported. Build Tools/IronSightBlurr/Build Shader Bundle and place ironsightblurr-shaders beside the plugin DLL. Effect stays off.");
            // A throwaway material is needed because the revision lives as a shader property
            // default. The material is destroyed right after its value is read.
            if (shader != null)
            {
                Material probe = new Material(shader);
                shaderRevision = probe.HasProperty("_IronSightRevision") ? probe.GetFloat("_IronSightRevision") : 0f;
                UnityEngine.Object.Destroy(probe);
                Logger.LogInfo("Shader bundle path=" + bundlePath + "; shader=" + shader.name + "; revision=" + shaderRevision);
                if (shaderRevision < 104f) Logger.LogError("OLD SHADER BUNDLE: revision 104 required. Rebuild and replace ironsightblurr-shaders together with the DLL. Effect disabled until updated.");
            }
            // Searches each loaded assembly for a global-namespace type named PIPScope. Only
            // Component subclasses are kept, because Scan calls FindObjectsOfType and NearScope
            // reads the transform and GameObject.
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType("PIPScope", false);
                if (type != null && typeof(Component).IsAssignableFrom(type)) scopeTypes.Add(type);
            }
            if (scopeTypes.Count == 0) Logger.LogError("PIPScope type unavailable; blur stays off to protect optical sights.");
        }

        private void Start()
        {
            EnsureButtons();
        }

        /// <summary>
        /// Idempotent: each button is created once and re-added only if absent, so LateUpdate can
        /// call this after every refresh without duplicates.
        /// </summary>
        private void EnsureButtons()
        {
            if (button == null) button = new WristMenuButton("IronSightBlurr: Toggle", Toggle);
            if (diagnosticsButton == null) diagnosticsButton = new WristMenuButton("IronSightBlurr: Diagnose", Diagnose);
            if (!WristMenuAPI.Buttons.Contains(button)) WristMenuAPI.Buttons.Add(button);
            if (!WristMenuAPI.Buttons.Contains(diagnosticsButton)) WristMenuAPI.Buttons.Add(diagnosticsButton);
        }

        /// <summary>
        /// The flag stops the scene handlers from being subscribed twice when the plugin is
        /// disabled and re-enabled.
        /// </summary>
        private void OnEnable()
        {
            if (!sceneEventsRegistered)
            {
                SceneManager.sceneLoaded += SceneLoaded;
                SceneManager.sceneUnloaded += SceneUnloaded;
                SceneManager.activeSceneChanged += ActiveSceneChanged;
                sceneEventsRegistered = true;
            }

            // Refresh loaded objects before the first frame; defer one frame so
            // the VR rig can finish registering Start/OnEnable work first.
            RequestRefresh(true);
        }

        private void UnregisterSceneEvents()
        {
            if (!sceneEventsRegistered) return;
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneUnloaded -= SceneUnloaded;
            SceneManager.activeSceneChanged -= ActiveSceneChanged;
            sceneEventsRegistered = false;
        }

        /// <summary>
        /// Scene loads and active-scene changes also reload the config file, while unloads only
        /// rebind.
        /// </summary>
        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            RequestRefresh(true);
            Logger.LogInfo("Scene loaded: " + scene.name + "; refreshing player bindings (" + mode + ").");
        }

        private void SceneUnloaded(Scene scene)
        {
            RequestRefresh(false);
        }

        private void ActiveSceneChanged(Scene previous, Scene current)
        {
            RequestRefresh(true);
        }

        /// <summary>
        /// Effects are marked inactive and disabled before Destroy, because Unity delays
        /// destruction to the end of the frame and they could otherwise still render. Resetting
        /// lastGunTime makes Diagnose's secondsAgo count from the refresh.
        /// </summary>
        private void ClearRuntimeBindings()
        {
            foreach (IronSightBlurrEffect effect in effects)
            {
                if (effect != null)
                {
                    effect.Active = false;
                    effect.enabled = false;
                    UnityEngine.Object.Destroy(effect);
                }
            }
            effects.Clear();
            playerHands.Clear();
            scopes.Clear();
            trackedBody = null;
            trackedEye = null;
            trackedHead = null;
            hasPlayerSnapshot = false;
            gunDetails = "Waiting for player after refresh";
            lastGunRuntimeDetails = "No firearm observed since refresh";
            lastGunTime = Time.unscaledTime;
        }

        /// <summary>
        /// The reload flag is ORed, so a later false request cannot cancel a pending reload. For
        /// example, sceneLoaded(true) followed by sceneUnloaded(false) in the same frame still
        /// reloads. Called during frame N, LateUpdate returns on N and proceeds on N+1, and
        /// nextScan = 0 makes that frame scan at once.
        /// </summary>
        private void RequestRefresh(bool reloadConfig = false)
        {
            ClearRuntimeBindings();
            refreshPending = true;
            configReloadPending = configReloadPending || reloadConfig;
            refreshAfterFrame = Time.frameCount + 1;
            nextScan = 0f;
            state = "Waiting for scene/player refresh";
        }

        /// <summary>
        /// Writes the current state, settings, hands, effect cameras and every enabled camera to
        /// the log. It changes nothing.
        /// </summary>
        private void Diagnose(object sender, ButtonEvent args)
        {
            Logger.LogInfo("IronSightBlurr 1.0.6: " + state + "; " + gunDetails + "; BlurDistance=" + blurEnd.Value + "; Radius=" + strength.Value + "; scopeTypes=" + scopeTypes.Count + "; scopes=" + scopes.Count + "; shaderRevision=" + shaderRevision + "; ForceAim=" + forceAim.Value + "; VisualizeNear=" + visualizeNear.Value + "; DebugView=" + debugView.Value);
            Logger.LogInfo("Player hands=" + playerHands.Count + "; recent firearm=" + lastGunRuntimeDetails + "; secondsAgo=" + (Time.unscaledTime - lastGunTime).ToString("F1"));
            foreach (FVRViveHand hand in playerHands)
            {
                if (hand == null) continue;
                FVRInteractiveObject holding = hand.CurrentInteractable;
                Logger.LogInfo("Hand=" + hand.name + "; interactable=" + (holding == null ? "null" : holding.name + " (" + holding.GetType().FullName + ")"));
            }
            foreach (IronSightBlurrEffect effect in effects)
            {
                if (effect == null) continue;
                Camera camera = effect.GetComponent<Camera>();
                Logger.LogInfo("Effect camera=" + camera.name + "; active=" + effect.Active + "; renderCalls=" + effect.RenderCalls + "; processedCalls=" + effect.ProcessedCalls + "; depthTexture=" + effect.DepthTextureInfo + "; nearClip=" + camera.nearClipPlane + "; farClip=" + camera.farClipPlane + "; depth=" + camera.depthTextureMode);
                // Geometry closer than the near plane is clipped, so a BlurDistance at or inside
                // it leaves no pixel to blur.
                if (camera.nearClipPlane >= blurEnd.Value) Logger.LogWarning("BlurDistance is at/before the near clipping plane: no visible geometry can receive blur. Increase BlurDistance.");
            }
            foreach (Camera camera in Camera.allCameras)
            {
                Logger.LogInfo("Available camera=" + camera.name + "; isEyeCam=" + (GM.CurrentPlayerBody != null && GM.CurrentPlayerBody.EyeCam == camera) + "; enabled=" + camera.enabled + "; targetTexture=" + (camera.targetTexture != null));
            }
        }

        /// <summary>
        /// The new value is saved to disk at once. Switching off deactivates effects immediately,
        /// while switching on waits for the next LateUpdate to re-evaluate.
        /// </summary>
        private void Toggle(object sender, ButtonEvent args)
        {
            master.Value = !master.Value;
            Config.Save();
            if (!master.Value) StopEffects();
            Logger.LogInfo("IronSightBlurr " + (master.Value ? "ON" : "OFF"));
        }

        /// <summary>
        /// Runs after other scripts move the head and hands, so the aim test sees this frame's
        /// poses.
        /// </summary>
        private void LateUpdate()
        {
            // Freshen config after the scene loader finishes and bind to the
            // rebuilt player.
            if (refreshPending)
            {
                if (Time.frameCount < refreshAfterFrame) return;
                refreshPending = false;
                if (configReloadPending)
                {
                    configReloadPending = false;
                    try
                    {
                        // A failed reload is only logged, and the previously loaded values keep
                        // being used.
                        Config.Reload();
                        Logger.LogInfo("Config reloaded after scene/player enable: Enabled=" + master.Value + "; BlurDistance=" + blurEnd.Value + "; BlurRadius=" + strength.Value + "; TransitionWidth=" + transition.Value);
                    }
                    catch (Exception error)
                    {
                        Logger.LogError("Config reload failed: " + error.Message);
                    }
                }
                EnsureButtons();
            }

            FVRMovementManager movement = GM.CurrentMovementManager;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            Camera liveEye = body != null ? body.EyeCam : null;
            Transform liveHead = body != null ? body.Head : null;
            // Prefer CurrentPlayerBody, but keep the older movement-manager
            // head as a fallback for unusual character modes.
            if (liveHead == null && movement != null) liveHead = movement.Head;

            // Existing hand/player instances can move between levels. Treat
            // that exactly like a new observation scene and rebind everything.
            if (hasPlayerSnapshot && (trackedBody != body || trackedEye != liveEye || trackedHead != liveHead))
            {
                RequestRefresh(false);
                return;
            }
            trackedBody = body;
            trackedEye = liveEye;
            trackedHead = liveHead;
            hasPlayerSnapshot = true;

            // The state string reports the first failing check in this order, so a disabled master
            // switch is reported even when the head is also missing.
            if (liveHead == null || !master.Value || shader == null || !shader.isSupported || shaderRevision < 104f || scopeTypes.Count == 0)
            {
                state = !master.Value ? "Disabled" : liveHead == null ? "No player head" : shader == null ? "Shader missing" : !shader.isSupported ? "Shader unsupported" : shaderRevision < 104f ? "Old shader bundle; rebuild/replace it" : "PIPScope type missing";
                StopEffects();
                return;
            }
            // Limits the costly FindObjectsOfType work to four scans per second.
            if (Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + .25f; Scan(liveHead); }

            bool aiming = false;
            // Reset every frame. When several hands hold guns, the last one checked in the loop
            // supplies the text.
            gunDetails = "No held firearm";
            foreach (FVRViveHand hand in playerHands)
            {
                if (hand == null || !hand.gameObject.activeInHierarchy) continue;
                FVRFireArm gun = HeldGun(hand);
                if (gun == null) continue;
                Transform muzzle = gun.MuzzlePos;
                if (muzzle == null) { gunDetails = gun.name + "; missing MuzzlePos"; continue; }
                // Expresses the head in the muzzle's rotation frame, ignoring scale, so a head
                // behind the muzzle has negative z. For example, head 0.02 m right, 0.07 m up and
                // 0.6 m behind gives (0.02, 0.07, -0.6). With the defaults, 0.02 ≤ 0.05, 0.07 ≤
                // 0.25 and 0.6 lies in [0.25, 1.5], so aiming holds if the angle is also within
                // 45°.
                Vector3 local = Quaternion.Inverse(muzzle.rotation) * (liveHead.position - muzzle.position);
                gunDetails = gun.name + "; head in muzzle axes=" + local.ToString("F3") + "; angle=" + Vector3.Angle(liveHead.forward, muzzle.forward).ToString("F1");
                lastGunRuntimeDetails = gunDetails;
                lastGunTime = Time.unscaledTime;
                // One qualifying hand is enough, and later hands cannot clear the flag.
                if (Mathf.Abs(local.x) <= headX.Value && Mathf.Abs(local.y) <= headY.Value && -local.z >= minZ.Value && -local.z <= maxZ.Value && Vector3.Angle(liveHead.forward, muzzle.forward) <= angle.Value) aiming = true;
            }

            // A nearby scope eyepiece blocks blur even when ForceAim is on.
            bool near = NearScope(liveHead.position);
            bool allowed = (aiming || forceAim.Value) && !near;
            int live = 0;
            // Keep effects bound to the current player rig. Destroyed cameras
            // and disabled/reused visors must never leave blur enabled.
            for (int effectIndex = effects.Count - 1; effectIndex >= 0; effectIndex--)
            {
                IronSightBlurrEffect effect = effects[effectIndex];
                if (effect == null) { effects.RemoveAt(effectIndex); continue; }
                // The camera is re-checked each frame because one that was disabled, retargeted or
                // moved away since the last scan must stop blurring at once.
                effect.Active = allowed && IsPlayerCamera(effect.GetComponent<Camera>(), liveHead);
                if (effect.Active) live++;
                effect.VisualizeNear = visualizeNear.Value;
                effect.DebugView = debugView.Value;
                effect.Distance = blurEnd.Value;
                // Transition must finish before BlurDistance; otherwise unrelated
                // farther pixels can receive blur beyond the requested threshold.
                effect.Transition = Mathf.Min(transition.Value, blurEnd.Value);
                effect.Radius = strength.Value;
            }
            // A nearby scope outranks the aim result, and "Active" requires at least one effect
            // that passed the camera check this frame.
            state = near ? "Blocked by nearby PIPScope eyepiece" : !allowed ? "Aim conditions not met" : live == 0 ? "No matching player camera" : "Active";
        }

        /// <summary>
        /// Accepts the body EyeCam or a PIPScope_MainCamera holder without further checks. Any
        /// other camera must be enabled, active and pass the head-tracking test below.
        /// </summary>
        private static bool IsPlayerCamera(Camera camera, Transform head)
        {
            if (camera == null || !camera.enabled || !camera.gameObject.activeInHierarchy) return false;
            // The player body's EyeCam is always accepted.
            if (GM.CurrentPlayerBody != null && GM.CurrentPlayerBody.EyeCam == camera) return true;
            // Cameras carrying PIPScope_MainCamera also receive the effect;
            // PIPScope render cameras never do.
            if (camera.GetComponent("PIPScope_MainCamera") != null) return true;
            // A head camera draws straight to the display (no target texture), renders to at least
            // one stereo eye, and is the head, a descendant of it, or within 0.15 m of it.
            bool headTracked = camera.targetTexture == null
                && camera.stereoTargetEye != StereoTargetEyeMask.None
                && (camera.transform == head || camera.transform.IsChildOf(head) || Vector3.Distance(camera.transform.position, head.position) < .15f);
            return headTracked && camera.GetComponent("PIPScope_Camera") == null;
        }

        /// <summary>
        /// Hands are refreshed first, then scopes are rebuilt, then any qualifying camera without
        /// an effect gets one. Cameras that stop qualifying keep their component, and LateUpdate
        /// leaves it inactive.
        /// </summary>
        private void Scan(Transform head)
        {
            RefreshHands(head);
            scopes.Clear();
            foreach (Type type in scopeTypes)
            {
                UnityEngine.Object[] found = UnityEngine.Object.FindObjectsOfType(type);
                foreach (UnityEngine.Object value in found)
                {
                    Component component = value as Component;
                    if (component != null) scopes.Add(component);
                }
            }
            foreach (Camera camera in Camera.allCameras)
            {
                if (!IsPlayerCamera(camera, head)) continue;
                bool present = false;
                foreach (IronSightBlurrEffect existing in effects)
                {
                    if (existing != null && existing.gameObject == camera.gameObject) { present = true; break; }
                }
                if (!present)
                {
                    IronSightBlurrEffect effect = camera.gameObject.AddComponent<IronSightBlurrEffect>();
                    effect.Initialize(shader);
                    effects.Add(effect);
                }
            }
        }

        /// <summary>
        /// Only active, not-yet-listed hands are added, so the several overlapping sources in
        /// RefreshHands cannot create duplicates.
        /// </summary>
        private void AddHand(FVRViveHand hand)
        {
            if (hand != null && hand.gameObject.activeInHierarchy && !playerHands.Contains(hand)) playerHands.Add(hand);
        }

        /// <summary>
        /// Checks the anchor itself, its nearest ancestor hand and all its descendants, because the
        /// hand component may sit above or below the exposed transform.
        /// </summary>
        private void AddHandAt(Transform anchor)
        {
            if (anchor == null) return;
            AddHand(anchor.GetComponent<FVRViveHand>());
            AddHand(anchor.GetComponentInParent<FVRViveHand>());
            FVRViveHand[] hands = anchor.GetComponentsInChildren<FVRViveHand>();
            for (int index = 0; index < hands.Length; index++) AddHand(hands[index]);
        }

        /// <summary>
        /// The list is cleared and rebuilt from the movement manager's hand array, its left and
        /// right anchors, the player body's anchors and a scene-wide search.
        /// </summary>
        private void RefreshHands(Transform head)
        {
            playerHands.Clear();
            FVRMovementManager movement = GM.CurrentMovementManager;
            if (movement != null)
            {
                if (movement.Hands != null)
                {
                    FVRViveHand[] hands = movement.Hands;
                    for (int index = 0; index < hands.Length; index++) AddHand(hands[index]);
                }
                AddHandAt(movement.LeftHand);
                AddHandAt(movement.RightHand);
            }
            if (GM.CurrentPlayerBody != null)
            {
                AddHandAt(GM.CurrentPlayerBody.LeftHand);
                AddHandAt(GM.CurrentPlayerBody.RightHand);
            }
            // Also accept hands on the active player rig even when their
            // component is several parents away from the public hand anchor.
            FVRViveHand[] allHands = UnityEngine.Object.FindObjectsOfType<FVRViveHand>();
            for (int index = 0; index < allHands.Length; index++)
            {
                FVRViveHand hand = allHands[index];
                // Keeps only hands tied to this head or movement manager, so hands belonging to
                // other rigs in the scene are ignored.
                if (hand.Head == head || (movement != null && hand.MovementManager == movement)) AddHand(hand);
            }
        }

        /// <summary>
        /// Accepts a directly held firearm or the primary object of an alternate grip. Otherwise it
        /// looks for a firearm among the held object's parents, but only when that firearm's m_hand
        /// is this same hand.
        /// </summary>
        private static FVRFireArm HeldGun(FVRViveHand hand)
        {
            FVRInteractiveObject holding = hand.CurrentInteractable;
            if (holding == null) return null;
            FVRFireArm gun = holding as FVRFireArm;
            if (gun != null) return gun;
            FVRAlternateGrip grip = holding as FVRAlternateGrip;
            if (grip != null) return grip.PrimaryObject as FVRFireArm;
            gun = holding.GetComponentInParent<FVRFireArm>();
            return gun != null && gun.m_hand == hand ? gun : null;
        }

        /// <summary>
        /// Reads a public instance field by name through reflection, giving null when the field is
        /// missing or does not hold a Renderer.
        /// </summary>
        private static Renderer Lens(Component scope, string name)
        {
            System.Reflection.FieldInfo field = scope.GetType().GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return field == null ? null : field.GetValue(scope) as Renderer;
        }

        /// <summary>
        /// Compares squared distances to avoid a square root. With range 0.3 the limit is 0.09, so
        /// a head 0.25 m from the lens (0.0625) blocks blur. Without a lens renderer, the scope's
        /// own position is used instead.
        /// </summary>
        private bool NearScope(Vector3 head)
        {
            // Protect active PIPScope oculars, including a biocular secondary lens.
            float radius = scopeDistance.Value * scopeDistance.Value;
            foreach (Component scope in scopes)
            {
                if (scope == null || !scope.gameObject.activeInHierarchy) continue;
                Behaviour behaviour = scope as Behaviour;
                if (behaviour != null && !behaviour.enabled) continue;
                Renderer lens = Lens(scope, "lensRenderer");
                Vector3 lensPosition = lens != null ? lens.bounds.center : scope.transform.position;
                if ((head - lensPosition).sqrMagnitude <= radius) return true;
                Renderer secondary = Lens(scope, "biocularSecondaryLensRenderer");
                // The secondary lens counts only while its renderer is enabled and its GameObject
                // is active.
                if (secondary != null && secondary.enabled && secondary.gameObject.activeInHierarchy && (head - secondary.bounds.center).sqrMagnitude <= radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Only clears Active and keeps the components attached, so blur can resume on a later
        /// frame without another scan.
        /// </summary>
        private void StopEffects()
        {
            foreach (IronSightBlurrEffect effect in effects)
            {
                if (effect != null) effect.Active = false;
            }
        }

        /// <summary>
        /// Unhooks the scene handlers and tears down every effect. OnEnable subscribes again and
        /// requests a fresh refresh.
        /// </summary>
        private void OnDisable()
        {
            UnregisterSceneEvents();
            ClearRuntimeBindings();
        }

        private void OnDestroy()
        {
            UnregisterSceneEvents();
            ClearRuntimeBindings();
            if (button != null) WristMenuAPI.Buttons.Remove(button);
            if (diagnosticsButton != null) WristMenuAPI.Buttons.Remove(diagnosticsButton);
            // Passing false unloads the bundle file but keeps the already loaded shader object.
            if (bundle != null) bundle.Unload(false);
        }
    }
}
