/*
 * Keeps one TaaRenderer per shader slot and exposes two per-frame entry points. TryPrepare fetches
 * or builds the renderer, barriers the viewport depth for sampling and records the composite and
 * resolve passes, while TryFinal only blits from an existing renderer. A renderer is created only
 * when IsActive is true, all three TAA shaders are already loaded and a viewport is found. A
 * renderer whose extent no longer matches its viewport is disposed and rebuilt. Both entry points
 * return false without recording anything when no renderer is available.
 */
namespace KSA.Mods.NewAA;

using System.Collections.Generic;
using System.Reflection;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using HarmonyLib;
using KSA.Rendering;
using System;

internal static class TaaState
{
    // Shared resources: the composite push-constant range is read from the game's private
    // _compositePushConstantRange field in Program rather than hardcoded.
    private static ShaderReference[] _compositeShaders;
    private static VkPushConstantRange _compositeRange;
    private static VkSampler _linearSampler;
    private static bool _sharedReady;
    private static bool _warnedMissing;

    /// <summary>
    /// Keyed by shader slot; an entry is replaced only when its viewport's extent changes.
    /// </summary>
    private static readonly Dictionary<int, TaaRenderer> Renderers = new();

    /// <summary>
    /// Checked by ResourcesAvailable; the names must match those passed to ShadersFor.
    /// </summary>
    private static readonly string[] ShaderIds =
    [
        "TaaVert", "TaaResolveFrag", "TaaCopyFrag",
    ];

    public static bool IsActive => false;

    /// <summary>
    /// Returns true if every TAA shader was already loaded; nothing new is compiled on demand.
    /// False disables TAA.
    /// </summary>
    private static bool ResourcesAvailable()
    {
        foreach (string id in ShaderIds)
        {
            if (!ModLibrary.TryGet(id, out ShaderReference _))
            {
                // Warns once per process; later misses stay silent but still return false.
                if (!_warnedMissing)
                {
                    _warnedMissing = true;
                    Console.Error.WriteLine(
                        $"[TAA] Missing shader '{id}'. Falling back to no anti-aliasing.");
                }

                return false;
            }
        }

        return true;
    }

    public static bool TryPrepare(CommandBuffer commandBuffer, int shaderSlot, int frameIndex)
    {
        TaaRenderer taa = GetOrCreate(shaderSlot);
        // GetOrCreate already rejects a missing viewport; this lookup fetches the viewport again
        // to reach its depth image for the barrier.
        IViewport viewport = FxaaState.FindViewport(shaderSlot);
        if (taa == null || viewport == null)
        {
            return false;
        }

        RenderTarget offscreen = viewport.OffscreenTarget;
        // Moves the offscreen depth into a sampled-read state; this must precede the resolve pass,
        // which samples depth.
        CommandBufferEx.PipelineBarrier2(
            commandBuffer,
            offscreen.DepthImage,
            KSA.Rendering.ImageBarrierInfo.Presets.DepthSampledReadC,
            0,
            false,
            true);

        taa.RenderPreparePasses(commandBuffer, frameIndex, Program.TonemapData);
        return true;
    }

    public static bool TryFinal(CommandBuffer commandBuffer, int shaderSlot, int frameIndex)
    {
        // Never creates a renderer, so nothing is drawn for a slot whose prepare has not yet built
        // one.
        TaaRenderer taa = GetExisting(shaderSlot);
        if (taa == null)
        {
            return false;
        }

        taa.RenderFinalBlit(commandBuffer, frameIndex);
        return true;
    }

    private static TaaRenderer GetOrCreate(int shaderSlot)
    {
        if (!IsActive || !ResourcesAvailable())
        {
            return null;
        }

        IViewport viewport = FxaaState.FindViewport(shaderSlot);
        if (viewport == null)
        {
            return null;
        }

        VkExtent2D extent = viewport.OffscreenTarget.Extent;

        if (Renderers.TryGetValue(shaderSlot, out TaaRenderer existing))
        {
            // Example: a stored 1920x1080 renderer facing a 1280x720 viewport is disposed and
            // removed, then rebuilt below.
            if (existing.Extent.Width == extent.Width && existing.Extent.Height == extent.Height)
            {
                return existing;
            }

            existing.Dispose();
            Renderers.Remove(shaderSlot);
        }

        // Must run before construction, because the constructor consumes _compositeShaders,
        // _compositeRange and _linearSampler.
        EnsureShared();

        Renderer renderer = Program.GetRenderer();
        TaaRenderer created = new(
            renderer,
            $"TAA Viewport {shaderSlot}",
            renderer.MaxFramesInFlight,
            viewport.OffscreenTarget,
            viewport.CompositeTarget,
            _compositeShaders,
            _compositeRange,
            Program.PointClampedSampler,
            _linearSampler,
            ShadersFor("TaaVert", "TaaResolveFrag"),
            ShadersFor("TaaVert", "TaaCopyFrag"),
            viewport.OffscreenTarget.DepthImage.ImageView);

        Renderers[shaderSlot] = created;
        return created;
    }

    private static TaaRenderer GetExisting(int shaderSlot)
    {
        if (!IsActive)
        {
            return null;
        }

        return Renderers.TryGetValue(shaderSlot, out TaaRenderer renderer) ? renderer : null;
    }

    private static ShaderReference[] ShadersFor(string vertexId, string fragmentId)
    {
        // Uses Get rather than TryGet, relying on ResourcesAvailable having confirmed these ids
        // are loaded.
        return
        [
            ModLibrary.Get<ShaderReference>(vertexId),
            ModLibrary.Get<ShaderReference>(fragmentId),
        ];
    }

    private static void EnsureShared()
    {
        if (_sharedReady)
        {
            return;
        }

        _compositeShaders =
        [
            ModLibrary.Get<ShaderReference>("ScreenspaceVert"),
            ModLibrary.Get<ShaderReference>("CompositeFrag"),
        ];

        // Reads the game's private push-constant range by reflection; a missing field or null
        // value throws instead of silently continuing with a default range.
        FieldInfo compositeField = AccessTools.Field(typeof(Program), "_compositePushConstantRange")
            ?? throw new InvalidOperationException("Program._compositePushConstantRange not found");
        _compositeRange = (VkPushConstantRange)(compositeField.GetValue(Program.Instance)
            ?? throw new InvalidOperationException("Program._compositePushConstantRange is null"));

        // Dedicated linear sampler for the resolve/copy passes.
        DeviceEx device = Program.GetRenderer().Device;
        VkSamplerCreateInfo samplerInfo = Brutal.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearClamped;
        _linearSampler = device.CreateSampler(ref samplerInfo, null);

        // Set last, so if anything above throws the flag stays false and the next call retries.
        _sharedReady = true;
    }
}
