// One test for each thing the helper does, run from its start as the program joins it, then the rules those rest on.
// The stand-ins and the helper keep state in statics: each test leaves them as it found them.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using android.hardware.input;
using android.view;
using com.unity3d.player;
using Rewired;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Platforms.Android;
using Rewired.Utils.Platforms.Android;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test, so the constructor runs before it and Dispose after
/// it.
/// </summary>
public class HelperTests : IDisposable {
    private const int Sony = 1356;
    private const int OtherVendor = 0x2DC8;
    private const string Ds4 = "Wireless Controller";
    /// <summary>
    /// Kept so that Dispose can put back the activity after a test clears it.
    /// </summary>
    private static readonly android.app.Activity Activity = UnityPlayer.currentActivity;
    /// <summary>
    /// How often the helper from Start raised DeviceChangedEvent.
    /// </summary>
    private int _changes;

    public HelperTests() {
        // The lowest level that makes a helper. BuildInfo reads it once a process.
        android.os.Build.VERSION.SDK_INT = 19;
    }

    /// <summary>
    /// Destroy does nothing when no helper is left. getDeviceIds returns a copy, so disconnecting
    /// inside the loop is fine, and it also runs and clears any whileListing hook left over.
    /// </summary>
    public void Dispose() {
        if(ReInput.isReady) ReInput.ShutDown();
        UnityEngine.Object.Destroy(AndroidUnityInputHelper.instance);
        foreach(int id in InputDevice.getDeviceIds()) InputDevice.Disconnect(id);
        UnityPlayer.currentActivity = Activity;
        Rewired.Utils.UnityTools.isAndroidPlatform = true;
    }

    /// <summary>
    /// Vendor 0x054C, product 0x05C4 and the name "Wireless Controller" all match the DualShock 4
    /// tables, so only the key codes vary the result.
    /// </summary>
    private static void Pad(int id, string descriptor, params int[] keyCodes) {
        InputDevice.Connect(id, Sony, 0x05C4, Ds4, descriptor, keyCodes);
    }

    // The engine loads the scene, then the input library takes the helper through the platform initializer.
    private IAndroidFallbackPlatformHelper Start(params string[] joystickNames) {
        // Set before the scene load, so the set-up pairs the pads against these names.
        Input.SetJoystickNames(joystickNames);
        Player.LoadScene(typeof(AndroidUnityInputHelper).Assembly);
        // Null when the helper was not made.
        IAndroidFallbackPlatformHelper helper = (IAndroidFallbackPlatformHelper)((PlatformInitializer)Main.GetPlatformInitializer()).Initialize(new ConfigVars());
        if(helper != null) helper.DeviceChangedEvent += () => _changes++;
        return helper;
    }

    [Fact]
    public void SceneLoadMakesTheHelper() {
        Start();
        Assert.True(AndroidUnityInputHelper.isReady);
    }

