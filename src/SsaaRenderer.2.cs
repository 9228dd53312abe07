using System;
using Brutal;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using KSA.Rendering;
using KSA.Rendering.PostProcessing;
using RenderCore;

namespace KSA.Mods.NewAA;

/// <summary>
/// Renders the engine's composite into an enlarged off screen target and resolves it back down to the window.
/// With an HDR hand off the target keeps 16 bit float precision.
/// </summary>
public sealed class SsaaRenderer : IDisposable
{
    private readonly RenderTarget _sceneTarget;
    private readonly ScreenspaceRenderer _composite;
    private readonly ScreenspaceRenderer _resolve;
    private float _gamma;

    public VkExtent2D Extent { get; }
    public bool Hdr { get; }
    private const float DefaultGamma = 2.2f;

    public SsaaRenderer(
        Renderer renderer,
        string name,
        int frameCount,
        RenderTarget offscreenTarget,
        IRenderPassInfo finalPassInfo,
        bool hdr,
        ShaderReference[] compositeShaders,
        VkPushConstantRange compositeRange,
        VkSampler pointSampler,
        ShaderReference[] resolveShaders)
    {
        Extent = offscreenTarget.Extent;
        Hdr = hdr;

        // 16 bit float keeps HDR values above 1 for the resolve. SDR uses 8 bit.
        _sceneTarget = AaPasses.CreateTarget(renderer, $"{name} Scene",
            Extent, hdr ? VkFormat.R16G16B16A16_SFLOAT : VkFormat.R8G8B8A8_UNORM);

        _composite = AaPasses.CreatePass(renderer, _sceneTarget, compositeShaders, 1, frameCount,
            pointSampler, compositeRange, screenSize: false);
        _composite.AddImage(offscreenTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _composite.Build();

        // The resolve pushes SsaaResolveData to the fragment stage.
        var passRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Fragment,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<SsaaResolveData>()
        };
        _resolve = AaPasses.CreatePass(renderer, finalPassInfo, resolveShaders, 1, frameCount,
            pointSampler, passRange, screenSize: true);
        _resolve.AddImage(_sceneTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _resolve.Build();
    }

    /// <summary>
    /// Must run before RenderFinalBlit in the frame, because it sets _gamma, which the resolve
    /// pushes.
    /// </summary>
    public void RenderPreparePasses(CommandBuffer commandBuffer, int frameIndex, in CompositeData compositeData)
    {
        // The gamma the resolve applies for an SDR hand off, 0 otherwise.
        var toneMapped = compositeData.Output == CompositeOutput.Sdr;
        // An SDR hand off uses the tonemap gamma, or 2.2 when that is not positive. Other outputs
        // get 0.
        _gamma = toneMapped ? compositeData.TonemapGamma > 0f ? compositeData.TonemapGamma : DefaultGamma : 0f;

        // The composite draws at the supersampled size.
        var previousViewport = Program.CompositeViewportSizeOverride;
        // Restored in finally, so a throw cannot leave the game's composite at the supersampled
        // size.
        Program.CompositeViewportSizeOverride = new int2(Extent.Width, Extent.Height);
        try
        {
            using var _ = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2LdrComposite);
            AaPasses.BeginCleared(commandBuffer, _sceneTarget);
            _composite.Render(commandBuffer, frameIndex, compositeData);
            AaPasses.EndSampled(commandBuffer, _sceneTarget);
        }
        finally
        {
            Program.CompositeViewportSizeOverride = previousViewport;
        }
    }

    /// <summary>
    /// window must be non-zero on both axes, as it divides the scale. For example, a 3840 x 2160
    /// target on a 1920 x 1080 window pushes (2, 2, 3840, 2160).
    /// </summary>
    public void RenderFinalBlit(CommandBuffer commandBuffer, int frameIndex, VkExtent2D window)
    {
        var data = new SsaaResolveData
        {
            // xy: the target's size over the window's, zw: the target's size.
            Scale = new float4(
                (float)Extent.Width / window.Width,
                (float)Extent.Height / window.Height,
                Extent.Width, Extent.Height),
            Params = new float4(_gamma, 0f, 0f, 0f)
        };
        var previousViewport = Program.CompositeViewportSizeOverride;
        // The resolve draws at the window size, not the supersampled one.
        Program.CompositeViewportSizeOverride = new int2(window.Width, window.Height);
        try
        {
            using var _ = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit);
            _resolve.Render(commandBuffer, frameIndex, data);
        }
        finally
        {
            Program.CompositeViewportSizeOverride = previousViewport;
        }
    }

    /// <summary>
    /// The passes go before the target they sample.
    /// </summary>
    public void Dispose()
    {
        _resolve.Dispose();
        _composite.Dispose();
        _sceneTarget.Dispose();
    }
}
