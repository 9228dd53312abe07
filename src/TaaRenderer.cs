/*
 * Builds and drives a three-pass temporal antialiasing chain for one viewport. The HDR offscreen
 * color is composited into an 8-bit LDR target. A resolve pass blends that LDR image with the
 * previous frame's history into one of two 16-bit float history targets. A copy pass then draws
 * the newest history into the final render pass. The two history targets ping-pong, so the resolve
 * and copy passes are prebuilt per write index, and RenderPreparePasses must run before
 * RenderFinalBlit in a frame because it selects which history the blit reads.
 */
namespace KSA.Mods.NewAA;

using System;
using Brutal;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using KSA.Rendering;
using RenderCore;

/// <summary>
/// Temporal antialiasing over the offscreen viewport.  Pass 1 composites the scene into a private
/// LDR target; pass 2 resolves LDR scene + reprojected history into one of two history targets;
/// pass 3 blits that history to the final composite target.
/// </summary>
public sealed class TaaRenderer : IDisposable
{
    /// <summary>
    /// Blend weight sent to the resolve shader once a previous frame exists; the very first resolve
    /// sends 0 instead, so the unwritten history target is given no weight.
    /// </summary>
    private const float HistoryWeight = 0.9f;

    private readonly RenderTarget _sceneLdrTarget;
    /// <summary>
    /// Index n is written by resolve pass n, which reads index 1 - n, so no pass ever samples the
    /// target it renders into.
    /// </summary>
    private readonly RenderTarget[] _historyTargets;

    private readonly ScreenspaceRenderer _sceneLdrComposite;
    private readonly ScreenspaceRenderer[] _resolvePasses;
    private readonly ScreenspaceRenderer[] _copyPasses;

    /// <summary>
    /// History index the next prepare will write; flipped after every resolve.
    /// </summary>
    private int _writeIndex;
    /// <summary>
    /// History index written most recently; the blit reads this one.
    /// </summary>
    private int _activeIndex;
    /// <summary>
    /// Only ever set to true, so after a resize the caller replaces the whole renderer rather than
    /// reusing stale history.
    /// </summary>
    private bool _historyValid;

    /// <summary>
    /// Fixed at construction from the offscreen target; TaaState compares it with the viewport's
    /// current extent to decide whether to rebuild.
    /// </summary>
    public VkExtent2D Extent { get; }