    [Fact]
    public void SetUpRegistersTheListenerAndPairsThePadsWithTheJoysticks() {
        // Pad a reports 98, so [NOKEYMAP]; pad b reports none, so [KEYMAP]. Pad b lands on index 2
        // because index 1 is named "Gamepad".
        Pad(1, "a", 98);
        Pad(2, "b");
        IAndroidFallbackPlatformHelper helper = Start(Ds4, "Gamepad", Ds4);
        Assert.Single(InputManager.listeners);
        Assert.Equal("a_[NOKEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 0));
        Assert.Equal("b_[KEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 2));
    }

    [Fact]
    public void PlatformInitializerHandsOverTheHelperOnAndroidOnly() {
        // The initializer is one instance across calls, and its Initialize depends on
        // isAndroidPlatform at the time of the call.
        Start();
        PlatformInitializer initializer = (PlatformInitializer)Main.GetPlatformInitializer();
        Assert.Same(initializer, Main.GetPlatformInitializer());
        Assert.Same(AndroidUnityInputHelper.instance, initializer.Initialize(new ConfigVars()));
        Assert.Null(initializer.CreateTool("input source"));
        Rewired.Utils.UnityTools.isAndroidPlatform = false;
        Assert.Null(initializer.Initialize(new ConfigVars()));
    }

    [Fact]
    public void Ds4QueriesAnswerByNameAndJoystickIndex() {
        // Pad a sits at index 0 and pad b at index 1. Index 3 has a DualShock 4 name but no pad is
        // left for it, so it answers false and null.
        Pad(1, "a", 98, 101);
        Pad(2, "b");
        IAndroidFallbackPlatformHelper helper = Start(Ds4, Ds4, "Gamepad", Ds4);
        // Matched without regard to case against the library's product names.
        Assert.True(helper.ds4Helper.IsDS4("sony interactive entertainment WIRELESS CONTROLLER"));
        Assert.False(helper.ds4Helper.IsDS4("Gamepad"));
        Assert.False(helper.ds4Helper.IsDS4KeyMapped(0));
        Assert.True(helper.ds4Helper.IsDS4KeyMapped(1));
        Assert.False(helper.ds4Helper.IsDS4KeyMapped(3));
        Assert.Equal("a_[NOKEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 0));
        Assert.Equal("b_[KEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 1));
        // A name that is not a DualShock 4 gives null even at an index that has a pad.
        Assert.Null(helper.GetUniqueDeviceIdentifier("Gamepad", 1));
        Assert.Null(helper.GetUniqueDeviceIdentifier(Ds4, 3));
    }

    [Fact]
    public void DeviceCallbacksInAFrameGiveOneRescanAndOneEventInTheNext() {
        // Index 1 is named but unpaired until a later rescan.
        Pad(1, "a");
        IAndroidFallbackPlatformHelper helper = Start(Ds4, Ds4);
        // Three callbacks in one frame: b connects, c connects and leaves. Nothing changes until
        // the next frame, which gives one rescan and one event.
        Pad(2, "b");
        Pad(3, "c");
        InputDevice.Disconnect(3);
        Assert.Null(helper.GetUniqueDeviceIdentifier(Ds4, 1));
        Assert.Equal(0, _changes);
        Player.RunFrame();
        Assert.Equal("b_[KEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 1));
        Assert.Equal(1, _changes);
        // The change is taken in the first frame; the second frame has nothing pending and raises
        // no event, so the count stays at 2.
        InputDevice.Change(2, Sony, 0x05C4, Ds4, "b", 98);
        Player.RunFrame();
        Player.RunFrame();
        Assert.Equal("b_[NOKEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 1));
        Assert.Equal(2, _changes);
        // A pad that connects while a rescan runs is taken in the next frame.
        Input.SetJoystickNames(Ds4, Ds4, Ds4);
        InputDevice.Change(2, Sony, 0x05C4, Ds4, "b");
        // Pad d connects during the first frame's rescan, after the ids were read, so a second
        // frame is needed. That gives 3 changes and then 4.
        InputDevice.whileListing = () => Pad(4, "d");
        Player.RunFrame();
        Player.RunFrame();
        Assert.Equal("d_[KEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 2));
        Assert.Equal(4, _changes);
    }

    [Fact]
    public void HelperFollowsTheInputLibraryLifeCycle() {
        // ReInput is ready before the helper exists, so the helper subscribes at set-up. After a
        // shut-down it takes its subscriptions back on the next Initialize.
        ReInput.Initialize();
        Start(Ds4, Ds4);
        Assert.Equal(1, ChangesSeenAfterTheHelperInEarlyUpdate(1));
        ReInput.ShutDown();
        ReInput.Initialize();
        Assert.Equal(2, ChangesSeenAfterTheHelperInEarlyUpdate(2));
        // The shut-down dropped the subscriptions: a destroyed helper with a change pending gets no early update.
        ReInput.ShutDown();
        Pad(3, "pad");
        UnityEngine.Object.Destroy(AndroidUnityInputHelper.instance);
        ReInput.Initialize();
        Player.RunFrame();
        Assert.Equal(2, _changes);
    }

    // A subscribed helper rescans in the early update of the frame after a pad connects, before this probe.
    private int ChangesSeenAfterTheHelperInEarlyUpdate(int padId) {
        int seen = 0;
        Action probe = () => seen = _changes;
        ReInput.EarlyUpdateEvent += probe;
        Pad(padId, "pad");
        Player.RunFrame();
        ReInput.EarlyUpdateEvent -= probe;
        return seen;
    }

    [Fact]
    public void DestroyingTheHelperReleasesWhatItHolds() {
        // Every JNI reference the helper takes during set-up must be disposed by its destroy,
        // leaving the count where it started.
        int references = AndroidJavaObject.globalReferences;
        Start();
        UnityEngine.Object.Destroy(AndroidUnityInputHelper.instance);
        Assert.Equal(references, AndroidJavaObject.globalReferences);
        Assert.Empty(InputManager.listeners);
        Assert.False(AndroidUnityInputHelper.isReady);
    }

    [Fact]
    public void BelowApi19NoHelperIsMadeAndTheLevelIsReadOnce() {
        // The scripts loaded anew are a new process to BuildInfo.
        Assembly scripts = new AssemblyLoadContext("new process", true).LoadFromAssemblyPath(typeof(AndroidUnityInputHelper).Assembly.Location);
        PropertyInfo isReady = scripts.GetType(typeof(AndroidUnityInputHelper).FullName).GetProperty("isReady");
        android.os.Build.VERSION.SDK_INT = 18;
        Player.LoadScene(scripts);
        Assert.False((bool)isReady.GetValue(null));
        // Raising the level and loading again still makes no helper, since the copy already read
        // 18.
        android.os.Build.VERSION.SDK_INT = 28;
        Player.LoadScene(scripts);
        Assert.False((bool)isReady.GetValue(null));
    }

    [Fact]
    public void SetUpThatThrowsLogsAnErrorAndLeavesNoHelper() {
        TextWriter errors = Console.Error;
        StringWriter log = new StringWriter();
        // Logger.LogError writes to Console.Error. It is put back in finally so that later tests
        // write to the real stream.
        Console.SetError(log);
        // With no activity the set-up throws. Dispose puts the activity back.
        UnityPlayer.currentActivity = null;
        try {
            Assert.Null(Start(Ds4));
        } finally {
            Console.SetError(errors);
        }
        Assert.Contains("Exception setting up native Android input helper", log.ToString());
        Assert.False(AndroidUnityInputHelper.isReady);
    }

    [Fact]
    public void ScanTakesSonyPadsByProductOrNameAndMapsKeysOnlyWithoutTheProbedOnes() {
        // Either probed key alone gives [NOKEYMAP]. Pad 3 is skipped for its vendor even with the
        // DualShock 4 name, and pad 6 matches neither product nor name. That leaves four pads for
        // five named indices, so index 4 is null.
        Pad(1, "only-98", 98);
        Pad(2, "only-101", 101);
        InputDevice.Connect(3, OtherVendor, 0x05C4, Ds4, "other-vendor");
        InputDevice.Connect(4, Sony, 0x0268, Ds4, "by-name");
        InputDevice.Connect(5, Sony, 0x09CC, "Gamepad", "by-product");
        InputDevice.Connect(6, Sony, 0x0268, "Gamepad", "neither");
        IAndroidFallbackPlatformHelper helper = Start(Ds4, Ds4, Ds4, Ds4, Ds4);
        Assert.Equal("only-98_[NOKEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 0));
        Assert.Equal("only-101_[NOKEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 1));
        Assert.Equal("by-name_[KEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 2));
        Assert.Equal("by-product_[KEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 3));
        Assert.Null(helper.GetUniqueDeviceIdentifier(Ds4, 4));
    }

    [Fact]
    public void PairingKeepsAPadBackWithItsIdBeforeOneBackWithANewId() {
        // Two pads alike but for their ids and keys, so that only the id tells them apart.
        Pad(1, "alike", 98);
        Pad(2, "alike");
        // Pad 1 takes index 0, pad 2 index 1.
        IAndroidFallbackPlatformHelper helper = Start(Ds4, Ds4);
        InputDevice.Disconnect(1);
        InputDevice.Disconnect(2);
        // Pad 9 connects first, yet pad 1 gets index 0 back by its id. Index 0 then reports key 98
        // and answers false, and index 1 holds pad 9.
        Pad(9, "alike");
        Pad(1, "alike", 98);
        Player.RunFrame();
        Assert.False(helper.ds4Helper.IsDS4KeyMapped(0));
        Assert.True(helper.ds4Helper.IsDS4KeyMapped(1));
    }

    [Fact]
    public void PairingFollowsTheJoystickNamesAndGivesANewPadTheLowestFreeIndex() {
        Pad(1, "a");
        Pad(2, "b");
        IAndroidFallbackPlatformHelper helper = Start(Ds4, Ds4);
        // Pad a is gone and its index has lost its name.
        InputDevice.Disconnect(1);
        // The empty name frees index 0.
        Input.SetJoystickNames("", Ds4);
        Player.RunFrame();
        Assert.Null(helper.GetUniqueDeviceIdentifier(Ds4, 0));
        // Pad b moves to another index.
        InputDevice.Change(2, Sony, 0x05C4, Ds4, "b");
        // Pad b follows its name to index 2.
        Input.SetJoystickNames("", "", Ds4);
        Player.RunFrame();
        Assert.Equal("b_[KEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 2));
        Pad(3, "c");
        // Indices 0 and 1 are free, so c takes 0, the lowest, and 1 stays without a pad.
        Input.SetJoystickNames(Ds4, Ds4, Ds4, Ds4);
        Player.RunFrame();
        Assert.Equal("c_[KEYMAP]", helper.GetUniqueDeviceIdentifier(Ds4, 0));
        Assert.Null(helper.GetUniqueDeviceIdentifier(Ds4, 1));
    }
}
