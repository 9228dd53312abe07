/*
 * Hooks Program.RebuildRenderer. The prefix writes the wanted SSAA size into the extent override.
 * The postfix disposes the SSAA renderers built on the old targets. The finalizer recovers when a
 * rebuild at the supersampled size throws. A second patch reapplies the size after
 * Core.Renderer.Rebuild.
 */
namespace KSA.Mods.NewAA;

/// <summary>
/// Applies the SSAA size before Program.RebuildRenderer() runs, drops the SSAA renderers after it, and goes back to the window
/// size when a rebuild at the supersampled size fails.
/// </summary>
[HarmonyPatch(typeof(Program), "RebuildRenderer")]
internal static class SsaaRebuildRendererPatch
{
    private static void Prefix() => SsaaResolution.Apply(Program.GetRenderer());

    /// <summary>
    /// The render targets were rebuilt, so the SSAA renderers built on the old ones are thrown away.
    /// </summary>
    private static void Postfix() => SsaaState.DisposeAll();

    private static Exception? Finalizer(Exception? __exception, Program __instance)
    {
        // Returning the exception unchanged lets it propagate; only failures with an SSAA size
        // applied are handled here.
        if (__exception is null || !SsaaResolution.Active)
            return __exception;

        // Turn supersampling off and rebuild once more at the window size.
        SsaaResolution.Fail($"Rebuilding the renderer at the supersampled size failed ({__exception.Message}).");
        try
        {
            // Fail has cleared the override, so this rebuild runs at the window size. Returning
            // null then swallows the original error.
            __instance.RebuildRenderer(true);
            return null;
        }
        catch (Exception retry)
        {
            SsaaResolution.Log($"Rebuilding at the window size failed too: {retry.Message}");
            return __exception;
        }
    }
}

[HarmonyPatch(typeof(Core.Renderer), "Rebuild")]
internal static class SsaaSwapchainRebuildPatch
{
    /// <summary>
    /// Puts the supersampled size back after the renderer rebuilds.
    /// </summary>
    private static void Postfix(Core.Renderer __instance)
    {
        // With no size applied, the override stays as the rebuild left it.
        if (SsaaResolution.Active)
            SsaaResolution.Apply(__instance);
    }
}
