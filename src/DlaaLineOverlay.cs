/*
 * Draws the buffered orbit and helper line vertices for one viewport into their own RGBA8 target.
 * A screen-space pass then reads that target and writes a second RGBA8 target, whose view
 * LineColorView hands to the final composite. Draw consumes the per-slot, per-frame position and
 * colour vectors filled by OrbitLinePass and empties them on both of its return paths. The
 * constructor builds the tonemap pass once with the line target bound as its input, so both
 * targets must outlive the pass.
 */
namespace KSA.Mods.NewAA;

using System;
using System.Runtime.CompilerServices;
using Brutal;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using KSA.Rendering;
using Orbits;

/// <summary>Line/helper pass rendered into a separate coverage buffer after DLAA, then composited over the DLAA colour.</summary>
public sealed class DlaaLineOverlay : IDisposable
{
    private readonly RenderTarget _lineTarget;
    private readonly RenderTarget _lineLdrTarget;
    private readonly ScreenspaceRenderer _tonemap;
    private readonly VkExtent2D _extent;

    /// <summary>Tonemapped line overlay colour for the final composite pass.</summary>
    public VkImageView LineColorView => _lineLdrTarget.ColorImage.ImageView;
    /// <summary>
    /// View of the line target that Draw renders into, before the tonemap pass.
    /// </summary>
    public VkImageView CoverageView => _lineTarget.ColorImage.ImageView;

