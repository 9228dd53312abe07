/*
 * Runs SsaaResolution.OnPrepareFrame before every Program.PrepareFrame, driving the per-frame size
 * check and rebuild requests.
 */
namespace KSA.Mods.NewAA;

[HarmonyPatch(typeof(Program), "PrepareFrame")]
internal static class SsaaPrepareFramePatch
{
    /// <summary>
    /// Starts the game building its render targets at the supersampled size before the first render, see
    /// SsaaResolution.OnPrepareFrame.
    /// </summary>
    private static void Prefix() => SsaaResolution.OnPrepareFrame();
}
