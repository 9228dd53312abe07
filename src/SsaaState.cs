/*
 * Replaces the game's own composite and final passes with supersampling for the main viewport,
 * keeping one SsaaRenderer per shader slot. TryPrepare renders the scene at the oversized size and
 * marks the slot in Prepared. TryFinal resolves to the window only for a marked slot, and removes
 * the mark. BeginOtherFinal and EndOtherFinal bracket other full-window passes so they draw at the
 * window size. Shared shaders, the game's composite push range and its composite-data method are
 * fetched once through reflection. A setup failure disables the feature and calls
 * SsaaResolution.Fail.
 */
namespace KSA.Mods.NewAA;

/// <summary>
/// Per viewport SSAA renderers, plus the hooks that reroute the main viewport's composite pass to them.
/// </summary>
internal static class SsaaState
{
    private static readonly Dictionary<int, SsaaRenderer> Renderers = new();

    /// <summary>Slots whose prepasses have already been supersampled, so the plain composite pass behind them can go.</summary>
    private static readonly HashSet<int> Prepared = new();

    /// <summary>
    /// Checked before every prepare; the first one found missing calls Fail, once per session.
    /// </summary>
    private static readonly string[] ShaderIds =
    [
        "TaaVert",
        "SsaaResolveFrag"
    ];

    private static ShaderReference[] _compositeShaders = null!;
    private static ShaderReference[] _resolveShaders = null!;
    private static VkPushConstantRange _compositeRange;
    private static Func<bool, CompositeOutput, CompositeData> _compositeData = null!;
    private static bool _sharedReady;
    private static bool _warnedMissing;
    /// <summary>
    /// Latched when a renderer fails to build; from then on TryPrepare returns false.
    /// </summary>
    private static bool _disabled;

    /// <summary>The viewport size the other blits should keep, restored by <see cref="EndOtherFinal"/>.</summary>
    private static int2? _savedViewportSize;

    /// <summary>
    /// Kept apart from _savedViewportSize because a saved null is still a value that must be
    /// restored.
    /// </summary>
    private static bool _viewportOverridden;

    /// <summary>
    /// Supersamples the main viewport's scene at a larger size and writes it to <paramref name="commandBuffer"/> instead of going
    /// to the window. Returns false, so the caller still runs the game's own prepasses, in every case the supersampled scene
    /// cannot replace them: no SSAA selected, a capture running, the shaders missing, not the main viewport or not going to the
    /// swapchain, or the renderers could not be built.
    /// </summary>
    public static bool TryPrepare(CommandBuffer commandBuffer, int shaderSlot, int frameIndex, bool toSwapchain)
    {
        // Cleared first, so a slot that skips supersampling this frame is not resolved by TryFinal
        // from an old mark.
        Prepared.Remove(shaderSlot);

        if (_disabled || !SsaaAntiAliasing.IsSelected || SsaaResolution.CaptureActive || !ShadersAvailable())
            return false;

        // Only the main viewport, and only when it goes to the swapchain.
        var viewport = FxaaState.FindViewport(shaderSlot);
        if (viewport == null || !viewport.IsMain() || !toSwapchain)
            return false;

        var renderer = GetOrCreate(viewport, shaderSlot);
        if (renderer == null)
            return false;

        // Requested as Linear output, so RenderPreparePasses sets the resolve gamma to 0.
        renderer.RenderPreparePasses(commandBuffer, frameIndex, _compositeData(toSwapchain, CompositeOutput.Linear));
        Prepared.Add(shaderSlot);
        return true;
    }

    /// <summary>
    /// Resolves the supersampled scene to the window. Returns false when this slot was not supersampled this frame, so the
    /// caller runs the game's own pass.
    /// </summary>
    public static bool TryFinal(CommandBuffer commandBuffer, int shaderSlot, int frameIndex)
    {
        // Remove both tests for and clears the mark, so each prepare allows at most one resolve.
        if (!SsaaAntiAliasing.IsSelected || !Prepared.Remove(shaderSlot))
            return false;

        if (!Renderers.TryGetValue(shaderSlot, out var renderer))
            return false;

        renderer.RenderFinalBlit(commandBuffer, frameIndex, Program.GetRenderer().SwapchainExtent);
        return true;
    }