    internal DlaaLineOverlay(
        Renderer renderer,
        string name,
        int frameCount,
        VkExtent2D extent,
        ShaderReference[] compositeShaders,
        VkPushConstantRange compositeRange,
        VkSampler pointSampler)
    {
        _extent = extent;
        _lineTarget = AaPasses.CreateTarget(renderer, name + " Lines", extent, VkFormat.R8G8B8A8Unorm);
        _lineLdrTarget = AaPasses.CreateTarget(renderer, name + " Lines LDR", extent, VkFormat.R8G8B8A8Unorm);
        _tonemap = AaPasses.CreatePass(renderer, _lineLdrTarget, compositeShaders, 1, frameCount, pointSampler, compositeRange, false);
        // Binds the line target as the pass input in shader-read layout; Draw moves it to that
        // layout before it renders the pass.
        _tonemap.AddImage(_lineTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _tonemap.Build();
    }

    /// <summary>Renders the previous frame line/helper draw list into the coverage target. Returns true when helpers were drawn.</summary>
    internal unsafe bool Draw(
        CommandBuffer commandBuffer,
        IViewport viewport,
        int frameIndex,
        in CompositeData compositeData)
    {
        DeviceVector positions = OrbitLinePass.PositionDataVector[viewport.ShaderSlot][frameIndex];
        DeviceVector colors = OrbitLinePass.ColorDataVector[viewport.ShaderSlot][frameIndex];
        // The colour count sets the vertex count, so the positions vector must hold at least as
        // many elements, since the draw reads that many samples from both.
        int vertexCount = (int)colors.ElementCount;
        // Fewer than two samples form no segment, so the vectors are still emptied and the caller
        // is told nothing was drawn.
        if (vertexCount < 2)
        {
            positions.Clear();
            colors.Clear();
            return false;
        }

        RenderImage depth = viewport.OffscreenTarget.DepthAttachment;

        Span<VkBufferMemoryBarrier2> bufferBarriers = stackalloc VkBufferMemoryBarrier2[2];
        Span<VkImageMemoryBarrier2> imageBarriers = stackalloc VkImageMemoryBarrier2[2];
        BarrierBatch barriers = new(bufferBarriers, imageBarriers);
        // Makes the vertex data written by the host visible to vertex input reads before the draw.
        VkBufferMemoryBarrier2 positionBarrier = new()
        {
            Buffer = positions.VkBuffer,
            Offset = positions.Offset,
            Size = positions.Range,
            SrcStageMask = VkPipelineStageFlags2.HostBit,
            DstStageMask = VkPipelineStageFlags2.VertexInputBit,
            SrcAccessMask = VkAccessFlags2.HostWriteBit,
            DstAccessMask = VkAccessFlags2.VertexAttributeReadBit,
            SrcQueueFamilyIndex = -1,
            DstQueueFamilyIndex = -1,
        };
        barriers.Add(ref positionBarrier);
        VkBufferMemoryBarrier2 colorBarrier = new()
        {
            Buffer = colors.VkBuffer,
            Offset = colors.Offset,
            Size = colors.Range,
            SrcStageMask = VkPipelineStageFlags2.HostBit,
            DstStageMask = VkPipelineStageFlags2.VertexInputBit,
            SrcAccessMask = VkAccessFlags2.HostWriteBit,
            DstAccessMask = VkAccessFlags2.VertexAttributeReadBit,
            SrcQueueFamilyIndex = -1,
            DstQueueFamilyIndex = -1,
        };
        barriers.Add(ref colorBarrier);
        // The line target becomes a colour attachment and the viewport's depth attachment is
        // readied for depth read and write in the same batch.
        barriers.Add(_lineTarget.ColorAttachment, ImageBarrierInfo.Presets.ColorAttachmentWrite, 0, true, true);
        barriers.Add(depth, ImageBarrierInfo.Presets.DepthStencilAttachmentReadWrite, 0, false, true);
        barriers.SubmitAndFlush(commandBuffer);

        VkClearValue lineClear = new() { Color = new() };
        // Colour is cleared to zero on each call, so nothing from an earlier frame carries into
        // the overlay.
        VkRenderingAttachmentInfo lineAttachment = new()
        {
            ImageView = _lineTarget.ColorAttachment.ImageView,
            ImageLayout = VkImageLayout.ColorAttachmentOptimal,
            ResolveMode = VkResolveModeFlags.None,
            LoadOp = VkAttachmentLoadOp.Clear,
            StoreOp = VkAttachmentStoreOp.Store,
            ClearValue = lineClear,
        };
        // Depth is loaded, not cleared, so the scene's depth stays available to the line pipeline.
        VkRenderingAttachmentInfo depthAttachment = new()
        {
            ImageView = depth.ImageView,
            ImageLayout = VkImageLayout.DepthStencilAttachmentOptimal,
            ResolveMode = VkResolveModeFlags.None,
            LoadOp = VkAttachmentLoadOp.Load,
            StoreOp = VkAttachmentStoreOp.Store,
        };
        VkRenderingInfo rendering = new()
        {
            RenderArea = new VkRect2D { Extent = _extent },
            LayerCount = 1,
            ViewMask = 0,
            ColorAttachmentCount = 1,
            ColorAttachments = &lineAttachment,
            DepthAttachment = &depthAttachment,
        };

        commandBuffer.BeginRendering(ref rendering);
        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, DlaaLinePipeline.Pipeline);
        Program.SetViewport(commandBuffer);
        DlaaLinePush push = new()
        {
            ViewProjection = TaaCamera.CurrentViewProjection,
            Params = new float4(
                1.1f,
                _extent.Width,
                _extent.Height,
                Program.GetMainCamera().NearPlane),
        };
        commandBuffer.PushConstants(
            DlaaLinePipeline.Layout,
            VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
            ByteSize.Zero, push);

        // Four vertices per segment between adjacent helper samples; the second binding of each buffer starts at the next sample.
        Span<VkBuffer> buffers = [positions.VkBuffer, positions.VkBuffer, colors.VkBuffer, colors.VkBuffer];
        Span<ByteSize64> offsets =
        [
            positions.Offset,
            positions.Offset + (ulong)Unsafe.SizeOf<float3>(),
            colors.Offset,
            colors.Offset + (ulong)Unsafe.SizeOf<byte4>(),
        ];
        commandBuffer.BindVertexBuffers(0, buffers, offsets);
        // One instance per segment: with 5 samples this issues 4 instances of 4 vertices, and
        // instance 3 reads samples 3 and 4.
        commandBuffer.Draw(4, vertexCount - 1, 0, 0);
        commandBuffer.EndRendering();

        // Emptied after recording, so the next fill for this slot and frame starts from zero
        // elements.
        positions.Clear();
        colors.Clear();

        // Make the coverage target readable for the tonemap pass.
        commandBuffer.PipelineBarrier2(_lineTarget.ColorImage, ImageBarrierInfo.Presets.SampledReadC, 0, false, true);

        // The LDR target is cleared, filled by the tonemap pass from the line target, then left in
        // a sampled layout for the final composite.
        AaPasses.BeginCleared(commandBuffer, _lineLdrTarget);
        _tonemap.Render(commandBuffer, frameIndex, compositeData);
        AaPasses.EndSampled(commandBuffer, _lineLdrTarget);
        return true;
    }

    public void Dispose()
    {
        // The pass is released first, since it references the line target's image view.
        _tonemap.Dispose();
        _lineLdrTarget.Dispose();
        _lineTarget.Dispose();
    }
}
