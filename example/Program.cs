// The hosts' part, through the stand-ins in stubs/: an Android device with three pads, the engine that loads
// the scene and runs frames, and the input library that takes the helper and asks it about its joysticks.
using System;
using android.view;
using Rewired;
using Rewired.Interfaces;
using UnityEngine;

/// <summary>
/// Runs the helper the way the hosts do: three pads before the scene loads, then one pad connecting
/// and one leaving, printing the helper's answers for each joystick index after each step.
/// </summary>
internal static class Program {
    /// <summary>
    /// 1356 is 0x054C, the vendor id in the input library's DualShock 4 table.
    /// </summary>
    private const int Sony = 1356;
    private const string Ds4 = "Wireless Controller";
    private const string Ds4Adaptor = "Sony Interactive Entertainment Wireless Controller";

    private static void Main() {
        // Set before the scene loads, since the helper reads the level once a process and is not
        // made below 19.
        android.os.Build.VERSION.SDK_INT = 28;
        // Only this pad reports key codes 98 and 101, so its identifier ends in [NOKEYMAP] and
        // ds4-two's in [KEYMAP].
        InputDevice.Connect(11, Sony, 0x05C4, Ds4, "ds4-one", 98, 101);
        InputDevice.Connect(12, Sony, 0x09CC, Ds4, "ds4-two");
        InputDevice.Connect(13, 0x2DC8, 0x3106, "Gamepad", "other-pad");
        Input.SetJoystickNames(Ds4, Ds4, "Gamepad");

        Player.LoadScene(typeof(Rewired.Platforms.Android.AndroidUnityInputHelper).Assembly);
        ReInput.Initialize();
        PlatformInitializer initializer = (PlatformInitializer)Rewired.Utils.Platforms.Android.Main.GetPlatformInitializer();
        // On Android this returns the helper that the scene load made.
        IAndroidFallbackPlatformHelper helper = (IAndroidFallbackPlatformHelper)initializer.Initialize(new Rewired.Data.ConfigVars());
        helper.DeviceChangedEvent += () => Console.WriteLine("DeviceChangedEvent raised in frame " + Time.frameCount);
        Print("Three pads", helper);

        InputDevice.Connect(14, Sony, 0x0BA0, Ds4Adaptor, "ds4-three");
        Input.SetJoystickNames(Ds4, Ds4, "Gamepad", Ds4Adaptor);
        // The connect only notified the helper; it rescans in this frame's early update and raises
        // DeviceChangedEvent then.
        Player.RunFrame();
        Print("A third DualShock 4 connected", helper);

        InputDevice.Disconnect(11);
        // Index 0 keeps its place with an empty name, the way the engine leaves a gone joystick.
        Input.SetJoystickNames("", Ds4, "Gamepad", Ds4Adaptor);
        Player.RunFrame();
        Print("The first DualShock 4 disconnected", helper);

        ReInput.ShutDown();
        // Destroy sends OnDestroy, where the helper unregisters its listener and releases its Java
        // references.
        UnityEngine.Object.Destroy(Rewired.Platforms.Android.AndroidUnityInputHelper.instance);
    }

    private static void Print(string title, IAndroidFallbackPlatformHelper helper) {
        Console.WriteLine();
        Console.WriteLine(title);
        Console.WriteLine("index  name                                                IsDS4  IsDS4KeyMapped  GetUniqueDeviceIdentifier");
        string[] names = Input.GetJoystickNames();
        for(int i = 0; i < names.Length; i++) {
            // IsDS4 goes by the name, IsDS4KeyMapped by the index; a null identifier prints as
            // "null".
            Console.WriteLine("{0,-6} {1,-51} {2,-6} {3,-15} {4}", i, "\"" + names[i] + "\"", helper.ds4Helper.IsDS4(names[i]), helper.ds4Helper.IsDS4KeyMapped(i), helper.GetUniqueDeviceIdentifier(names[i], i) ?? "null");
        }
        Console.WriteLine();
    }
}