    /// <summary>
    /// Called before the other passes that draw over the whole window. While supersampled, their viewport is set to the window
    /// size until <see cref="EndOtherFinal"/> hands the previous value back.
    /// </summary>
    public static void BeginOtherFinal(int shaderSlot, bool toSwapchain)
    {
        // Only while an SSAA size is applied, the pass goes to the swapchain and no capture is
        // running.
        if (!SsaaResolution.Active || !toSwapchain || SsaaResolution.CaptureActive)
            return;

        // Only the main viewport.
        if (((IViewport)Program.MainViewport).ShaderSlot != shaderSlot)
            return;

        var window = Program.GetRenderer().SwapchainExtent;
        // The previous override, which may be null, is kept for EndOtherFinal.
        _savedViewportSize = Program.CompositeViewportSizeOverride;
        _viewportOverridden = true;
        Program.CompositeViewportSizeOverride = new int2(window.Width, window.Height);
    }

    public static void EndOtherFinal()
    {
        if (!_viewportOverridden)
            return;

        Program.CompositeViewportSizeOverride = _savedViewportSize;
        _viewportOverridden = false;
    }

    public static void DisposeAll()
    {
        foreach (var renderer in Renderers.Values)
            renderer.Dispose();
        // Prepared is cleared too, so TryFinal cannot look for a renderer that was just dropped.
        Renderers.Clear();
        Prepared.Clear();
    }

    private static SsaaRenderer? GetOrCreate(IViewport viewport, int shaderSlot)
    {
        var offscreenTarget = viewport.OffscreenTarget;
        var renderTargetSize = offscreenTarget.Extent;
        var hdr = Render.HdrOutput.Active;

        if (Renderers.TryGetValue(shaderSlot, out var existing))
        {
            // A different size or HDR state needs a new renderer.
            if (existing.Extent.Width == renderTargetSize.Width && existing.Extent.Height == renderTargetSize.Height && existing.Hdr == hdr)
                return existing;
            // A size or HDR change disposes the old renderer before a new one is built for the
            // slot.
            existing.Dispose();
            Renderers.Remove(shaderSlot);
        }

        try
        {
            EnsureShared();
            var renderer = Program.GetRenderer();
            var ssaaRenderer = new SsaaRenderer(renderer,
                $"SSAA Viewport {shaderSlot}", renderer.MaxFramesInFlight, offscreenTarget,
                Program.HdrPresent, hdr, _compositeShaders, _compositeRange, Program.PointClampedSampler, _resolveShaders);
            Renderers[shaderSlot] = ssaaRenderer;
            var window = renderer.SwapchainExtent;
            // Before the rebuild to the SSAA size, the offscreen target can still be window-sized.
            // The renderer is built anyway, and only the log line differs.
            var supersampled = renderTargetSize.Width > window.Width || renderTargetSize.Height > window.Height;
            SsaaResolution.Log(
                $"Resolve running: scene {renderTargetSize.Width} x {renderTargetSize.Height} -> window {window.Width} x {window.Height}" +
                (hdr ? " (HDR)" : "") +
                (supersampled
                    ? "."
                    : ", not supersampled yet (waiting for the rebuild to the SSAA size)."));
            return ssaaRenderer;
        }
        catch (Exception ex)
        {
            // Any exception, whether from reflection or GPU setup, turns SSAA off for the session.
            _disabled = true;
            SsaaResolution.Fail($"SSAA could not be set up: {ex.Message}.");
            return null;
        }
    }

    private static bool ShadersAvailable()
    {
        foreach (var id in ShaderIds)
            if (!ModLibrary.TryGet<ShaderReference>(id, out _))
            {
                // Later misses return false without calling Fail again.
                if (!_warnedMissing)
                {
                    _warnedMissing = true;
                    SsaaResolution.Fail($"Missing shader '{id}'.");
                }
                return false;
            }
        return true;
    }

    private static void EnsureShared()
    {
        if (_sharedReady)
            return;

        _compositeShaders = [ModLibrary.Get<ShaderReference>("ScreenspaceVert"), ModLibrary.Get<ShaderReference>("CompositeFrag")];
        _resolveShaders = [ModLibrary.Get<ShaderReference>("TaaVert"), ModLibrary.Get<ShaderReference>("SsaaResolveFrag")];
        // Read through reflection from the game's Program instance. Any exception here is caught
        // in GetOrCreate.
        _compositeRange = (VkPushConstantRange)(AccessTools.Field(typeof(Program), "_compositePushConstantRange")
            .GetValue(Program.Instance) ?? throw new InvalidOperationException("Program._compositePushConstantRange not found"));
        // Bound to Program.Instance as a delegate, so later calls skip the method lookup.
        _compositeData = AccessTools.MethodDelegate<Func<bool, CompositeOutput, CompositeData>>(
            AccessTools.Method(typeof(Program), "GetCompositeData", [typeof(bool), typeof(CompositeOutput)])
            ?? throw new InvalidOperationException("Program.GetCompositeData not found"), Program.Instance);

        // Set only after every lookup has succeeded.
        _sharedReady = true;
    }
}
