/*
 * Renders temporal anti-aliasing for one viewport. The constructor allocates the intermediate
 * targets: the LDR scene without stars, motion vectors, the backend output and the star delta. It
 * also builds the screenspace passes that read these targets, and builds the orbit-line and star
 * overlays only for main viewports. Each frame RenderPreparePasses must run before
 * RenderFinalBlit. It writes scene and motion, resolves through DLAA, FSR or TAA, records in
 * _dlaaFrameOk whether that worked, and fills the star delta and line overlay. RenderFinalBlit
 * then picks one of six copy or combine passes from that state. FSR and TAA resources are created
 * on their first frame and released in Dispose.
 */
using Brutal.Logging;
using Brutal.Logging.Internal;
using Brutal.Memory;
using Brutal.VulkanApi;
using HarmonyLib;
using KSA.Rendering;
using KSA.Rendering.PostProcessing;
using RenderCore;

namespace KSA.Mods.NewAA;

public sealed class DlaaRenderer : System.IDisposable
{
  private readonly Core.Renderer _renderer;
  private readonly RenderTarget _sceneLdrTarget;
  private readonly RenderTarget _motionTarget;
  private readonly RenderImage _output;
  private readonly RenderImage _depth;
  private readonly VkImage _depthImage;
  private readonly VkImageView _depthView;
  private readonly ScreenspaceRenderer _sceneLdrComposite;
  private readonly ScreenspaceRenderer _motionPass;
  private readonly ScreenspaceRenderer _copyFromDlaa;
  private readonly ScreenspaceRenderer _copyFromLdr;
  private readonly string _name;
  private readonly int _frameCount;
  private readonly VkSampler _linearSampler;
  private readonly ShaderReference[] _copyShaders;
  private readonly ShaderReference[] _combineShaders;
  private readonly IRenderPassInfo _finalPassInfo;
  private readonly ScreenspaceRenderer _bodyPass;
  /// <summary>
  /// _overlay and both combine passes below are set or nulled together, so a non-null _overlay
  /// means _combineDlaa and _combineLdr were built as well.
  /// </summary>
  private readonly DlaaLineOverlay? _overlay;
  private readonly ScreenspaceRenderer? _combineDlaa;
  private readonly ScreenspaceRenderer? _combineLdr;
  /// <summary>
  /// Every copy and combine pass samples this target, so it must always hold either this frame's
  /// stars or zeros.
  /// </summary>
  private readonly RenderTarget _starDelta;
  /// <summary>
  /// True while _starDelta is known to hold a cleared image, so the clear in RenderPreparePasses
  /// runs once per stretch of frames without stars instead of every frame.
  /// </summary>
  private bool _starDeltaZero;

  private readonly DlaaStarOverlay? _stars;
  /// <summary>
  /// These stay null until the first frame that selects TAA or FSR, and are released by DisposeTaa
  /// or DisposeFsrDepth.
  /// </summary>
  private TaaResolver? _taa;
  private ScreenspaceRenderer? _copyFromTaa;
  private ScreenspaceRenderer? _combineTaa;
  private RenderTarget? _fsrDepth;
  private ScreenspaceRenderer? _fsrDepthPass;
  /// <summary>
  /// The backend used by the latest RenderPreparePasses, read by RenderFinalBlit to choose between
  /// the TAA passes and the DLAA/FSR passes.
  /// </summary>
  private TemporalBackend _frameBackend;
  private readonly IViewport _viewport;
  private readonly bool _isMain;
  /// <summary>
  /// Start value for change-detected logging; a failed create forces evaluate to -1, so the pair
  /// (int.MinValue, int.MinValue) cannot occur and the first DLSS result is always logged.
  /// </summary>
  private int _lastCreateResult = int.MinValue;
  private int _lastEvaluateResult = int.MinValue;
  /// <summary>
  /// Packed FSR results are either a non-negative dispatch code or have all low 32 bits set, so
  /// long.MinValue is never produced and the first result is always logged.
  /// </summary>
  private long _lastFsrResult = long.MinValue;
  /// <summary>
  /// Set in RenderPreparePasses and read in RenderFinalBlit; it can become true only when _overlay
  /// exists, which is what makes the combine pass chosen there non-null.
  /// </summary>
  private bool _linesDrawn;
  /// <summary>
  /// Last seen TaaCamera.ResetFrameNumber; any change between frames requests a history reset.
  /// </summary>
  private int _resetSeen;
  /// <summary>
  /// Whether the chosen backend produced output this frame; false sends RenderFinalBlit to the LDR
  /// scene.
  /// </summary>
  private bool _dlaaFrameOk;
  private TemporalBackend _lastBackend;
  private bool _firstFrame = true;

