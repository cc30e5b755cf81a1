// Stand-in for the input library that loads this helper (the namespaces that src/ names), which can't be had
// here: its obfuscation attributes as plain markers, the types it hands the helper through, its ids of the
// DualShock 4, its logger, and ReInput with the host side that initializes and shuts it down.
using System;
using UnityEngine;

namespace Rewired {
    public sealed class CustomObfuscationAttribute : Attribute {
        public bool rename;
    }

    public sealed class CustomClassObfuscationAttribute : Attribute {
        public bool renamePrivateMembers;
        public bool renamePubIntMembers;
    }

    public abstract class PlatformInitializer {
        public abstract object Initialize(Data.ConfigVars configVars);
        public abstract Interfaces.IElementIdentifierTool CreateTool(string inputSourceString);
    }

    public struct PidVid {
        public ushort vendorId;
        public ushort productId;
    }

    public static class Consts {
        public static readonly PidVid[] pidVids_sony_dualShock4 = {
            new PidVid { vendorId = 0x054C, productId = 0x05C4 },
            new PidVid { vendorId = 0x054C, productId = 0x09CC },
            new PidVid { vendorId = 0x054C, productId = 0x0BA0 } // USB wireless adaptor
        };

        public static readonly string[] productNames_sony_dualShock4 = {
            "Wireless Controller",
            "Sony Computer Entertainment Wireless Controller",
            "Sony Interactive Entertainment Wireless Controller"
        };
    }

    public static class Logger {
        public static void LogError(string message) {
            Console.Error.WriteLine(message);
        }
    }

    public static class ReInput {
        public static bool isReady { get; private set; }

        public static event Action InitializedEvent;
        public static event Action EarlyUpdateEvent;
        public static event Action PreShutDownEvent;

        // The host side. While ready, the library runs its early update at the start of each frame.

        public static void Initialize() {
            isReady = true;
            Player.earlyUpdate += OnEarlyUpdate;
            Raise(InitializedEvent);
        }

        public static void ShutDown() {
            Raise(PreShutDownEvent);
            Player.earlyUpdate -= OnEarlyUpdate;
            isReady = false;
        }

        private static void OnEarlyUpdate() {
            Raise(EarlyUpdateEvent);
        }

        private static void Raise(Action handler) {
            if(handler != null) handler();
        }
    }
}

namespace Rewired.Data {
    public class ConfigVars {
    }
}

namespace Rewired.Interfaces {
    public interface IAndroidFallbackPlatformHelper {
        IAndroidFallbackDS4Helper ds4Helper { get; }
        event Action DeviceChangedEvent;
        string GetUniqueDeviceIdentifier(string unityJoystickName, int unityArrayIndex);
    }

    public interface IAndroidFallbackDS4Helper {
        bool IsDS4(string name);
        bool IsDS4KeyMapped(int unityJoystickArrayIndex);
    }

    public interface IElementIdentifierTool {
    }
}

namespace Rewired.Utils {
    public static class UnityTools {
        // The stand-in is an Android device.
        public static bool isAndroidPlatform = true;
    }
}
