using StarMap.API;

namespace KSA.Mods.NewAA;

// Registers the FXAA runtime with the game.
[StarMapMod]
public class FxaaStarMapMod
{
    // Runs before the game's entry point.
    [StarMapBeforeMain]
    public void OnBeforeMain()
    {
        DlaaDeviceExtensions.Apply();
        FsrDeviceFeatures.Apply();
    }

    /// <summary>
    /// Called when the mod loads, after the device setup that ran before main.
    /// </summary>
    [StarMapImmediateLoad]
    public void OnImmediateLoad(Mod mod)
    {
        FxaaMod.Initialize();
    }
}
