/*
 * Runs temporal anti-aliasing for the main viewport. Each frame it tonemaps the scene into an LDR
 * target and draws per-pixel motion vectors. One of several backends then resolves the frame: a
 * native evaluate call, the Fsr path, or a managed TaaResolver. A final pass copies that result
 * into the composite target, or combines it with a separately drawn orbit-line overlay. DlaaState
 * keeps one DlaaRenderer per shader slot and rebuilds it when the offscreen size changes; TryFinal
 * only draws a slot that a successful TryPrepare marked in the same frame. DlaaSupport judges GPU
 * compatibility once from nvidia-smi output, and FsrDeviceFeatures hooks device creation with a
 * Harmony prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Brutal;
using Brutal.Logging;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using HarmonyLib;
using KSA.Rendering;
using KSA.Rendering.PostProcessing;
using RenderCore;
using StarMap.API;

namespace KSA.Mods.NewAA;

public sealed partial class DlaaRenderer : IDisposable
{
    readonly Renderer _renderer;
    readonly string _name;
    readonly int _frameCount;
    readonly VkSampler _linearSampler;
    readonly ShaderReference[] _copyShaders;
    readonly ShaderReference[] _combineShaders;
    readonly IRenderPassInfo _finalPassInfo;
    readonly RenderTarget _sceneLdrTarget;
    readonly RenderTarget _motionTarget;
    readonly RenderImage _output;
    readonly RenderImage _depth;
    readonly VkImage _depthImage;
    readonly VkImageView _depthView;
    readonly ScreenspaceRenderer _sceneLdrComposite;
    readonly ScreenspaceRenderer _motionPass;
    readonly ScreenspaceRenderer _copyFromDlaa;
    readonly ScreenspaceRenderer _copyFromLdr;
    readonly ScreenspaceRenderer _bodyPass;
    readonly DlaaLineOverlay _overlay;
    readonly ScreenspaceRenderer _combineDlaa;
    readonly ScreenspaceRenderer _combineLdr;
    /// <summary>
    /// These three are not readonly because EvaluateTaa creates them on the first frame that uses
    /// the Taa backend, and DisposeTaa clears them again.
    /// </summary>
    TaaResolver _taa;
    ScreenspaceRenderer _copyFromTaa;
    ScreenspaceRenderer _combineTaa;
    /// <summary>
    /// Backend used by the latest RenderPreparePasses, so that RenderFinalBlit samples the output
    /// that backend actually wrote.
    /// </summary>
    TemporalBackend _frameBackend;
    readonly IViewport _viewport;
    readonly bool _isMain;
    /// <summary>
    /// Cleared at the start of each overlay step and set only when the overlay reports that it
    /// drew, which chooses a combine pass over a copy pass.
    /// </summary>
    bool _linesDrawn;
    /// <summary>
    /// Last TaaCamera.ResetFrameNumber seen; when the camera's value moves away from this, the
    /// temporal history is reset.
    /// </summary>
    int _resetSeen;
    /// <summary>
    /// When false, the final blit falls back to the un-antialiased LDR scene instead of any
    /// resolved output.
    /// </summary>
    bool _dlaaFrameOk;
    TemporalBackend _lastBackend;
    public VkExtent2D Extent { get; }
    public bool OverlayReady => _overlay != null;
    /// <summary>
    /// The int.MinValue sentinels make the first native create and evaluate results always differ,
    /// so they are logged once.
    /// </summary>
    int _lastCreateResult = int.MinValue;
    int _lastEvaluateResult = int.MinValue;
    long _lastFsrResult = long.MinValue;
    bool _firstFrame = true;

    /// <summary>
    /// Builds every target and pass for one fixed extent. GetOrCreate discards the whole instance
    /// and makes a new one when the viewport size changes.
    /// </summary>
    public DlaaRenderer(Renderer renderer, IViewport viewport, string name, int frameCount,
        RenderImage offscreenDepth, RenderTarget offscreenTarget, IRenderPassInfo finalPassInfo,
        ShaderReference[] compositeShaders, VkPushConstantRange compositeRange, VkSampler pointSampler,
        VkSampler linearSampler, ShaderReference[] motionShaders, ShaderReference[] bodyShaders,
        ShaderReference[] copyShaders, ShaderReference[] combineShaders)
    {
        _renderer = renderer;
        _name = name;
        _frameCount = frameCount;
        _linearSampler = linearSampler;
        _copyShaders = copyShaders;
        _combineShaders = combineShaders;
        _finalPassInfo = finalPassInfo;
        _viewport = viewport;
        // Only the main viewport gets per-body motion draws and the orbit-line overlay.
        _isMain = ViewportEx.IsMain(viewport);
        Extent = offscreenTarget.Extent;
        // The depth image belongs to the viewport and is only borrowed here; Dispose does not
        // release it.
        _depth = offscreenDepth;
        _depthImage = offscreenDepth.Image;
        _depthView = offscreenDepth.ImageView;
        // Scene LDR is RGBA8 and motion is two 16-bit float channels. These formats must match the
        // ones passed to the native evaluate call in EvaluateDlss.
        _sceneLdrTarget = AaPasses.CreateTarget(renderer, name + " Scene LDR", Extent, VkFormat.R8G8B8A8Unorm);
        _motionTarget = AaPasses.CreateTarget(renderer, name + " Motion", Extent, VkFormat.R16G16SFloat);
        _output = RenderImage.CreateColorStorage((IVulkanContext)renderer, name + " DLAA Output", Extent,
            VkFormat.R8G8B8A8Unorm, 1, 1, RenderImageViewMode.Default, default);

        // Tonemaps the viewport's offscreen colour into the LDR target with the point sampler and
        // the game's own composite push-constant range.
        _sceneLdrComposite = AaPasses.CreatePass(renderer, _sceneLdrTarget, compositeShaders, 1, frameCount,
            pointSampler, compositeRange, false);
        _sceneLdrComposite.AddImage(offscreenTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _sceneLdrComposite.Build();

        var motionRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Fragment,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<DlaaMotionData>()
        };
        // Reads depth in DepthStencilReadOnlyOptimal layout. DlaaState.TryPrepare issues the
        // matching barrier before this pass runs.
        _motionPass = AaPasses.CreatePass(renderer, _motionTarget, motionShaders, 1, frameCount, linearSampler,
            motionRange, true);
        _motionPass.AddImage(offscreenDepth.ImageView, VkImageLayout.DepthStencilReadOnlyOptimal);
        _motionPass.Build();

        // There are two copy passes into the final pass, one per source: this one reads the
        // resolved output, and the next one reads the plain LDR scene.
        _copyFromDlaa = AaPasses.CreatePass(renderer, finalPassInfo, copyShaders, 1, frameCount, linearSampler,
            AaPasses.PushRange(VkShaderStageFlags.Fragment), true);
        _copyFromDlaa.AddImage(_output.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _copyFromDlaa.Build();

        _copyFromLdr = AaPasses.CreatePass(renderer, finalPassInfo, copyShaders, 1, frameCount, linearSampler,
            AaPasses.PushRange(VkShaderStageFlags.Fragment), true);
        _copyFromLdr.AddImage(_sceneLdrTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _copyFromLdr.Build();

        var bodyRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Fragment,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<DlaaBodyData>()
        };
        // The body pass targets the same motion image as the camera motion pass.
        // RenderPreparePasses draws it after that pass, inside the same begin and end.
        _bodyPass = AaPasses.CreatePass(renderer, _motionTarget, bodyShaders, 1, frameCount, linearSampler,
            bodyRange, true);
        _bodyPass.AddImage(offscreenDepth.ImageView, VkImageLayout.DepthStencilReadOnlyOptimal);
        _bodyPass.Build();

        // The overlay is attempted only when the line pipeline could be built for the LDR colour
        // format and this depth format.
        if (_isMain && DlaaLinePipeline.EnsureBuilt(renderer, VkFormat.R8G8B8A8Unorm, offscreenDepth.Format))
        {
            try
            {
                _overlay = new DlaaLineOverlay(renderer, name, frameCount, Extent, compositeShaders, compositeRange,
                    pointSampler);
                _combineDlaa = CreateCombine(renderer, finalPassInfo, combineShaders, frameCount, linearSampler,
                    _output.ImageView);
                _combineLdr = CreateCombine(renderer, finalPassInfo, combineShaders, frameCount, linearSampler,
                    _sceneLdrTarget.ColorImage.ImageView);
            }
            catch (Exception e)
            {
                DefaultCategory.Log.Info(
                    "[DLAA] Orbit line overlay could not be created, orbit lines stay in the scene: " + e.Message,
                    "DlaaRenderer", "NewAA", 0);
                // On failure, whatever was built is released and all three fields are nulled, so
                // OverlayReady is false and the final blit only uses copy passes.
                _combineDlaa?.Dispose();
                _overlay?.Dispose();
                _overlay = null;
                _combineDlaa = null;
                _combineLdr = null;
            }
        }
    }

    /// <summary>
    /// Binds three images in a fixed order: base colour, overlay line colour, then overlay
    /// coverage. It needs _overlay to be non-null.
    /// </summary>
    ScreenspaceRenderer CreateCombine(Renderer renderer, IRenderPassInfo finalPassInfo,
        ShaderReference[] combineShaders, int frameCount, VkSampler sampler, VkImageView baseView)
    {
        var combine = AaPasses.CreatePass(renderer, finalPassInfo, combineShaders, 3, frameCount, sampler,
            AaPasses.PushRange(VkShaderStageFlags.Fragment), true);
        combine.AddImage(baseView, VkImageLayout.ShaderReadOnlyOptimal);
        combine.AddImage(_overlay.LineColorView, VkImageLayout.ShaderReadOnlyOptimal);
        combine.AddImage(_overlay.CoverageView, VkImageLayout.ShaderReadOnlyOptimal);
        combine.Build();
        return combine;
    }

    /// <summary>
    /// Records, in order: LDR composite, motion vectors, temporal resolve, then the deferred
    /// orbit-line overlay. It must run before RenderFinalBlit in the same frame, because it sets
    /// the flags that blit reads.
    /// </summary>
    public void RenderPreparePasses(CommandBuffer commandBuffer, int frameIndex, in CompositeData compositeData,
        float jitterX, float jitterY, TemporalBackend backend)
    {
        int width = Extent.Width;
        int height = Extent.Height;

        using (commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2LdrComposite))
        {
            AaPasses.BeginCleared(commandBuffer, _sceneLdrTarget);
            _sceneLdrComposite.Render<CompositeData>(commandBuffer, frameIndex, compositeData);
            AaPasses.EndSampled(commandBuffer, _sceneLdrTarget);

            // RtMetrics packs (1/w, 1/h, w, h); for 1920x1080 that is about (0.000521, 0.000926,
            // 1920, 1080). The w lane of CameraTranslation carries TotalCameraMotion.
            var motionData = new DlaaMotionData
            {
                PrevViewProjection = TaaCamera.PreviousViewProjection,
                InvViewProjection = TaaCamera.CurrentInverseViewProjection,
                RtMetrics = new float4(1f / width, 1f / height, width, height),
                CameraTranslation = new float4(TaaCamera.CameraTranslation.X, TaaCamera.CameraTranslation.Y,
                    TaaCamera.CameraTranslation.Z, TaaCamera.TotalCameraMotion)
            };
            AaPasses.BeginCleared(commandBuffer, _motionTarget);
            _motionPass.Render<DlaaMotionData>(commandBuffer, frameIndex, motionData);
            if (_isMain)
            {
                // Each captured body gets its own draw with its own push constants over the motion
                // target.
                foreach (DlaaBodyMotion body in DlaaBodies.Draws)
                {
                    var bodyData = new DlaaBodyData
                    {
                        PrevViewProjection = TaaCamera.PreviousViewProjection,
                        InvViewProjection = TaaCamera.CurrentInverseViewProjection,
                        Body = body
                    };
                    _bodyPass.Render<DlaaBodyData>(commandBuffer, frameIndex, bodyData);
                }
            }
            AaPasses.EndSampled(commandBuffer, _motionTarget);
        }

        using (commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit))
        {
            // History is reset on the first frame, after a camera reset, or when the backend
            // changes. For example, switching from Fsr to Taa sets backendChanged, so the new
            // backend starts without history.
            bool cameraReset = _resetSeen != TaaCamera.ResetFrameNumber;
            _resetSeen = TaaCamera.ResetFrameNumber;
            bool backendChanged = backend != _lastBackend;
            _lastBackend = backend;
            bool reset = _firstFrame || cameraReset || backendChanged;
            _frameBackend = backend;
            if (backend == TemporalBackend.Taa)
            {
                // The Taa path writes its own output image, so the storage and sampled barriers on
                // _output below apply only to the other backends.
                _dlaaFrameOk = EvaluateTaa(commandBuffer, frameIndex, jitterX, jitterY, reset);
            }
            else
            {
                // Moves _output to storage-write before the native evaluate and back to
                // sampled-read afterwards, so the copy or combine pass can sample it.
                CommandBufferEx.PipelineBarrier2(commandBuffer, (IRenderImage)_output,
                    ImageBarrierInfo.Presets.StorageWriteC, 0, false, true);
                VkCommandBuffer nativeCommandBuffer = commandBuffer.Handle;
                _dlaaFrameOk = backend == TemporalBackend.Fsr
                    ? EvaluateFsr(commandBuffer, nativeCommandBuffer, width, height, jitterX, jitterY, reset)
                    : EvaluateDlss(nativeCommandBuffer, width, height, jitterX, jitterY, reset);
                CommandBufferEx.PipelineBarrier2(commandBuffer, (IRenderImage)_output,
                    ImageBarrierInfo.Presets.SampledReadC, 0, false, true);
            }
            // Cleared even when evaluation failed, so later resets come only from camera or
            // backend changes.
            _firstFrame = false;
        }

        _linesDrawn = false;
        // Lines are drawn here only if this slot's lines were deferred. MarkDrawn runs after the
        // try, so it is called even when the draw throws.
        if (_overlay != null && DlaaLineDeferral.IsDeferred(_viewport.ShaderSlot))
        {
            using (commandBuffer.TagRegion(Profiler.GpuTag.OrbitLines))
            {
                try
                {
                    _linesDrawn = _overlay.Draw(commandBuffer, _viewport, frameIndex, in compositeData);
                }
                catch (Exception e)
                {
                    DefaultCategory.Log.Info("[DLAA] Orbit line overlay failed: " + e.Message,
                        "DlaaRenderer", "NewAA", 0);
                }
            }
            DlaaLineDeferral.MarkDrawn(_viewport.ShaderSlot);
        }
    }

    /// <summary>
    /// Creates, then evaluates, where 1 means success; evaluate is skipped and reported as -1 if
    /// create fails. For example, create 0 logs "create 0x0, evaluate 0xFFFFFFFF" and returns
    /// false.
    /// </summary>
    bool EvaluateDlss(VkCommandBuffer nativeCommandBuffer, int width, int height, float jitterX, float jitterY,
        bool reset)
    {
        int createResult = DlaaNative.NewAA_DlaaCreate(nativeCommandBuffer, (uint)width, (uint)height);
        int evaluateResult = createResult == 1
            ? DlaaNative.NewAA_DlaaEvaluate(nativeCommandBuffer,
                _sceneLdrTarget.ColorImage.Image, _sceneLdrTarget.ColorImage.ImageView, VkFormat.R8G8B8A8Unorm,
                _depthImage, _depthView, VkFormat.D32SFloat,
                _motionTarget.ColorImage.Image, _motionTarget.ColorImage.ImageView, VkFormat.R16G16SFloat,
                _output.Image, _output.ImageView, VkFormat.R8G8B8A8Unorm,
                (uint)width, (uint)height, jitterX, jitterY, width, height, reset ? 1 : 0)
            : -1;
        bool ok = createResult == 1 && evaluateResult == 1;
        // Logs only when the result pair changes, so a steady running or failing state writes one
        // line rather than one per frame.
        if (createResult != _lastCreateResult || evaluateResult != _lastEvaluateResult)
        {
            _lastCreateResult = createResult;
            _lastEvaluateResult = evaluateResult;
            string outcome = ok ? "DLAA running." : "falling back to no anti aliasing.";
            DefaultCategory.Log.Info("[DLAA] create 0x" + createResult.ToString("X") + ", evaluate 0x" +
                                     evaluateResult.ToString("X") + ", " + outcome,
                "DlaaRenderer", "NewAA", 0);
        }
        return ok;
    }

    /// <summary>
    /// Builds the resolver and its final passes lazily on first use. If setup throws, the partial
    /// objects are released, the Taa runtime is disabled with the reason, and false is returned, so
    /// this frame shows the LDR scene.
    /// </summary>
    bool EvaluateTaa(CommandBuffer commandBuffer, int frameIndex, float jitterX, float jitterY, bool reset)
    {
        if (_taa == null)
        {
            try
            {
                _taa = new TaaResolver(_renderer, _name, _frameCount, Extent, _linearSampler,
                    _sceneLdrTarget.ColorImage.ImageView, _motionTarget.ColorImage.ImageView, _depthView);
                _copyFromTaa = AaPasses.CreatePass(_renderer, _finalPassInfo, _copyShaders, 1, _frameCount,
                    _linearSampler, AaPasses.PushRange(VkShaderStageFlags.Fragment), true);
                _copyFromTaa.AddImage(_taa.OutputView, VkImageLayout.ShaderReadOnlyOptimal);
                _copyFromTaa.Build();
                // A combine pass for the Taa output only exists when the overlay exists, which
                // matches the _linesDrawn check in RenderFinalBlit.
                if (_overlay != null)
                {
                    _combineTaa = CreateCombine(_renderer, _finalPassInfo, _combineShaders, _frameCount,
                        _linearSampler, _taa.OutputView);
                }
                TaaRuntime.Log($"TAA running at {Extent.Width} x {Extent.Height}.");
            }
            catch (Exception e)
            {
                DisposeTaa();
                TaaRuntime.Disable("TAA could not be set up: " + e.Message + ".");
                return false;
            }
        }
        _taa.Resolve(commandBuffer, frameIndex, jitterX, jitterY, reset);
        return true;
    }

    /// <summary>
    /// Tolerates any of the three being null and resets them all, so the next Taa frame rebuilds
    /// from scratch.
    /// </summary>
    void DisposeTaa()
    {
        ((RenderTechnique)_combineTaa)?.Dispose();
        ((RenderTechnique)_copyFromTaa)?.Dispose();
        _taa?.Dispose();
        _combineTaa = null;
        _copyFromTaa = null;
        _taa = null;
    }

    /// <summary>
    /// Picks the source by order of checks: a failed resolve means LDR, a Taa frame means Taa
    /// output, and anything else means _output. Each source uses its combine pass when lines were
    /// drawn this frame and its copy pass otherwise.
    /// </summary>
    public void RenderFinalBlit(CommandBuffer commandBuffer, int frameIndex)
    {
        using (commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit))
        {
            ScreenspaceRenderer pass;
            if (!_dlaaFrameOk)
                pass = _linesDrawn ? _combineLdr : _copyFromLdr;
            else if (_frameBackend == TemporalBackend.Taa)
                pass = _linesDrawn ? _combineTaa : _copyFromTaa;
            else
                pass = _linesDrawn ? _combineDlaa : _copyFromDlaa;
            // Push data comes only from the fixed Extent, so a resized viewport needs a new
            // renderer.
            pass.Render<FxaaData>(commandBuffer, frameIndex, AaPasses.PushFor(Extent));
        }
    }

    /// <summary>
    /// Releases Taa objects first, then the overlay and combine passes, then the fixed passes and
    /// the images this instance created.
    /// </summary>
    public void Dispose()
    {
        DisposeTaa();
        ((RenderTechnique)_combineLdr)?.Dispose();
        ((RenderTechnique)_combineDlaa)?.Dispose();
        _overlay?.Dispose();
        ((RenderTechnique)_bodyPass).Dispose();
        ((RenderTechnique)_copyFromLdr).Dispose();
        ((RenderTechnique)_copyFromDlaa).Dispose();
        ((RenderTechnique)_motionPass).Dispose();
        ((RenderTechnique)_sceneLdrComposite).Dispose();
        _output.Dispose();
        _motionTarget.Dispose();
        _sceneLdrTarget.Dispose();
    }
}

/// <summary>
/// Static per-slot registry. Prepared records which slots passed TryPrepare this frame, and
/// TryFinal consumes that mark.
/// </summary>
internal static class DlaaState
{
    /// <summary>
    /// Shared across all renderers and built once by EnsureShared.
    /// </summary>
    static ShaderReference[] _compositeShaders;
    static VkPushConstantRange _compositeRange;
    static VkSampler _linearSampler;
    static bool _sharedReady;
    /// <summary>
    /// Makes sure the missing-shader message is logged at most once, even though ShadersAvailable
    /// runs every frame.
    /// </summary>
    static bool _warnedMissing;

    static readonly Dictionary<int, DlaaRenderer> Renderers = new();
    static readonly HashSet<int> Prepared = new();
    static readonly string[] ShaderIds =
    {
        "TaaVert", "DlaaMotionFrag", "DlaaBodyMotionFrag", "DlaaCopyFrag", "DlaaLineVert", "DlaaLineFrag",
        "DlaaLineCombineFrag"
    };

    /// <summary>
    /// The slot's prepared mark is removed first, so any early return leaves the slot unprepared
    /// and TryFinal then declines it.
    /// </summary>
    public static bool TryPrepare(CommandBuffer commandBuffer, int shaderSlot, int frameIndex)
    {
        Prepared.Remove(shaderSlot);
        TemporalBackend backend = TemporalAa.Selected;
        if (backend == TemporalBackend.None || !ShadersAvailable())
            return false;

        Renderer renderer = Program.GetRenderer();
        // Any backend other than Fsr and Taa falls to the default arm, which uses DlaaRuntime
        // initialisation.
        bool ready = backend switch
        {
            TemporalBackend.Fsr => FsrRuntime.EnsureInitialized(renderer),
            TemporalBackend.Taa => TaaRuntime.IsReady,
            _ => DlaaRuntime.EnsureInitialized(renderer)
        };
        if (!ready)
            return false;

        IViewport viewport = FxaaState.FindViewport(shaderSlot);
        // A depth image is required, because the motion passes and the native evaluate both sample
        // it.
        if (viewport is null || viewport.OffscreenTarget.DepthImage is null)
            return false;
        if (!ViewportEx.IsMain(viewport))
            return false;

        DlaaRenderer dlaa = GetOrCreate(renderer, viewport, shaderSlot);
        if (dlaa == null)
            return false;

        if (ViewportEx.IsMain(viewport))
        {
            // A reset is reported to body capture only on the exact frame the camera reset
            // happened.
            bool reset = TaaCamera.ResetFrameNumber == TaaCamera.FrameNumber;
            DlaaBodies.Capture(TaaCamera.FrameNumber, Program.GetMainCamera(), reset, TaaCamera.CameraTranslation);
        }

        // Makes the depth image sampleable before the motion and body passes read it.
        CommandBufferEx.PipelineBarrier2(commandBuffer, (IRenderImage)viewport.OffscreenTarget.DepthImage,
            ImageBarrierInfo.Presets.DepthSampledReadC, 0, false, true);
        CompositeData compositeData = Program.TonemapData;
        dlaa.RenderPreparePasses(commandBuffer, frameIndex, in compositeData, TaaCamera.JitterPixelsX,
            TaaCamera.JitterPixelsY, backend);
        Prepared.Add(shaderSlot);
        return true;
    }

    /// <summary>
    /// True only when temporal AA is ready and this slot's renderer has a working overlay.
    /// </summary>
    public static bool CanDrawLines(int shaderSlot)
    {
        return TemporalAa.IsReady && Renderers.TryGetValue(shaderSlot, out var dlaa) && dlaa.OverlayReady;
    }

    public static bool TryFinal(CommandBuffer commandBuffer, int shaderSlot, int frameIndex)
    {
        // Prepared.Remove both checks and consumes the mark, so each successful prepare allows
        // exactly one final blit.
        if (!TemporalAa.IsSelected || !Prepared.Remove(shaderSlot) ||
            !Renderers.TryGetValue(shaderSlot, out var dlaa))
            return false;
        dlaa.RenderFinalBlit(commandBuffer, frameIndex);
        return true;
    }

    /// <summary>
    /// Reuses the slot's renderer only if width and height match. For example, going from 1920x1080
    /// to 2560x1440 disposes the old renderer and builds a new one.
    /// </summary>
    static DlaaRenderer GetOrCreate(Renderer renderer, IViewport viewport, int shaderSlot)
    {
        VkExtent2D extent = viewport.OffscreenTarget.Extent;
        if (Renderers.TryGetValue(shaderSlot, out var existing))
        {
            if (existing.Extent.Width == extent.Width && existing.Extent.Height == extent.Height)
                return existing;
            existing.Dispose();
            Renderers.Remove(shaderSlot);
        }

        EnsureShared();
        // One set of per-frame resources per frame in flight. The slot number is folded into
        // resource names, such as "DLAA Viewport 0".
        var created = new DlaaRenderer(renderer, viewport, "DLAA Viewport " + shaderSlot,
            renderer.MaxFramesInFlight, viewport.OffscreenTarget.DepthImage, viewport.OffscreenTarget,
            viewport.CompositeTarget, _compositeShaders, _compositeRange, Program.PointClampedSampler,
            _linearSampler,
            new[] { ModLibrary.Get<ShaderReference>("TaaVert"), ModLibrary.Get<ShaderReference>("DlaaMotionFrag") },
            new[] { ModLibrary.Get<ShaderReference>("TaaVert"), ModLibrary.Get<ShaderReference>("DlaaBodyMotionFrag") },
            new[] { ModLibrary.Get<ShaderReference>("TaaVert"), ModLibrary.Get<ShaderReference>("DlaaCopyFrag") },
            new[] { ModLibrary.Get<ShaderReference>("TaaVert"), ModLibrary.Get<ShaderReference>("DlaaLineCombineFrag") });
        Renderers[shaderSlot] = created;
        return created;
    }

    /// <summary>
    /// Returns false at the first shader id that cannot be found; later shader ids are not checked.
    /// </summary>
    static bool ShadersAvailable()
    {
        foreach (string id in ShaderIds)
        {
            if (!ModLibrary.TryGet<ShaderReference>(id, out _))
            {
                if (!_warnedMissing)
                {
                    _warnedMissing = true;
                    DefaultCategory.Log.Info("[DLAA] Missing shader '" + id + "'. Using no anti aliasing.",
                        "DlaaState", "NewAA", 0);
                }
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Runs once. It must run before the first renderer is built, because the constructor needs the
    /// composite shaders, range and linear sampler.
    /// </summary>
    static void EnsureShared()
    {
        if (_sharedReady)
            return;
        _compositeShaders = new[]
        {
            ModLibrary.Get<ShaderReference>("ScreenspaceVert"), ModLibrary.Get<ShaderReference>("CompositeFrag")
        };
        // Reads the game's private composite push-constant range through reflection. A missing
        // field yields null and becomes an InvalidOperationException.
        _compositeRange = (VkPushConstantRange)(AccessTools.Field(typeof(Program), "_compositePushConstantRange")
                                                    ?.GetValue(Program.Instance)
                                                ?? throw new InvalidOperationException(
                                                    "Program._compositePushConstantRange not found"));
        DeviceEx device = ((KSADeviceContextEx)Program.GetRenderer()).Device;
        VkSamplerCreateInfo samplerInfo = Brutal.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearClamped;
        _linearSampler = VkDeviceExtensions.CreateSampler(device, ref samplerInfo, null);
        _sharedReady = true;
    }
}

public static class DlaaAntiAliasing
{
    /// <summary>
    /// Value 8 is cast into the game's anti-aliasing enum so that DLAA can be stored and compared
    /// as a setting.
    /// </summary>
    public const int EnumValue = 8;
    public const string Label = "DLAA";

    public static bool IsSelected => GameSettings.Current.AntiAliasingMethod == Method;

    public static readonly GameSettings.AntiAliasing Method = (GameSettings.AntiAliasing)EnumValue;
}

/// <summary>
/// Checks GPU compatibility once per process and caches the result. Every public member triggers
/// the check lazily.
/// </summary>
public static class DlaaSupport
{
    /// <summary>
    /// A GPU needs at least this compute capability and must have "RTX" in its name.
    /// </summary>
    const double MinimumComputeCapability = 7.5;
    const string LogMember = "DlaaSupport";
    const string LogFile = "NewAA";
    static bool _evaluated;
    static bool _compatible;
    static bool _reported;
    static string _gpuName = string.Empty;
    static string _detail = string.Empty;

    public static bool IsCompatible
    {
        get
        {
            Evaluate();
            return _compatible;
        }
    }

    public static string GpuName
    {
        get
        {
            Evaluate();
            return _gpuName;
        }
    }

    /// <summary>
    /// Logs only when incompatible, and at most once whatever the outcome.
    /// </summary>
    public static void ReportOnce()
    {
        if (_reported)
            return;
        _reported = true;
        Evaluate();
        if (!_compatible)
        {
            DefaultCategory.Log.Info("GPU incompatible with DLAA using no anti aliasing", LogMember, LogFile, 0);
            DefaultCategory.Log.Info("DLAA check: " + _detail, LogMember, LogFile, 0);
        }
    }

    /// <summary>
    /// _evaluated is set before anything can fail, so a failed query is not retried. Every early
    /// return leaves _compatible false.
    /// </summary>
    static void Evaluate()
    {
        if (_evaluated)
            return;
        _evaluated = true;

        string line;
        try
        {
            // Asks for one line per GPU in the form "name, compute_cap", without a header row.
            var startInfo = new ProcessStartInfo("nvidia-smi", "--query-gpu=name,compute_cap --format=csv,noheader")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo) ??
                                throw new InvalidOperationException("could not start nvidia-smi");
            string output = process.StandardOutput.ReadToEnd();
            // Waits up to 5000 ms for the process to exit, after the output has already been read
            // to the end.
            process.WaitForExit(5000);
            line = FirstNonEmptyLine(output);
        }
        catch (Exception e)
        {
            _detail = "nvidia-smi not available (" + e.Message + ")";
            return;
        }

        // Splitting at the last comma keeps any comma inside the name. For example, "Example GPU
        // RTX, 8.6" gives the name "Example GPU RTX" and capability 8.6.
        int comma = line.LastIndexOf(',');
        if (comma < 0)
        {
            _detail = "unexpected nvidia-smi output: '" + line + "'";
            return;
        }

        _gpuName = line.Substring(0, comma).Trim();
        string capabilityText = line.Substring(comma + 1).Trim();
        // Invariant culture makes "8.6" parse the same in locales that use a comma as the decimal
        // separator.
        if (!double.TryParse(capabilityText, NumberStyles.Float, CultureInfo.InvariantCulture, out double capability))
        {
            _detail = _gpuName + ", could not read compute capability '" + capabilityText + "'";
            return;
        }

        // The "RTX" match is case-sensitive. With capability 7.0 the check fails even for an RTX
        // name, since 7.0 < 7.5.
        bool isRtx = _gpuName.Contains("RTX");
        _compatible = isRtx && capability >= MinimumComputeCapability;
        _detail = _gpuName + ", compute capability " + capabilityText + (isRtx ? string.Empty : ", not an RTX GPU");
    }

    /// <summary>
    /// Only the first GPU line is used. Trim also removes any trailing carriage return left by
    /// splitting on '\n'.
    /// </summary>
    static string FirstNonEmptyLine(string text)
    {
        foreach (string raw in text.Split('\n'))
        {
            string trimmed = raw.Trim();
            if (trimmed.Length > 0)
                return trimmed;
        }
        return string.Empty;
    }
}

internal static partial class FsrDeviceFeatures
{
    /// <summary>
    /// Harmony id under which the device-creation prefix is registered.
    /// </summary>
    const string HarmonyId = "ksa.mod.newaa.fsrdevice";
    const int Vulkan11Features = 49;
    const int Vulkan12Features = 51;

    /// <summary>
    /// Does nothing when no Fsr runtime exists for this system. Otherwise it finds the CreateDevice
    /// overload by its exact parameter types and attaches the AddFeatures method of this class as a
    /// prefix. Every failure is written to standard error, and device creation is left unpatched.
    /// </summary>
    public static void Apply()
    {
        if (!FsrAntiAliasing.RuntimeExistsForThisSystem)
            return;
        try
        {
            MethodBase createDevice = AccessTools.Method(typeof(PhysicalDeviceExtensions), "CreateDevice",
                new[]
                {
                    typeof(PhysicalDevice), typeof(VkPhysicalDeviceFeatures2).MakeByRefType(),
                    typeof(ReadOnlySpan<VkDeviceQueueCreateInfo>), typeof(HashSet<string>)
                });
            if (createDevice == null)
            {
                Console.Error.WriteLine(
                    "[FSR] Core.PhysicalDeviceExtensions.CreateDevice not found. FSR may use features the device lacks.");
                return;
            }
            new Harmony(HarmonyId).Patch(createDevice,
                prefix: new HarmonyMethod(typeof(FsrDeviceFeatures), "AddFeatures"));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[FSR] Could not patch device creation: " + e.Message);
        }
    }

    /// <summary>
    /// Empty extension list, used by entries that name no extension.
    /// </summary>
    static readonly string[] CoreVulkan = Array.Empty<string>();

    /// <summary>
    /// Each entry gives a structure type code, the extension names it can come from, a CoveredBy
    /// value (0 when extensions are listed, otherwise one of the two constants above), and the
    /// feature member names.
    /// </summary>
    static readonly FeatureStruct[] Wanted =
    {
        new(1000201000, new[] { "VK_KHR_compute_shader_derivatives", "VK_NV_compute_shader_derivatives" }, 0,
            "computeDerivativeGroupQuads", "computeDerivativeGroupLinear"),
        new(1000082000, CoreVulkan, Vulkan12Features, "shaderFloat16", "shaderInt8"),
        new(1000083000, CoreVulkan, Vulkan11Features, "storageBuffer16BitAccess",
            "uniformAndStorageBuffer16BitAccess", "storagePushConstant16", "storageInputOutput16"),
        new(1000177000, CoreVulkan, Vulkan12Features, "storageBuffer8BitAccess",
            "uniformAndStorageBuffer8BitAccess", "storagePushConstant8"),
        new(1000211000, CoreVulkan, Vulkan12Features, "vulkanMemoryModel", "vulkanMemoryModelDeviceScope",
            "vulkanMemoryModelAvailabilityVisibilityChains"),
        new(1000506000, new[] { "VK_KHR_cooperative_matrix" }, 0, "cooperativeMatrix",
            "cooperativeMatrixRobustBufferAccess"),
        new(1000567000, new[] { "VK_EXT_shader_float8" }, 0, "shaderFloat8", "shaderFloat8CooperativeMatrix")
    };

    /// <summary>
    /// The params array lets each Wanted entry list its member names inline.
    /// </summary>
    readonly struct FeatureStruct
    {
        public readonly int SType;
        public readonly string[] Extensions;
        public readonly int CoveredBy;
        public readonly string[] Members;

        public FeatureStruct(int sType, string[] extensions, int coveredBy, params string[] members)
        {
            SType = sType;
            Extensions = extensions;
            CoveredBy = coveredBy;
            Members = members;
        }
    }

    /// <summary>
    /// Mirrors the sType and pNext pair at the start of Vulkan structures, so a chain of them can
    /// be walked through Next.
    /// </summary>
    struct BaseStructure
    {
        public int SType;
        public unsafe BaseStructure* Next;
    }

    /// <summary>
    /// sType and pNext followed by four 32-bit member slots. No Wanted entry names more than four
    /// members.
    /// </summary>
    struct GenericFeatures
    {
        public int SType;
        public unsafe void* Next;
        public uint Member0;
        public uint Member1;
        public uint Member2;
        public uint Member3;
    }
}
