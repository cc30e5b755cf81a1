// Stand-in for Android and the Java side of the engine's Android player, which can't be had here: the Java
// classes that src/ reaches through AndroidJavaClass, under their Java names, with the members it calls, and
// the host side that sets the API level, may clear the current activity, and connects, changes and
// disconnects input devices.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace android.os {
    public static class Build {
        public static class VERSION {
            public static int SDK_INT;
        }
    }
}

namespace com.unity3d.player {
    public static class UnityPlayer {
        public static android.app.Activity currentActivity = new android.app.Activity();
    }
}

namespace android.app {
    public class Activity {
        private static readonly android.content.Context _application = new android.content.Context();

        public android.content.Context getApplicationContext() {
            return _application;
        }
    }
}

namespace android.content {
    public class Context {
        public object getSystemService(string name) {
            return name == "input" ? new android.hardware.input.InputManager() : null;
        }
    }
}

namespace android.hardware.input {
    /// <summary>
    /// Every InputManager reaches the one system's listeners.
    /// </summary>
    public class InputManager {
        public interface InputDeviceListener {
        }

        public static readonly List<AndroidJavaProxy> listeners = new List<AndroidJavaProxy>();

        public void registerInputDeviceListener(AndroidJavaProxy listener, object handler) {
            if(listener.javaInterface != typeof(InputDeviceListener)) throw new InvalidCastException("java.lang.ClassCastException");
            listeners.Add(listener);
        }

        public void unregisterInputDeviceListener(AndroidJavaProxy listener) {
            listeners.Remove(listener);
        }

        internal static void Notify(string callback, int deviceId) {
            foreach(AndroidJavaProxy listener in listeners.ToArray()) listener.Invoke(callback, new object[] { deviceId });
        }
    }
}

namespace android.view {
    using android.hardware.input;

    public class InputDevice {
        private static readonly List<InputDevice> _connected = new List<InputDevice>();

        private readonly int _id;
        private readonly int _vendorId;
        private readonly int _productId;
        private readonly string _name;
        private readonly string _descriptor;
        private readonly int[] _keyCodes;

        private InputDevice(int id, int vendorId, int productId, string name, string descriptor, int[] keyCodes) {
            _id = id;
            _vendorId = vendorId;
            _productId = productId;
            _name = name;
            _descriptor = descriptor;
            _keyCodes = keyCodes;
        }

        // The host side: run once, just after the next list of ids is read, as a change that comes meanwhile.
        public static Action whileListing;

        public static int[] getDeviceIds() {
            int[] ids = _connected.ConvertAll(device => device._id).ToArray();
            Action meanwhile = whileListing;
            whileListing = null;
            if(meanwhile != null) meanwhile();
            return ids;
        }

        // Null for an id that isn't connected.
        public static InputDevice getDevice(int id) {
            return _connected.Find(device => device._id == id);
        }

        public int getVendorId() { return _vendorId; }
        public int getProductId() { return _productId; }
        public string getName() { return _name; }
        public string getDescriptor() { return _descriptor; }

        // One bool a key code: does the device report it.
        public bool[] hasKeys(int[] keyCodes) {
            return Array.ConvertAll(keyCodes, keyCode => Array.IndexOf(_keyCodes, keyCode) >= 0);
        }

        // The host side. Each calls every registered listener.

        public static void Connect(int id, int vendorId, int productId, string name, string descriptor, params int[] keyCodes) {
            _connected.Add(new InputDevice(id, vendorId, productId, name, descriptor, keyCodes));
            InputManager.Notify("onInputDeviceAdded", id);
        }

        public static void Change(int id, int vendorId, int productId, string name, string descriptor, params int[] keyCodes) {
            _connected[_connected.FindIndex(device => device._id == id)] = new InputDevice(id, vendorId, productId, name, descriptor, keyCodes);
            InputManager.Notify("onInputDeviceChanged", id);
        }

        public static void Disconnect(int id) {
            _connected.RemoveAll(device => device._id == id);
            InputManager.Notify("onInputDeviceRemoved", id);
        }
    }
}
