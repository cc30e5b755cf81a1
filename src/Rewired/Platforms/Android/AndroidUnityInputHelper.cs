/*
 * Adds a hidden, persistent component after the first scene load on Android API 19 or later, and
 * registers a Java InputDeviceListener with the InputManager system service. Device callbacks only
 * set a flag. Refresh is driven by Rewired's early update and by Unity's FixedUpdate and Update,
 * and does its work at most once per frame: if the flag is set, it refreshes the DS4 detector and
 * raises DeviceChangedEvent. Rewired subscriptions are made in Awake when Rewired is ready,
 * otherwise when ReInput.InitializedEvent fires, and they are dropped at pre-shutdown.
 */
using UnityEngine;
using System;
using Rewired;
using Rewired.Platforms.Android;
using Rewired.Interfaces;

namespace Rewired.Platforms.Android {
    [AddComponentMenu("")]
    [System.ComponentModel.Browsable(false), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class AndroidUnityInputHelper : MonoBehaviour, IAndroidFallbackPlatformHelper {

        private static AndroidUnityInputHelper _instance;

        /// <summary>
        /// Stays null if setup in Awake fails. In that case GetUniqueDeviceIdentifier returns null
        /// for every joystick.
        /// </summary>
        private AndroidDs4Detector _ds4Helper;
        private event Action _DeviceChangedEvent;

        private AndroidJavaObject _inputManager;
        private InputDeviceListenerProxy _onInputDeviceChangedAndroidListener;

        /// <summary>
        /// Time.frameCount is never negative, so the first Refresh call always gets past the frame
        /// check.
        /// </summary>
        private int _cachedFrameCount = -1;
        /// <summary>
        /// Set by the three listener callbacks and cleared only in Refresh.
        /// </summary>
        private bool _haveDeviceDelta = false;
        /// <summary>
        /// Once set, every Refresh path returns early for the rest of the component's life.
        /// </summary>
        private bool _didInitError;

        [CustomObfuscation(rename = false)]
        Rewired.Interfaces.IAndroidFallbackDS4Helper IAndroidFallbackPlatformHelper.ds4Helper { get { return _ds4Helper; } }

        [CustomObfuscation(rename = false)]
        event System.Action IAndroidFallbackPlatformHelper.DeviceChangedEvent { add { this._DeviceChangedEvent += value; } remove { this._DeviceChangedEvent -= value; } }

        [CustomObfuscation(rename = false)]
        string IAndroidFallbackPlatformHelper.GetUniqueDeviceIdentifier(string unityJoystickName, int unityArrayIndex) {
            // Only joysticks with a DS4 product name and a matching detector entry get an
            // identifier. For example, an entry with descriptor "abc" that has keys yields
            // "abc_[KEYMAP]".
            if(_ds4Helper != null && AndroidDs4Detector.IsDs4ProductName(unityJoystickName)) {
                AndroidDs4Detector.DeviceEntry entry = _ds4Helper.FindEntry(unityArrayIndex, false);
                if(entry != null) {
                    return entry.Descriptor + "_" + (entry.HasKeys ? "[KEYMAP]" : "[NOKEYMAP]");
                }
            }
            return null;
        }

        /// <summary>
        /// The singleton instance of the helper.
        /// </summary>
        public static AndroidUnityInputHelper instance { get { return AndroidUnityInputHelper._instance; } }

        /// <summary>
        /// Returns if the helper is ready to use.
        /// </summary>
        public static bool isReady { get { return AndroidUnityInputHelper._instance != null; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        [CustomObfuscation(rename = false)]
        public static void Initialize() {
            // A failed SDK read returns -1, which also stops here, so nothing is created.
            if (BuildInfo.SdkVersion < 19) return; // 4.4+ required

            var go = new GameObject("Rewired Android Unity Input Helper");
            // The object is hidden from the hierarchy and never saved. DontDestroyOnLoad keeps it
            // alive across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<AndroidUnityInputHelper>();
            DontDestroyOnLoad(go);
        }

        [CustomObfuscation(rename = false)]
        void Awake() {
            // Assigned before the Java setup. If that setup fails, OnDestroy clears it again, so
            // isReady reports false.
            _instance = this;

            // Subscribed whether or not Rewired is ready. SubscribeToRewiredEvents returns early
            // while Rewired is not ready, and this handler repeats the subscription once Rewired
            // initializes.
            ReInput.InitializedEvent += OnRewiredInitialized;
            SubscribeToRewiredEvents();

            try {
                // Get InputManager
                using(var unityPlayerClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer")) {
                    using(var currentActivity = unityPlayerClass.GetStatic<AndroidJavaObject>("currentActivity")) {
                        using(var applicationContext = currentActivity.Call<AndroidJavaObject>("getApplicationContext")) {
                            // The using blocks release the temporary Java references to
                            // UnityPlayer, the activity and the context. The InputManager
                            // reference is kept until OnDestroy disposes it.
                            _inputManager = applicationContext.Call<AndroidJavaObject>("getSystemService", "input");
                        }
                    }
                }

                // Register Input Device Listener
                _onInputDeviceChangedAndroidListener = new InputDeviceListenerProxy();
                // The handlers are attached before registering, so no callback arrives at a proxy
                // that has no listeners.
                _onInputDeviceChangedAndroidListener.DeviceAdded += OnDeviceAdded;
                _onInputDeviceChangedAndroidListener.DeviceChanged += OnDeviceChanged;
                _onInputDeviceChangedAndroidListener.DeviceRemoved += OnDeviceRemoved;
                _inputManager.Call("registerInputDeviceListener", _onInputDeviceChangedAndroidListener, null);

                // Create DS4 helper
                _ds4Helper = new AndroidDs4Detector();

            } catch(Exception ex) {
                // Only this exception message is logged. The component stays alive but inert.
                Logger.LogError("Exception setting up native Android input helper. DualShock 4 support may not work correctly.\n" + ex);
                _didInitError = true;
                // Called directly to release whatever was acquired before the failure and to clear
                // _instance. _didInitError then keeps every update path from refreshing.
                OnDestroy();
            }

        }

        [CustomObfuscation(rename = false)]
        private void OnDestroy() {
            ReInput.InitializedEvent -= OnRewiredInitialized;
            UnsubscribeFromRewiredEvents();

            // Clean up DS4 helper
            if(_ds4Helper != null) {
                _ds4Helper.ReleaseDeviceClass();
                _ds4Helper = null;
            }

            // Remove InputDeviceListener
            if(_onInputDeviceChangedAndroidListener != null) {
                _inputManager.Call("unregisterInputDeviceListener", _onInputDeviceChangedAndroidListener);
                _onInputDeviceChangedAndroidListener.DeviceAdded -= OnDeviceAdded;
                _onInputDeviceChangedAndroidListener.DeviceChanged -= OnDeviceChanged;
                _onInputDeviceChangedAndroidListener.DeviceRemoved -= OnDeviceRemoved;
                _onInputDeviceChangedAndroidListener = null;
            }
            if(_inputManager != null) {
                _inputManager.Dispose();
                _inputManager = null;
            }

            // Cleared only while the static still points at this component, so another instance
            // that has replaced it is not unset.
            if(_instance == this) _instance = null;
        }

        // Rewired event subscriptions

        private void SubscribeToRewiredEvents() {
            // Removing the handlers first means that calls from both Awake and InitializedEvent
            // never attach the same handler twice.
            UnsubscribeFromRewiredEvents();
            if(!ReInput.isReady) return;

            // Subscribe to events
            ReInput.EarlyUpdateEvent += OnEarlyUpdate;
            ReInput.PreShutDownEvent += OnPreShutDown;
        }

        private void UnsubscribeFromRewiredEvents() {
            if(ReInput.isReady) {
                ReInput.EarlyUpdateEvent -= OnEarlyUpdate;
                ReInput.PreShutDownEvent -= OnPreShutDown;
            }
        }

        private void OnRewiredInitialized() {
            SubscribeToRewiredEvents();
        }

        /// <summary>
        /// InitializedEvent stays subscribed, so a later Rewired initialization subscribes again.
        /// </summary>
        private void OnPreShutDown() {
            UnsubscribeFromRewiredEvents();
        }

        private void OnEarlyUpdate() {
            if(_didInitError) return;
            Refresh(UnityEngine.Time.frameCount);
        }

        [CustomObfuscation(rename = false)]
        private void FixedUpdate() {
            if(_didInitError) return;
            Refresh(UnityEngine.Time.frameCount); // call this in case fixed update is called multiple times per frame, only actually updates once because of second call
        }

        [CustomObfuscation(rename = false)]
        private void Update() {
            if(_didInitError) return;
            Refresh(UnityEngine.Time.frameCount); // call this to do it when fixed update isn't being called
        }

        /// <summary>
        /// Example: on frame 100, the early update calls Refresh(100) and caches 100. Any
        /// FixedUpdate or Update calls later in frame 100 return at the first check, so the DS4
        /// refresh and the event run at most once per frame.
        /// </summary>
        private void Refresh(int frameCount) {
            if(_cachedFrameCount == frameCount) return; // already refreshed now
            _cachedFrameCount = frameCount;

            // refresh ds4 helper
            // Device callbacks only set the flag, so any number of add, change or remove
            // notifications in one frame cause a single DS4 refresh.
            if(!_haveDeviceDelta) return;
            // Cleared before the DS4 refresh, so a device change that comes during it is kept
            // for the next frame.
            _haveDeviceDelta = false;
            if(_ds4Helper != null) {
                _ds4Helper.RefreshDevices();
            }

            // Copied to a local before the null check, so an unsubscribe between the check and the
            // call can't leave a null delegate to invoke.
            System.Action action = this._DeviceChangedEvent;
            if(action != null) action();
        }

        /// <summary>
        /// The device id is ignored. Refresh rescans all devices rather than tracking individual
        /// ids.
        /// </summary>
        private void OnDeviceAdded(int deviceId) {
            _haveDeviceDelta = true;
        }

        private void OnDeviceChanged(int deviceId) {
            _haveDeviceDelta = true;
        }

        private void OnDeviceRemoved(int deviceId) {
            _haveDeviceDelta = true;
        }

        /// <summary>
        /// Java calls these methods by name, so onInputDeviceAdded, onInputDeviceChanged and
        /// onInputDeviceRemoved must match the InputDeviceListener method names exactly.
        /// </summary>
        private class InputDeviceListenerProxy : AndroidJavaProxy {

            public event Action<int> DeviceAdded;
            public event Action<int> DeviceChanged;
            public event Action<int> DeviceRemoved;

            /// <summary>
            /// The $ names InputDeviceListener as an interface nested inside InputManager, which is
            /// the form Java's class lookup expects.
            /// </summary>
            public InputDeviceListenerProxy() : base("android.hardware.input.InputManager$InputDeviceListener") {
            }

            [CustomObfuscation(rename = false)]
            public void onInputDeviceAdded(int deviceId) {
                // A local copy is used, as in Refresh. Each callback just forwards the id to
                // whatever C# handlers are attached.
                Action<int> handler = DeviceAdded;
                if(handler != null) handler(deviceId);
            }

            [CustomObfuscation(rename = false)]
            public void onInputDeviceChanged(int deviceId) {
                Action<int> handler = DeviceChanged;
                if(handler != null) handler(deviceId);
            }

            [CustomObfuscation(rename = false)]
            public void onInputDeviceRemoved(int deviceId) {
                Action<int> handler = DeviceRemoved;
                if(handler != null) handler(deviceId);
            }
        }
    }
}