    public TaaRenderer(
        Renderer renderer,
        string name,
        int frameCount,
        RenderTarget offscreenTarget,
        IRenderPassInfo finalPassInfo,
        ShaderReference[] compositeShaders,
        VkPushConstantRange compositeRange,
        VkSampler pointSampler,
        VkSampler linearSampler,
        ShaderReference[] resolveShaders,
        ShaderReference[] copyShaders,
        VkImageView depthView)
    {
        this.Extent = offscreenTarget.Extent;

        // The scene copy is 8-bit unorm, while the history targets below use 16-bit float for
        // accumulation.
        this._sceneLdrTarget = AaPasses.CreateTarget(renderer, $"{name} Scene LDR", this.Extent, VkFormat.R8G8B8A8Unorm);
        this._historyTargets =
        [
            AaPasses.CreateTarget(renderer, $"{name} History 0", this.Extent, VkFormat.R16G16B16A16Sfloat),
            AaPasses.CreateTarget(renderer, $"{name} History 1", this.Extent, VkFormat.R16G16B16A16Sfloat),
        ];

        // Pass 1 - HDR -> LDR composite of the offscreen scene.
        this._sceneLdrComposite = AaPasses.CreatePass(
            renderer, this._sceneLdrTarget, compositeShaders, inputCount: 1, frameCount, pointSampler, compositeRange, clearOnBegin: false);
        // The composite pass takes the offscreen color as its single sampled input.
        this._sceneLdrComposite.AddImage(offscreenTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        this._sceneLdrComposite.Build();

        // Fragment-only range covering the whole TaaData struct from offset zero; it must match
        // the data pushed in RenderPreparePasses.
        VkPushConstantRange range = new()
        {
            StageFlags = VkShaderStageFlags.Fragment,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<TaaData>(),
        };

        this._resolvePasses = new ScreenspaceRenderer[2];
        this._copyPasses = new ScreenspaceRenderer[2];

        for (int write = 0; write < 2; write++)
        {
            // Example: write 0 reads history 1, and write 1 reads history 0.
            int read = 1 - write;

            // Pass 2 - temporal resolve: writes history[write], reads scene + history[read] + depth.
            ScreenspaceRenderer resolve = AaPasses.CreatePass(
                renderer, this._historyTargets[write], resolveShaders, inputCount: 3, frameCount, linearSampler, range, clearOnBegin: true);
            resolve.AddImage(this._sceneLdrTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
            resolve.AddImage(this._historyTargets[read].ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
            // Depth is sampled in a read-only depth layout; TaaState issues the depth barrier
            // before prepare runs.
            resolve.AddImage(depthView, VkImageLayout.DepthStencilReadOnlyOptimal);
            resolve.Build();
            this._resolvePasses[write] = resolve;

            // Pass 3 - blit the freshly written history to the real ComposeFinal target (reads
            // HistoryTargets[write], written just above).
            ScreenspaceRenderer copy = AaPasses.CreatePass(
                renderer, finalPassInfo, copyShaders, inputCount: 1, frameCount, linearSampler, AaPasses.PushRange(VkShaderStageFlags.Fragment), clearOnBegin: true);
            // Each copy pass samples the same history its paired resolve writes, so choosing a
            // copy pass by _activeIndex shows the latest resolve.
            copy.AddImage(this._historyTargets[write].ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
            copy.Build();
            this._copyPasses[write] = copy;
        }
    }

    /// <summary>Runs the composite + resolve passes for a viewport frame (before the render pass).</summary>
    public void RenderPreparePasses(CommandBuffer commandBuffer, int frameIndex, in CompositeData compositeData)
    {
        using GpuRegion region = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2LdrComposite);

        // The LDR target is cleared, drawn, then transitioned to a sampled state so the resolve
        // pass can read it.
        AaPasses.BeginCleared(commandBuffer, this._sceneLdrTarget);
        this._sceneLdrComposite.Render(commandBuffer, frameIndex, compositeData);
        AaPasses.EndSampled(commandBuffer, this._sceneLdrTarget);

        TaaData data = new()
        {
            PrevViewProjection = TaaCamera.PreviousViewProjection,
            InvViewProjection = TaaCamera.CurrentInverseViewProjection,
            RtMetrics = new float4(
                1.0f / this.Extent.Width,
                1.0f / this.Extent.Height,
                this.Extent.Width,
                this.Extent.Height),
            HistoryWeight = this._historyValid ? HistoryWeight : 0.0f,
            CameraMotion = TaaCamera.CameraMotion,
        };

        // Trace: the first call writes history 0 with weight 0; the second writes history 1,
        // reading history 0, with weight 0.9.
        int write = this._writeIndex;
        AaPasses.BeginCleared(commandBuffer, this._historyTargets[write]);
        this._resolvePasses[write].Render(commandBuffer, frameIndex, data);
        AaPasses.EndSampled(commandBuffer, this._historyTargets[write]);
        // Recorded before the flip so the blit reads this frame's output, not the next write
        // target.
        this._activeIndex = write;

        this._writeIndex = 1 - this._writeIndex;
        this._historyValid = true;
    }

    /// <summary>Draws the resolved history into the current (real ComposeFinal) render pass.</summary>
    public void RenderFinalBlit(CommandBuffer commandBuffer, int frameIndex)
    {
        using GpuRegion region = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit);
        // The copy pass receives the extent as its push data.
        this._copyPasses[this._activeIndex].Render(commandBuffer, frameIndex, AaPasses.PushFor(this.Extent));
    }

    public void Dispose()
    {
        // Passes are disposed before the targets they sample.
        for (int i = 0; i < 2; i++)
        {
            this._copyPasses[i].Dispose();
            this._resolvePasses[i].Dispose();
        }

        this._sceneLdrComposite.Dispose();
        for (int i = 0; i < 2; i++)
        {
            this._historyTargets[i].Dispose();
        }

        this._sceneLdrTarget.Dispose();
    }
}
