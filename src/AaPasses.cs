namespace KSA.Mods.NewAA;

/// <summary>Render targets and screen-space passes shared by every anti-aliasing renderer.</summary>
internal static class AaPasses
{
    public static RenderTarget CreateTarget(Renderer renderer, string name, VkExtent2D extent, VkFormat format) =>
        new(name, extent, format);

    public static ScreenspaceRenderer CreatePass(Renderer renderer, IRenderPassInfo target, ShaderReference[] shaders,
        int inputCount, int frameCount, VkSampler sampler, VkPushConstantRange pushRange, bool screenSize) =>
        new(renderer, target, shaders, inputCount, frameCount, sampler, pushRange, screenSize);

    /// <summary>A push range that holds the target metrics (FxaaData) for the given stages.</summary>
    public static VkPushConstantRange PushRange(VkShaderStageFlags stages) => new()
    {
        StageFlags = stages,
        Offset = ByteSize.Zero,
        Size = ByteSize.Of<FxaaData>(),
    };

    /// <summary>Width, height and their reciprocals.</summary>
    public static FxaaData PushFor(VkExtent2D extent) => new()
    {
        RtMetrics = new float4(extent.Width, extent.Height, 1f / extent.Width, 1f / extent.Height),
    };

    /// <summary>Makes the target writable and begins rendering into it, cleared.</summary>
    public static unsafe void BeginCleared(CommandBuffer commandBuffer, RenderTarget target)
    {
        commandBuffer.PipelineBarrier2(target.ColorImage, ImageBarrierInfo.Presets.ColorAttachmentWrite, 0, true);
        var attachment = new VkRenderingAttachmentInfo
        {
            ImageView = target.ColorImage.ImageView,
            ImageLayout = VkImageLayout.ColorAttachmentOptimal,
            ResolveMode = VkResolveModeFlags.None,
            LoadOp = VkAttachmentLoadOp.Clear,
            StoreOp = VkAttachmentStoreOp.Store,
            ClearValue = new VkClearValue { Color = new VkClearColorValue() },
        };
        var rendering = new VkRenderingInfo
        {
            RenderArea = new VkRect2D { Extent = target.Extent },
            LayerCount = 1,
            ColorAttachmentCount = 1,
            ColorAttachments = &attachment,
        };
        commandBuffer.BeginRendering(ref rendering);
    }

    /// <summary>Ends rendering and leaves the target readable by the passes that sample it.</summary>
    public static void EndSampled(CommandBuffer commandBuffer, RenderTarget target)
    {
        commandBuffer.EndRendering();
        commandBuffer.PipelineBarrier2(target.ColorImage, ImageBarrierInfo.Presets.SampledReadC);
    }
}
