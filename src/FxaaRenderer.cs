/*
 * Runs FXAA as two screenspace passes. The constructor builds an 8-bit RGBA target the size of the
 * offscreen target, a composite pass that point-samples the offscreen colour into it, and an FXAA
 * pass that samples that target with linear filtering and draws into the final render pass.
 * RenderPreparePasses must be recorded each frame before RenderFinalBlit, because the blit reads
 * what the composite wrote.
 */
using System;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using KSA.Rendering;
using KSA.Rendering.PostProcessing;
using RenderCore;

namespace KSA.Mods.NewAA;

public sealed class FxaaRenderer : IDisposable
{
    private readonly RenderTarget _sceneLdrTarget;
    private readonly ScreenspaceRenderer _sceneLdrComposite;
    private readonly ScreenspaceRenderer _fxaaPass;

    public VkExtent2D Extent { get; }

    public FxaaRenderer(
        Renderer renderer,
        string name,
        int frameCount,
        RenderTarget offscreenTarget,
        IRenderPassInfo finalPassInfo,
        ShaderReference[] compositeShaders,
        VkPushConstantRange compositePushConstantRange,
        VkSampler pointSampler,
        VkSampler linearSampler)
    {
        // The size is fixed here, so a viewport with a new size needs a new instance.
        Extent = offscreenTarget.Extent;

        _sceneLdrTarget = AaPasses.CreateTarget(renderer, $"{name} Scene LDR", Extent, VkFormat.R8G8B8A8Unorm);

        _sceneLdrComposite = AaPasses.CreatePass(renderer, _sceneLdrTarget, compositeShaders, 1, frameCount,
            pointSampler, compositePushConstantRange, screenSize: false);
        // This one image matches the image count of 1 given to CreatePass.
        _sceneLdrComposite.AddImage(offscreenTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _sceneLdrComposite.Build();

        ShaderReference[] fxaaShaders =
        [
            ModLibrary.Get<ShaderReference>("ScreenspaceVert"),
            ModLibrary.Get<ShaderReference>("FxaaFrag"),
        ];

        _fxaaPass = AaPasses.CreatePass(renderer, finalPassInfo, fxaaShaders, 1, frameCount,
            linearSampler, AaPasses.PushRange(VkShaderStageFlags.Fragment), screenSize: false);
        _fxaaPass.AddImage(_sceneLdrTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _fxaaPass.Build();
    }

    public void RenderPreparePasses(CommandBuffer commandBuffer, int frameIndex, in CompositeData compositeData)
    {
        using var _ = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2LdrComposite);
        // The target is cleared, drawn and then ended with EndSampled so the FXAA pass can read it
        // in the ShaderReadOnlyOptimal layout it was bound with.
        AaPasses.BeginCleared(commandBuffer, _sceneLdrTarget);
        _sceneLdrComposite.Render(commandBuffer, frameIndex, compositeData);
        AaPasses.EndSampled(commandBuffer, _sceneLdrTarget);
    }

    public void RenderFinalBlit(CommandBuffer commandBuffer, int frameIndex)
    {
        using var _ = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit);
        // This method begins no pass of its own, so the caller must already have the final pass
        // open.
        _fxaaPass.Render(commandBuffer, frameIndex, AaPasses.PushFor(Extent));
    }

    public void Dispose()
    {
        // The passes are disposed before the target whose image view they sample.
        _fxaaPass.Dispose();
        _sceneLdrComposite.Dispose();
        _sceneLdrTarget.Dispose();
    }
}