  public VkExtent2D Extent { get; }
  public bool OverlayReady => _overlay != null;

  public bool StarsReady => _stars != null;

  public DlaaRenderer(
    Core.Renderer renderer,
    IViewport viewport,
    string name,
    int frameCount,
    RenderImage offscreenDepth,
    RenderTarget offscreenTarget,
    IRenderPassInfo finalPassInfo,
    ShaderReference[] compositeShaders,
    VkPushConstantRange compositeRange,
    VkSampler pointSampler,
    VkSampler linearSampler,
    ShaderReference[] motionShaders,
    ShaderReference[] bodyShaders,
    ShaderReference[] copyShaders,
    ShaderReference[] combineShaders)
  {
    _renderer = renderer;
    _name = name;
    _frameCount = frameCount;
    _linearSampler = linearSampler;
    _copyShaders = copyShaders;
    _combineShaders = combineShaders;
    _finalPassInfo = finalPassInfo;
    _viewport = viewport;
    // _isMain gates the body motion, orbit line and star work further down.
    _isMain = ViewportEx.IsMain(viewport);
    Extent = offscreenTarget.Extent;
    _depth = offscreenDepth;
    _depthImage = offscreenDepth.Image;
    _depthView = offscreenDepth.ImageView;
    // All targets share the offscreen extent, and the backends get the same width and height for
    // input and output, so the resolve runs at native resolution.
    _sceneLdrTarget = AaPasses.CreateTarget(renderer, name + " Scene LDR", Extent, VkFormat.R8G8B8A8Unorm);
    _motionTarget = AaPasses.CreateTarget(renderer, name + " Motion", Extent, VkFormat.R16G16Sfloat);
    _output = RenderImage.CreateColorStorage(renderer, name + " DLAA Output", Extent, VkFormat.R8G8B8A8Unorm);
    _starDelta = AaPasses.CreateTarget(renderer, name + " Star Delta", Extent, VkFormat.R16G16B16A16Sfloat);

    // Pass 0: the LDR frame without the stars. Star deltas are blended in by the final copy.
    _sceneLdrComposite = AaPasses.CreatePass(renderer, _sceneLdrTarget, compositeShaders, 1, frameCount, pointSampler, compositeRange, false);
    _sceneLdrComposite.AddImage(offscreenTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
    _sceneLdrComposite.Build();

    // Pass 1: dense per-pixel motion vectors from camera reprojection.
    var motionRange = new VkPushConstantRange
    {
      StageFlags = VkShaderStageFlags.Fragment,
      Offset = (Brutal.ByteSize32) Brutal.ByteSize.Zero,
      Size = (Brutal.ByteSize32) Brutal.ByteSize.Of<DlaaMotionData>()
    };
    _motionPass = AaPasses.CreatePass(renderer, _motionTarget, motionShaders, 1, frameCount, linearSampler, motionRange, true);
    _motionPass.AddImage(offscreenDepth.ImageView, VkImageLayout.DepthStencilReadOnlyOptimal);
    _motionPass.Build();

    // Pass 2: copy the temporal output into the final pass and blend the star deltas.
    var copyRange = AaPasses.PushRange(VkShaderStageFlags.Fragment);
    // Both copy passes bind the star delta as their second image, so stars are added after the
    // resolve in every path.
    _copyFromDlaa = AaPasses.CreatePass(renderer, finalPassInfo, copyShaders, 2, frameCount, linearSampler, copyRange, true);
    _copyFromDlaa.AddImage(_output.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
    _copyFromDlaa.AddImage(_starDelta.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
    _copyFromDlaa.Build();
    // Kept for frames when the temporal output is unavailable.
    _copyFromLdr = AaPasses.CreatePass(renderer, finalPassInfo, copyShaders, 2, frameCount, linearSampler, copyRange, true);
    _copyFromLdr.AddImage(_sceneLdrTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
    _copyFromLdr.AddImage(_starDelta.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
    _copyFromLdr.Build();
    // Pass 3: per-body motion, drawn over the camera motion.
    var bodyRange = new VkPushConstantRange
    {
      StageFlags = VkShaderStageFlags.Fragment,
      Offset = (Brutal.ByteSize32) Brutal.ByteSize.Zero,
      Size = (Brutal.ByteSize32) Brutal.ByteSize.Of<DlaaBodyData>()
    };
    // Writes into the same motion target as _motionPass; RenderPreparePasses draws it after the
    // dense pass, so body motion replaces camera motion where bodies cover pixels.
    _bodyPass = AaPasses.CreatePass(renderer, _motionTarget, bodyShaders, 1, frameCount, linearSampler, bodyRange, true);
    _bodyPass.AddImage(offscreenDepth.ImageView, VkImageLayout.DepthStencilReadOnlyOptimal);
    _bodyPass.Build();
    // Orbit lines onto the clean temporal result. Only main camera views, and only if our line
    // pipeline could be built.
    if (_isMain && DlaaLinePipeline.EnsureBuilt(renderer, VkFormat.R8G8B8A8Unorm, offscreenDepth.Format))
    {
      try
      {
        _overlay = new DlaaLineOverlay(renderer, name, frameCount, Extent, compositeShaders, compositeRange, pointSampler);
        // CreateCombine reads _overlay, so the overlay must be assigned before these two calls.
        _combineDlaa = CreateCombine(renderer, finalPassInfo, combineShaders, frameCount, linearSampler, _output.ImageView);
        _combineLdr = CreateCombine(renderer, finalPassInfo, combineShaders, frameCount, linearSampler, _sceneLdrTarget.ColorImage.ImageView);
      }
      catch (System.Exception ex)
      {
        DefaultCategory.Log.Info((LogString<Information>) ("[DLAA] Orbit line overlay could not be created, orbit lines stay in the scene: " + ex.Message));
        // Whatever was built is disposed; nulling all three keeps OverlayReady false and stops
        // RenderFinalBlit from ever choosing a combine pass.
        _combineDlaa?.Dispose();
        _overlay?.Dispose();
        _overlay = null;
        _combineDlaa = null;
        _combineLdr = null;
      }
    }
    // The star overlay, main camera views only.
    if (_isMain && DlaaStarPipeline.EnsureBuilt(renderer, offscreenDepth.Format))
    {
      DlaaCelestialPipeline.EnsureBuilt(renderer, offscreenDepth.Format);
      try
      {
        // The star overlay reads the offscreen scene color and writes into _starDelta, which the
        // copy passes already sample.
        _stars = new DlaaStarOverlay(renderer, name, frameCount, Extent, offscreenTarget.ColorImage.ImageView, _starDelta, compositeShaders, compositeRange, pointSampler);
      }
      catch (System.Exception ex)
      {
        DefaultCategory.Log.Info((LogString<Information>) ("[DLAA/FSR/TAA] Star overlay could not be created, stars stay in the scene: " + ex.Message));
        _stars = null;
      }
    }
  }

  /// <summary>
  /// Builds a final-pass combine that reads four images in a fixed order: base color, the overlay's
  /// line color and coverage, then the star delta. Requires _overlay to be non-null.
  /// </summary>
  private ScreenspaceRenderer CreateCombine(
    Core.Renderer renderer,
    IRenderPassInfo finalPassInfo,
    ShaderReference[] combineShaders,
    int frameCount,
    VkSampler sampler,
    VkImageView baseView)
  {
    var range = AaPasses.PushRange(VkShaderStageFlags.Fragment);
    var pass = AaPasses.CreatePass(renderer, finalPassInfo, combineShaders, 4, frameCount, sampler, range, true);
    pass.AddImage(baseView, VkImageLayout.ShaderReadOnlyOptimal);
    pass.AddImage(_overlay!.LineColorView, VkImageLayout.ShaderReadOnlyOptimal);
    pass.AddImage(_overlay.CoverageView, VkImageLayout.ShaderReadOnlyOptimal);
    pass.AddImage(_starDelta.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
    pass.Build();
    return pass;
  }

  // Prepares this viewport's frame: scene LDR, motion, the selected temporal backend, then stars and orbit lines.
  public void RenderPreparePasses(CommandBuffer commandBuffer, int frameIndex, in CompositeData compositeData, float jitterX, float jitterY, TemporalBackend backend)
  {
    int width = Extent.Width;
    int height = Extent.Height;

    // Pass 0: compose the LDR frame without the star delta stage, then the dense per-pixel motion.
    using (var region = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2LdrComposite))
    {
      AaPasses.BeginCleared(commandBuffer, _sceneLdrTarget);
      _sceneLdrComposite.Render(commandBuffer, frameIndex, compositeData);
      AaPasses.EndSampled(commandBuffer, _sceneLdrTarget);

      // RtMetrics packs reciprocal and full size; for 1920 x 1080 it is (1/1920, 1/1080, 1920,
      // 1080). The w of CameraTranslation carries the total camera motion.
      var motion = new DlaaMotionData
      {
        PrevViewProjection = TaaCamera.PreviousViewProjection,
        InvViewProjection = TaaCamera.CurrentInverseViewProjection,
        RtMetrics = new float4(1f / width, 1f / height, width, height),
        CameraTranslation = new float4(TaaCamera.CameraTranslation.X, TaaCamera.CameraTranslation.Y, TaaCamera.CameraTranslation.Z, TaaCamera.TotalCameraMotion)
      };
      AaPasses.BeginCleared(commandBuffer, _motionTarget);
      // The dense pass covers every pixel from depth and the previous and inverse current camera
      // matrices, which gives the motion of a static scene.
      _motionPass.Render(commandBuffer, frameIndex, motion);
      // The main-camera body passes overwrite the affected pixels with the body's own motion.
      if (_isMain)
      {
        // One draw per captured body, each pushing the same camera matrices with that body's data.
        foreach (var draw in DlaaBodies.Draws)
        {
          var data = new DlaaBodyData
          {
            PrevViewProjection = TaaCamera.PreviousViewProjection,
            InvViewProjection = TaaCamera.CurrentInverseViewProjection,
            Body = draw
          };
          _bodyPass.Render(commandBuffer, frameIndex, data);
        }
      }
      // Moves motion to a sampled layout before any backend reads it.
      AaPasses.EndSampled(commandBuffer, _motionTarget);
    }

    // The selected backend resolves the frame. History is reset on the first frame, on a camera reset
    // and when the backend changes.
    using (var region = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit))
    {
      // A reset happens when ResetFrameNumber moved since the previous call, when the backend
      // differs from last frame's, or on the first frame; switching DLAA to TAA, for example,
      // starts TAA with fresh history.
      bool resetRequested = _resetSeen != TaaCamera.ResetFrameNumber;
      _resetSeen = TaaCamera.ResetFrameNumber;
      bool backendChanged = backend != _lastBackend;
      _lastBackend = backend;
      bool reset = _firstFrame || resetRequested || backendChanged;
      _frameBackend = backend;
      if (backend == TemporalBackend.Taa)
      {
        _dlaaFrameOk = EvaluateTaa(commandBuffer, frameIndex, jitterX, jitterY, reset);
      }
      else
      {
        // The native DLAA and FSR paths write _output as a storage image, so it is moved to
        // storage-write first; the TAA branch skips this because TAA writes its own target.
        commandBuffer.PipelineBarrier2(_output, ImageBarrierInfo.Presets.StorageWriteC);
        var nativeCommandBuffer = commandBuffer.Handle;
        // Any backend other than FSR on this branch goes through the DLSS entry points.
        _dlaaFrameOk = backend == TemporalBackend.Fsr
          ? EvaluateFsr(commandBuffer, frameIndex, nativeCommandBuffer, width, height, jitterX, jitterY, reset)
          : EvaluateDlss(nativeCommandBuffer, width, height, jitterX, jitterY, reset);
        // The color result is sampled by the orbit-line composite and the final blit.
        commandBuffer.PipelineBarrier2(_output, ImageBarrierInfo.Presets.SampledReadC);
      }
      // Cleared after the first resolve attempt, whether or not it succeeded.
      _firstFrame = false;
    }

    // Star colors for the main camera viewport, written into the star delta target.
    bool starDrawn = false;
    // Stars are drawn here only when this slot's star drawing was deferred to this path; MarkDrawn
    // runs even if Draw threw.
    if (_stars != null && DlaaStarDeferral.IsDeferred(_viewport.ShaderSlot))
    {
      using (var region = commandBuffer.TagRegion(Profiler.GpuTag.Stars))
      {
        try
        {
          starDrawn = _stars.Draw(commandBuffer, _viewport, frameIndex, compositeData, _starDelta);
        }
        catch (System.Exception ex)
        {
          DefaultCategory.Log.Info((LogString<Information>) ("[DLAA/FSR/TAA] Star overlay failed: " + ex.Message));
        }
      }
      DlaaStarDeferral.MarkDrawn(_viewport.ShaderSlot);
    }
    // Example: stars drawn on frame 1 and skipped on frames 2 and 3. Frame 2 clears the delta and
    // sets the flag, and frame 3 does nothing.
    if (starDrawn)
    {
      _starDeltaZero = false;
    }
    else if (!_starDeltaZero)
    {
      // Clear the delta once so a skipped draw does not leave the previous frame's stars visible.
      AaPasses.BeginCleared(commandBuffer, _starDelta);
      AaPasses.EndSampled(commandBuffer, _starDelta);
      _starDeltaZero = true;
    }

    // Reset every frame so a skipped or failed overlay draw falls back to the plain copy pass.
    _linesDrawn = false;
    if (_overlay != null && DlaaLineDeferral.IsDeferred(_viewport.ShaderSlot))
    {
      using (var region = commandBuffer.TagRegion(Profiler.GpuTag.OrbitLines))
      {
        try
        {
          // An exception leaves _linesDrawn false, so the final blit uses a pass without lines.
          _linesDrawn = _overlay.Draw(commandBuffer, _viewport, frameIndex, compositeData);
        }
        catch (System.Exception ex)
        {
          DefaultCategory.Log.Info((LogString<Information>) ("[DLAA] Orbit line overlay failed: " + ex.Message));
        }
      }
      DlaaLineDeferral.MarkDrawn(_viewport.ShaderSlot);
    }
  }

  private bool EvaluateDlss(
    VkCommandBuffer nativeCommandBuffer,
    int width,
    int height,
    float jitterX,
    float jitterY,
    bool resetRequested)
  {
    // Called every frame with the current size; the native side signals success with 1.
    int create = DlaaNative.NewAA_DlaaCreate(
      nativeCommandBuffer,
      (uint) width,
      (uint) height);
    // Evaluate runs only after a successful create; otherwise -1 stands for the skipped evaluation
    // in the log.
    int evaluate = create == 1
      ? DlaaNative.NewAA_DlaaEvaluate(
        nativeCommandBuffer,
        _sceneLdrTarget.ColorImage.Image,
        _sceneLdrTarget.ColorImage.ImageView,
        VkFormat.R8G8B8A8Unorm,
        _depthImage,
        _depthView,
        _depth.Format,
        _motionTarget.ColorImage.Image,
        _motionTarget.ColorImage.ImageView,
        VkFormat.R16G16Sfloat,
        _output.Image,
        _output.ImageView,
        VkFormat.R8G8B8A8Unorm,
        (uint) width,
        (uint) height,
        jitterX,
        jitterY,
        width,
        height,
        resetRequested ? 1 : 0)
      : -1;
    bool ok = create == 1 && evaluate == 1;
    // Logs only when either code changes, so a steady state is logged once rather than every
    // frame; codes are printed in hex.
    if (create != _lastCreateResult || evaluate != _lastEvaluateResult)
    {
      _lastCreateResult = create;
      _lastEvaluateResult = evaluate;
      string action = ok ? "DLAA running." : "falling back to no anti aliasing.";
      DefaultCategory.Log.Info((LogString<Information>) ("[DLAA] create 0x" + create.ToString("X") + ", evaluate 0x" + evaluate.ToString("X") + ", " + action));
    }
    return ok;
  }

  // FSR gets its own depth input, built from the viewport's depth attachment by a copy pass.
  private bool EvaluateFsr(
    CommandBuffer commandBuffer,
    int frameIndex,
    VkCommandBuffer nativeCommandBuffer,
    int width,
    int height,
    float jitterX,
    float jitterY,
    bool resetRequested)
  {
    var upscaler = FsrRuntime.Upscaler;
    if (upscaler == null)
    {
      return false;
    }
    // Built once per renderer; a size change makes DlaaState rebuild the whole renderer, so this
    // target never needs resizing here.
    if (_fsrDepth == null)
    {
      try
      {
        _fsrDepth = AaPasses.CreateTarget(_renderer, _name + " FSR Depth", Extent, VkFormat.R32Sfloat);
        var shaders = new[]
        {
          ModLibrary.Get<ShaderReference>("TaaVert"),
          ModLibrary.Get<ShaderReference>("FsrDepthFrag")
        };
        _fsrDepthPass = AaPasses.CreatePass(_renderer, _fsrDepth, shaders, 1, _frameCount, _linearSampler, AaPasses.PushRange(VkShaderStageFlags.Fragment), true);
        _fsrDepthPass.AddImage(_depthView, VkImageLayout.DepthStencilReadOnlyOptimal);
        _fsrDepthPass.Build();
      }
      catch (System.Exception ex)
      {
        // A failed setup releases whatever was created, disables FSR and returns false, so this
        // frame shows the LDR scene.
        DisposeFsrDepth();
        FsrRuntime.Disable("The depth copy for FSR could not be set up: " + ex.Message + ".");
        return false;
      }
    }

    // Creates or reuses the FSR context for this resolution.
    uint contextError = upscaler.EnsureContext((uint) width, (uint) height);
    // uint.MaxValue marks a dispatch that did not run because the context failed.
    uint dispatchError = uint.MaxValue;
    if (contextError == 0)
    {
      // Copies the depth attachment into an R32 float color target, which is the image the FSR
      // dispatch receives as depth.
      AaPasses.BeginCleared(commandBuffer, _fsrDepth);
      _fsrDepthPass!.Render(commandBuffer, frameIndex, AaPasses.PushFor(Extent));
      AaPasses.EndSampled(commandBuffer, _fsrDepth);

      FsrRuntime.CameraPlanes(Program.GetMainCamera(), out float cameraNear, out float cameraFar, out float fovVertical);
      dispatchError = upscaler.Dispatch(
        nativeCommandBuffer.VkHandle,
        _sceneLdrTarget.ColorImage.Image.VkHandle,
        _fsrDepth.ColorImage.Image.VkHandle,
        _motionTarget.ColorImage.Image.VkHandle,
        _output.Image.VkHandle,
        (uint) width,
        (uint) height,
        jitterX,
        jitterY,
        resetRequested,
        cameraNear,
        cameraFar,
        fovVertical);
    }
    bool ok = contextError == 0 && dispatchError == 0;
    // Packs both codes for change detection; context 0 with dispatch 0 gives 0, and context 3 with
    // a skipped dispatch gives 0x3FFFFFFFF.
    long result = ((long) contextError << 32) | dispatchError;
    if (result != _lastFsrResult)
    {
      _lastFsrResult = result;
      string dispatch = contextError == 0 ? dispatchError.ToString() : "skipped";
      string action = ok ? "FSR running (" + upscaler.ProviderName + ")." : "falling back to no anti aliasing.";
      FsrRuntime.Log("create " + contextError + ", dispatch " + dispatch + ", " + action);
    }
    // A context failure disables FSR, while a dispatch failure only falls back for this frame.
    if (contextError != 0)
    {
      FsrRuntime.Disable("No FSR version could create a context (error " + contextError + ").");
    }
    return ok;
  }

  // TAA consumes the shared inputs: scene color, dense motion, depth and viewport jitter.
  private bool EvaluateTaa(CommandBuffer commandBuffer, int frameIndex, float jitterX, float jitterY, bool reset)
  {
    // The first TAA frame builds the resolver and its copy pass. The combine pass is built only
    // when the line overlay exists, matching the only case in which _linesDrawn can be true.
    if (_taa == null)
    {
      try
      {
        _taa = new TaaResolver(
          _renderer,
          _name,
          _frameCount,
          Extent,
          _linearSampler,
          _sceneLdrTarget.ColorImage.ImageView,
          _motionTarget.ColorImage.ImageView,
          _depthView);
        _copyFromTaa = AaPasses.CreatePass(_renderer, _finalPassInfo, _copyShaders, 2, _frameCount, _linearSampler, AaPasses.PushRange(VkShaderStageFlags.Fragment), true);
        _copyFromTaa.AddImage(_taa.OutputView, VkImageLayout.ShaderReadOnlyOptimal);
        _copyFromTaa.AddImage(_starDelta.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _copyFromTaa.Build();
        if (_overlay != null)
        {
          _combineTaa = CreateCombine(_renderer, _finalPassInfo, _combineShaders, _frameCount, _linearSampler, _taa.OutputView);
        }
        TaaRuntime.Log("TAA running at " + Extent.Width + " x " + Extent.Height + ".");
      }
      catch (System.Exception ex)
      {
        // Failure tears down any partial TAA resources and disables TAA, leaving _taa null.
        DisposeTaa();
        TaaRuntime.Disable("TAA could not be set up: " + ex.Message + ".");
        return false;
      }
    }
    // Once setup has succeeded, TAA counts as successful; the result of Resolve is not checked.
    _taa.Resolve(commandBuffer, frameIndex, jitterX, jitterY, reset);
    return true;
  }

  private void DisposeFsrDepth()
  {
    _fsrDepthPass?.Dispose();
    _fsrDepth?.Dispose();
    _fsrDepthPass = null;
    _fsrDepth = null;
  }

  private void DisposeTaa()
  {
    // The combine and copy passes sample the resolver's output view, so they are disposed before
    // the resolver.
    _combineTaa?.Dispose();
    _copyFromTaa?.Dispose();
    _taa?.Dispose();
    _combineTaa = null;
    _copyFromTaa = null;
    _taa = null;
  }

  // Draw this viewport's final frame into its composite target. When the selected temporal backend
  // could not process this frame, present the finished LDR scene instead.
  public void RenderFinalBlit(CommandBuffer commandBuffer, int frameIndex)
  {
    using var region = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit);
    ScreenspaceRenderer pass;
    // The `!` operators rely on two rules: _linesDrawn implies _overlay and so the combine passes,
    // and a successful TAA frame implies _copyFromTaa was built.
    if (!_dlaaFrameOk)
    {
      // No-AA fallback, with the orbit lines composited when they were drawn.
      pass = _linesDrawn ? _combineLdr! : _copyFromLdr;
    }
    else if (_frameBackend == TemporalBackend.Taa)
    {
      pass = _linesDrawn ? _combineTaa! : _copyFromTaa!;
    }
    else
    {
      pass = _linesDrawn ? _combineDlaa! : _copyFromDlaa;
    }
    pass.Render(commandBuffer, frameIndex, AaPasses.PushFor(Extent));
  }

  public void Dispose()
  {
    // Dependent composites first, then the source targets.
    DisposeFsrDepth();
    DisposeTaa();
    _combineLdr?.Dispose();
    _combineDlaa?.Dispose();
    _overlay?.Dispose();
    _stars?.Dispose();
    _starDelta.Dispose();
    _bodyPass.Dispose();
    _copyFromLdr.Dispose();
    _copyFromDlaa.Dispose();
    _motionPass.Dispose();
    _sceneLdrComposite.Dispose();
    _output.Dispose();
    _motionTarget.Dispose();
    _sceneLdrTarget.Dispose();
  }
}
