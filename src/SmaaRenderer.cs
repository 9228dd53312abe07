/*
 * Runs SMAA for one viewport at the viewport's offscreen size. The constructor builds three
 * intermediate targets and four passes, each reading the outputs before it. The game's composite
 * writes an 8-bit scene, and edge detection turns it into a two-channel edges target. The weights
 * pass reads edges plus the area and search lookup textures into a blend target. The final pass
 * reads the scene and the blend target and writes to the given final pass. RenderPreparePasses
 * records the first three passes in that order, and RenderFinalBlit must follow it in the same
 * frame.
 */
namespace KSA.Mods.NewAA;

/// <summary>
/// SMAA for one viewport: the scene composited to an LDR target, then edge detection, blending weights and the final blend
/// written to the viewport's composite target.
/// </summary>
public sealed class SmaaRenderer : IDisposable
{
    private readonly RenderTarget _sceneLdrTarget;
    private readonly RenderTarget _edgesTarget;
    private readonly RenderTarget _blendTarget;
    private readonly ScreenspaceRenderer _sceneLdrComposite;
    private readonly ScreenspaceRenderer _edgePass;
    private readonly ScreenspaceRenderer _weightsPass;
    private readonly ScreenspaceRenderer _blendPass;

    public VkExtent2D Extent { get; }

    public SmaaRenderer(
        Core.Renderer renderer,
        string name,
        int frameCount,
        RenderTarget offscreenTarget,
        IRenderPassInfo finalPassInfo,
        ShaderReference[] compositeShaders,
        VkPushConstantRange compositeRange,
        VkSampler pointSampler,
        VkSampler linearSampler,
        ShaderReference[] edgeShaders,
        ShaderReference[] weightsShaders,
        ShaderReference[] blendShaders,
        VkPushConstantRange passRange,
        VkImageView areaView,
        VkImageView searchView)
    {
        Extent = offscreenTarget.Extent;

        // All three targets share the offscreen size; the edges target needs only two channels.
        _sceneLdrTarget = AaPasses.CreateTarget(renderer, $"{name} Scene LDR", Extent, VkFormat.R8G8B8A8Unorm);
        _edgesTarget = AaPasses.CreateTarget(renderer, $"{name} Edges", Extent, VkFormat.R8G8Unorm);
        _blendTarget = AaPasses.CreateTarget(renderer, $"{name} Blend", Extent, VkFormat.R8G8B8A8Unorm);

        _sceneLdrComposite = AaPasses.CreatePass(renderer, _sceneLdrTarget, compositeShaders, 1,
            frameCount, pointSampler, compositeRange, false);
        _sceneLdrComposite.AddImage(offscreenTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _sceneLdrComposite.Build();

        _edgePass = AaPasses.CreatePass(renderer, _edgesTarget, edgeShaders, 1,
            frameCount, linearSampler, passRange, true);
        _edgePass.AddImage(_sceneLdrTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _edgePass.Build();

        // The count passed here equals the number of images added next: 3 for the weights pass, 2
        // for the blend pass, 1 elsewhere.
        _weightsPass = AaPasses.CreatePass(renderer, _blendTarget, weightsShaders, 3,
            frameCount, linearSampler, passRange, true);
        _weightsPass.AddImage(_edgesTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _weightsPass.AddImage(areaView, VkImageLayout.ShaderReadOnlyOptimal);
        _weightsPass.AddImage(searchView, VkImageLayout.ShaderReadOnlyOptimal);
        _weightsPass.Build();

        _blendPass = AaPasses.CreatePass(renderer, finalPassInfo, blendShaders, 2,
            frameCount, linearSampler, passRange, true);
        _blendPass.AddImage(_sceneLdrTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _blendPass.AddImage(_blendTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _blendPass.Build();
    }

    /// <summary>The LDR composite, the edge pass and the weights pass.</summary>
    public void RenderPreparePasses(CommandBuffer commandBuffer, int frameIndex, in CompositeData compositeData)
    {
        // Push data derived from the target size is shared by the edge and weights passes.
        var push = AaPasses.PushFor(Extent);
        using var tag = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2LdrComposite);

        // Each target is cleared, drawn and ended before the next pass samples it, so these three
        // blocks must stay in this order.
        AaPasses.BeginCleared(commandBuffer, _sceneLdrTarget);
        _sceneLdrComposite.Render(commandBuffer, frameIndex, compositeData);
        AaPasses.EndSampled(commandBuffer, _sceneLdrTarget);

        AaPasses.BeginCleared(commandBuffer, _edgesTarget);
        _edgePass.Render(commandBuffer, frameIndex, push);
        AaPasses.EndSampled(commandBuffer, _edgesTarget);

        AaPasses.BeginCleared(commandBuffer, _blendTarget);
        _weightsPass.Render(commandBuffer, frameIndex, push);
        AaPasses.EndSampled(commandBuffer, _blendTarget);
    }

    /// <summary>Blends the scene with the weights into the final target.</summary>
    public void RenderFinalBlit(CommandBuffer commandBuffer, int frameIndex)
    {
        using var tag = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit);
        // Uses the same size-based push data as the prepare passes.
        _blendPass.Render(commandBuffer, frameIndex, AaPasses.PushFor(Extent));
    }

    public void Dispose()
    {
        // Passes are disposed before the targets whose image views they read.
        _blendPass.Dispose();
        _weightsPass.Dispose();
        _edgePass.Dispose();
        _sceneLdrComposite.Dispose();
        _blendTarget.Dispose();
        _edgesTarget.Dispose();
        _sceneLdrTarget.Dispose();
    }
}
