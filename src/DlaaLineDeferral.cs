/*
 * Lets the orbit line pass be postponed per viewport slot. A Harmony prefix on OrbitLinePass.Run
 * asks TryDefer, which records the slot and skips the original call when temporal AA is selected
 * and the main viewport can draw lines. Flush later replays Run for that slot, and the _flushing
 * flag lets that replay pass through the prefix untouched.
 */
namespace KSA.Mods.NewAA;

using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using HarmonyLib;
using KSA;
using Orbits;

/// <summary>Buffers orbit/helper line vertices during prepare so they can be drawn after the DLAA render.</summary>
internal static class DlaaLineDeferral
{
    /// <summary>
    /// One flag per shader slot; a slot outside 0 to 7 is never deferred, because the unsigned
    /// compare also rejects negative slots.
    /// </summary>
    private static readonly bool[] Deferred = new bool[8];
    private static bool _flushing;

    public static bool TryDefer(IViewport viewport)
    {
        int slot = viewport.ShaderSlot;
        if (_flushing || (uint)slot >= (uint)Deferred.Length || !TemporalAa.IsSelected || !viewport.IsMain()
            || !DlaaState.CanDrawLines(slot))
        {
            return false;
        }
        Deferred[slot] = true;
        return true;
    }

    public static bool IsDeferred(int slot) => (uint)slot < (uint)Deferred.Length && Deferred[slot];

    public static void MarkDrawn(int slot)
    {
        if ((uint)slot < (uint)Deferred.Length)
        {
            Deferred[slot] = false;
        }
    }

    /// <summary>Draws helper lines that were prepared for this viewport. No-op when not deferred.</summary>
    public static void Flush(CommandBuffer commandBuffer, int slot, int frameIndex)
    {
        if (!IsDeferred(slot))
        {
            return;
        }
        Deferred[slot] = false;
        IViewport? viewport = FxaaState.FindViewport(slot);
        if (viewport is null)
        {
            return;
        }
        // While set, TryDefer returns false, so the prefix on the nested Run call lets the
        // original pass run instead of deferring it again.
        _flushing = true;
        try
        {
            OrbitLinePass.Run(commandBuffer, viewport, frameIndex);
        }
        finally
        {
            _flushing = false;
        }
    }
}

[HarmonyPatch(typeof(OrbitLinePass), nameof(OrbitLinePass.Run))]
internal static class OrbitLinePassRunPatch
{
    private static bool Prefix(IViewport viewport) => !DlaaLineDeferral.TryDefer(viewport);
}
