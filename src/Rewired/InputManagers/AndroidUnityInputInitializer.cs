// This file is used to provide auto loading of Rewired Native Android Unity Input for Android platforms.
//
// If you define REWIRED_DONT_INITIALIZE_ANDROID_INPUT_HELPER, this support script will not be compiled,
// nor will it initialize Rewired Android Unity Input.

#if UNITY_ANDROID
#if !REWIRED_DONT_INITIALIZE_ANDROID_INPUT_HELPER
#if !REWIRED_DISABLE_INPUT_MANAGER_INITIALIZERS

using UnityEngine;

namespace Rewired.InputManagers {
    [CustomClassObfuscation(renamePrivateMembers = true, renamePubIntMembers = false)]
    [CustomObfuscation(rename = false)]
    internal class Initializer : PlatformInitializer {

        private static PlatformInitializer _instance;

        public static PlatformInitializer GetPlatformInitializer() {
            if(_instance == null) _instance = new Initializer();
            return _instance;
        }

        public override object Initialize(Rewired.Data.ConfigVars configVars) {
            if(!Rewired.Utils.UnityTools.isAndroidPlatform) return null;
            return Rewired.Platforms.Android.AndroidUnityInputHelper.instance;
        }

        public override Rewired.Interfaces.IElementIdentifierTool CreateTool(string inputSourceString) {
            return null;
        }
    }
}

#endif // !REWIRED_DISABLE_INPUT_MANAGER_INITIALIZERS
#endif // !REWIRED_DONT_INITIALIZE_ANDROID_INPUT_HELPER

namespace Rewired.Utils.Platforms.Android {
    /// <summary>
    /// INTERNAL USE ONLY. DO NOT USE. NOT OFFICIALLY SUPPORTED.
    /// </summary>
    [System.ComponentModel.Browsable(false), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public static class Main {
        /// <summary>
        /// INTERNAL USE ONLY. DO NOT USE. NOT OFFICIALLY SUPPORTED.
        /// </summary>
        public static object GetPlatformInitializer() {
            return Rewired.InputManagers.Initializer.GetPlatformInitializer();
        }
    }
}
#endif // UNITY_ANDROID
