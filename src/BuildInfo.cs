/*
 * Reads Android's Build.VERSION.SDK_INT once through JNI and caches it. Int32.MinValue means the
 * value has not been read yet, and a failed read leaves -1.
 */
using UnityEngine;
using System;

internal static class BuildInfo {

    private static int _cachedSdkInt = Int32.MinValue;
    public static int SdkVersion {
        get {
            if(_cachedSdkInt != Int32.MinValue) return _cachedSdkInt;
            try {
                _cachedSdkInt = 9;
                using(var versionClass = new AndroidJavaClass("android.os.Build$VERSION")) {
                    _cachedSdkInt = versionClass.GetStatic<int>("SDK_INT");
                }
            } catch {
                _cachedSdkInt = -1;
            }
            return _cachedSdkInt;
        }
    }
}
