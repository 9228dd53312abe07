/*
 * Holds the two GPU passes that supersampling adds for one viewport. The constructor creates an
 * oversized scene target and a composite pass that reads the game's offscreen colour image into
 * it. It also creates a resolve pass that reads the scene target and writes through the final pass
 * info to the screen. Each frame, RenderPreparePasses must run before RenderFinalBlit, because it
 * fills the scene target and records the gamma the resolve uses. Both set the game's composite
 * viewport override while they record, and restore the earlier value even if rendering throws.
 */
namespace KSA.Mods.NewAA;

/// <summary>
/// The two passes supersampling adds to a frame: the scene's own composite pass, pointed at an oversized target instead of the
/// window's, and the resolve pass that samples it down to the window.
/// </summary>
public sealed class SsaaRenderer : IDisposable
{
    /// <summary>Gamma used when the composite data carries none.</summary>
    private const float DefaultGamma = 2.2f;

    private readonly RenderTarget _sceneTarget;
    private readonly ScreenspaceRenderer _composite;
    private readonly ScreenspaceRenderer _resolve;
    /// <summary>
    /// Written by RenderPreparePasses and read by RenderFinalBlit in the same frame; it is 0 until
    /// the first prepare.
    /// </summary>
    private float _gamma;

    public VkExtent2D Extent { get; }

    /// <summary>Whether the scene buffer is 16 bit float, for HDR output.</summary>
    public bool Hdr { get; }

    public SsaaRenderer(
        Core.Renderer renderer,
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
        // The scene target takes the offscreen target's size, so it is only oversized once the
        // renderer has been rebuilt at the SSAA size.
        Extent = offscreenTarget.Extent;
        Hdr = hdr;

        // A 16-bit float format keeps values above 1 for HDR; otherwise the target is 8-bit
        // normalized.
        _sceneTarget = AaPasses.CreateTarget(renderer, $"{name} Scene", Extent,
            hdr ? VkFormat.R16G16B16A16Sfloat : VkFormat.R8G8B8A8Unorm);

        _composite = AaPasses.CreatePass(renderer, _sceneTarget, compositeShaders, 1,
            frameCount, pointSampler, compositeRange, screenSize: false);
        _composite.AddImage(offscreenTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _composite.Build();

        var resolveRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Fragment, Offset = ByteSize.Zero, Size = ByteSize.Of<SsaaResolveData>()
        };
        _resolve = AaPasses.CreatePass(renderer, finalPassInfo, resolveShaders, 1,
            frameCount, pointSampler, resolveRange, screenSize: true);
        _resolve.AddImage(_sceneTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _resolve.Build();
    }

    /// <summary>The game's own composite of the scene, written at the oversized size.</summary>
    public void RenderPreparePasses(CommandBuffer commandBuffer, int frameIndex, in CompositeData compositeData)
    {
        // A tonemapped output hands its gamma to the resolve shader; any other output resolves with 0.
        _gamma = compositeData.Output == CompositeOutput.Tonemapped
            ? compositeData.TonemapGamma > 0f ? compositeData.TonemapGamma : DefaultGamma
            : 0f;

        var saved = Program.CompositeViewportSizeOverride;
        // The composite shader covers the oversized scene target, not the window.
        Program.CompositeViewportSizeOverride = new int2(Extent.Width, Extent.Height);
        try
        {
            using var tag = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2LdrComposite);
            AaPasses.BeginCleared(commandBuffer, _sceneTarget);
            _composite.Render(commandBuffer, frameIndex, compositeData);
            AaPasses.EndSampled(commandBuffer, _sceneTarget);
        }
        finally
        {
            Program.CompositeViewportSizeOverride = saved;
        }
    }

    /// <summary>Samples the oversized scene down to the window, which must be non-zero on both axes, as it divides the scale.</summary>
    public void RenderFinalBlit(CommandBuffer commandBuffer, int frameIndex, VkExtent2D window)
    {
        // Scale holds the scene-to-window ratio and the scene size. A 3840 x 2160 scene on a 1920
        // x 1080 window gives (2, 2, 3840, 2160). Params.x carries the gamma.
        var data = new SsaaResolveData
        {
            Scale = new float4(
                (float)Extent.Width / window.Width, (float)Extent.Height / window.Height,
                Extent.Width, Extent.Height),
            Params = new float4(_gamma, 0f, 0f, 0f)
        };

        // The resolve covers the window, so the viewport follows the window size while it runs.
        var saved = Program.CompositeViewportSizeOverride;
        Program.CompositeViewportSizeOverride = new int2(window.Width, window.Height);
        try
        {
            using var tag = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit);
            _resolve.Render(commandBuffer, frameIndex, data);
        }
        finally
        {
            Program.CompositeViewportSizeOverride = saved;
        }
    }

    public void Dispose()
    {
        // Both passes are disposed before the scene target whose image they read.
        _resolve.Dispose();
        _composite.Dispose();
        _sceneTarget.Dispose();
    }
}
