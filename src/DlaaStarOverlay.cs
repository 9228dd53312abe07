/*
 * Takes over the drawing of stars and distant celestial bodies for the main viewport under DLAA
 * and redraws them itself. Harmony prefixes on the game's star and distant-body renderers call
 * DlaaStarDeferral. For each shader slot, it records that stars were skipped, or the frame index
 * at which bodies were skipped, and a successful record cancels the game's own draw.
 * DlaaStarOverlay.Draw later reads that record and draws whatever was deferred sixteen times into
 * its own target. It then runs four screen-space passes that end in the caller's delta target. A
 * slot's record stays set until MarkDrawn resets it.
 */
using System;
using Brutal;
using Brutal.Logging;
using Brutal.Logging.Internal;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using HarmonyLib;
using KSA.Rendering;
using KSA.Rendering.PostProcessing;
using Planet.Render.Core;

namespace KSA.Mods.NewAA
{
  // Deferred star and distant body rendering for DLAA. The deferred stars and bodies are drawn
  // into their own target at sixteen sub pixel offsets, added to the scene, and both the sum
  // and the star free scene are tonemapped with the composite shaders. The delta of the two
  // tonemapped images is written to the delta target.
  public sealed class DlaaStarOverlay : IDisposable
  {
    /// <summary>
    /// Cleared to zero in every Draw that has something to draw; the star and body passes render
    /// into it and the add pass samples it.
    /// </summary>
    private readonly RenderTarget _starTarget;
    /// <summary>
    /// Chain of intermediates: the sum holds scene plus stars in HDR, the next two hold the
    /// composite-shader output of the sum and of the plain scene, and the delta pass reads both of
    /// those.
    /// </summary>
    private readonly RenderTarget _sumTarget;
    private readonly RenderTarget _sumLdrTarget;
    private readonly RenderTarget _sceneTonemappedTarget;
    /// <summary>
    /// Each pass is bound to its output target at construction; _tonemap and _tonemapScene share
    /// the composite shaders and push range and differ only in their input image.
    /// </summary>
    private readonly ScreenspaceRenderer _add;
    private readonly ScreenspaceRenderer _tonemap;
    private readonly ScreenspaceRenderer _tonemapScene;
    private readonly ScreenspaceRenderer _delta;
    /// <summary>
    /// Also the size all four targets are created with, and the render area of the star draw.
    /// </summary>
    private readonly VkExtent2D _extent;

    /// <summary>
    /// Creates the four targets, then wires each pass to its output and its input views; the 2 or 1
    /// passed to CreatePass matches the number of AddImage calls that follow for that pass.
    /// sceneHdrView feeds both the add pass and the scene tonemap pass, and deltaTarget is written
    /// by the delta pass but not owned here.
    /// </summary>
    internal DlaaStarOverlay(
      Renderer renderer,
      string name,
      int frameCount,
      VkExtent2D extent,
      VkImageView sceneHdrView,
      RenderTarget deltaTarget,
      ShaderReference[] compositeShaders,
      VkPushConstantRange compositeRange,
      VkSampler pointSampler)
    {
      _extent = extent;
      _starTarget = AaPasses.CreateTarget(renderer, name + " Stars", extent, VkFormat.R16G16B16A16Sfloat);
      _sumTarget = AaPasses.CreateTarget(renderer, name + " Scene With Stars", extent, VkFormat.R16G16B16A16Sfloat);
      _sumLdrTarget = AaPasses.CreateTarget(renderer, name + " Scene With Stars Tonemapped", extent, VkFormat.R16G16B16A16Sfloat);
      _sceneTonemappedTarget = AaPasses.CreateTarget(renderer, name + " Scene Tonemapped", extent, VkFormat.R16G16B16A16Sfloat);

      var vert = ModLibrary.Get<ShaderReference>("TaaVert");
      _add = AaPasses.CreatePass(renderer, _sumTarget, new[] { vert, ModLibrary.Get<ShaderReference>("DlaaStarAddFrag") },
        2, frameCount, pointSampler, AaPasses.PushRange(VkShaderStageFlags.Fragment), screenSize: true);
      _add.AddImage(sceneHdrView, VkImageLayout.ShaderReadOnlyOptimal);
      _add.AddImage(_starTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
      _add.Build();

      _tonemap = AaPasses.CreatePass(renderer, _sumLdrTarget, compositeShaders, 1, frameCount,
        pointSampler, compositeRange, screenSize: false);
      _tonemap.AddImage(_sumTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
      _tonemap.Build();

      _tonemapScene = AaPasses.CreatePass(renderer, _sceneTonemappedTarget, compositeShaders, 1, frameCount,
        pointSampler, compositeRange, screenSize: false);
      _tonemapScene.AddImage(sceneHdrView, VkImageLayout.ShaderReadOnlyOptimal);
      _tonemapScene.Build();

      _delta = AaPasses.CreatePass(renderer, deltaTarget, new[] { vert, ModLibrary.Get<ShaderReference>("DlaaStarDeltaFrag") },
        2, frameCount, pointSampler, AaPasses.PushRange(VkShaderStageFlags.Fragment), screenSize: true);
      _delta.AddImage(_sumLdrTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
      _delta.AddImage(_sceneTonemappedTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
      _delta.Build();
    }

    // The sixteen sub pixel offsets the stars and bodies are drawn at.
    private static readonly float2[] SampleOffsets =
    {
      new float2( 0.0625f,  0.0625f), new float2(-0.0625f, -0.1875f),
      new float2(-0.1875f,  0.1250f), new float2( 0.2500f, -0.0625f),
      new float2(-0.3125f, -0.1250f), new float2( 0.1250f,  0.3125f),
      new float2( 0.3125f,  0.1875f), new float2( 0.1875f, -0.3125f),
      new float2(-0.1250f,  0.3750f), new float2( 0.0000f, -0.4375f),
      new float2(-0.2500f, -0.3750f), new float2(-0.3750f,  0.2500f),
      new float2(-0.5000f,  0.0000f), new float2( 0.4375f, -0.2500f),
      new float2( 0.3750f,  0.4375f), new float2(-0.4375f, -0.5000f),
    };

    // Draws the deferred stars and distant bodies into the star target and runs the
    // composite passes. Returns false when the frame has neither stars nor bodies deferred,
    // so nothing was drawn.
    internal unsafe bool Draw(
      CommandBuffer commandBuffer,
      IViewport viewport,
      int frameIndex,
      in CompositeData compositeData,
      RenderTarget deltaTarget)
    {
      var slot = viewport.ShaderSlot;
      VkBuffer mesh = default;
      int drawnStars = 0;
      float halfPixelAngle = 0f;
      // Short-circuits, so TryGet runs only for a deferred slot; otherwise the default mesh, a
      // zero star count and a zero angle remain.
      bool drawStars = DlaaStarDeferral.StarsDeferred(slot) &&
        DlaaStarSource.TryGet(out mesh, out drawnStars, out halfPixelAngle);
      int bodyFrame = DlaaStarDeferral.BodiesFrame(slot);
      VkDescriptorSet tableDescriptor = default;
      int bodyInstances = 0;
      // A BodiesFrame of -1 means nothing was deferred; otherwise the recorded frame index selects
      // the body data that DlaaCelestialSource hands back.
      bool drawBodies = bodyFrame >= 0 &&
        DlaaCelestialSource.TryGet(viewport, bodyFrame, out tableDescriptor, out bodyInstances);
      // With nothing to draw, no commands are recorded and the delta target keeps its previous
      // contents.
      if (!drawStars && !drawBodies)
        return false;
      // The scene's own depth image is loaded rather than cleared below, so the star and body
      // draws run against the depth the scene already wrote.
      var depthTarget = viewport.OffscreenTarget.DepthAttachment;

      // Make both the star target and the depth attachment writable for the draw.
      Span<VkBufferMemoryBarrier2> bufferBarriers = stackalloc VkBufferMemoryBarrier2[1];
      // Holds the two image barriers added below; the single buffer slot isn't filled here.
      Span<VkImageMemoryBarrier2> imageBarriers = stackalloc VkImageMemoryBarrier2[2];
      var barriers = new BarrierBatch(bufferBarriers, imageBarriers);
      barriers.Add(_starTarget.ColorAttachment, ImageBarrierInfo.Presets.ColorAttachmentWrite, 0, true, true);
      barriers.Add(depthTarget, ImageBarrierInfo.Presets.DepthStencilAttachmentReadWrite, 0, false, true);
      barriers.SubmitAndFlush(commandBuffer);

      // A default clear value is all zeros, so the star target starts empty and holds only this
      // frame's draws.
      var clearColor = new VkClearValue { Color = new VkClearColorValue() };
      var colorAttachment = new VkRenderingAttachmentInfo
      {
        ImageView = _starTarget.ColorAttachment.ImageView,
        ImageLayout = VkImageLayout.ColorAttachmentOptimal,
        ResolveMode = VkResolveModeFlags.None,
        LoadOp = VkAttachmentLoadOp.Clear,
        StoreOp = VkAttachmentStoreOp.Store,
        ClearValue = clearColor,
      };
      var depthAttachment = new VkRenderingAttachmentInfo
      {
        ImageView = depthTarget.ImageView,
        ImageLayout = VkImageLayout.DepthStencilAttachmentOptimal,
        ResolveMode = VkResolveModeFlags.None,
        LoadOp = VkAttachmentLoadOp.Load,
        StoreOp = VkAttachmentStoreOp.Store,
      };
      // The render area starts at the origin and covers the full extent, which is the star
      // target's size.
      var renderingInfo = new VkRenderingInfo
      {
        RenderArea = new VkRect2D { Extent = _extent },
        LayerCount = 1,
        ViewMask = 0,
        ColorAttachmentCount = 1,
        ColorAttachments = &colorAttachment,
        DepthAttachment = &depthAttachment,
      };
      commandBuffer.BeginRendering(ref renderingInfo);
      Program.SetViewport(commandBuffer);

      var descriptorSet = GlobalShaderBindings.DescriptorSet(slot);
      // One push block serves both stars and bodies, and only SampleOffset changes between draws.
      // Observer carries the position in xyz and the half pixel angle in w, and stays zero when
      // only bodies are drawn. Screen packs width, height, aspect ratio and zero, so 1920 by 1080
      // gives (1920, 1080, 1.777..., 0).
      var push = new DlaaStarPush
      {
        ViewProjection = TaaCamera.CurrentViewProjection,
        Observer = drawStars ? new float4(ObserverParsecs(), halfPixelAngle) : default,
        Screen = new float4(_extent.Width, _extent.Height, (float)_extent.Width / _extent.Height, 0.0f),
      };

      if (drawStars)
      {
        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, DlaaStarPipeline.Pipeline);
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, DlaaStarPipeline.Layout, 0, new[] { descriptorSet });
        commandBuffer.BindVertexBuffer(0, mesh);

        // Every star is drawn once per offset, so 1,000 stars become sixteen draws of 1,000
        // instances each.
        foreach (var offset in SampleOffsets)
        {
          push.SampleOffset = new float4(offset.X, offset.Y, 0.0f, 0.0f);
          // Pushing before each draw gives that draw its own offset. The offsets lie on a 0.0625
          // grid between -0.5 and 0.4375 on each axis.
          commandBuffer.PushConstants(DlaaStarPipeline.Layout, VkShaderStageFlags.Vertex, ByteSize.Zero, push);
          commandBuffer.Draw(10, drawnStars, 0, 0);
        }
      }

      if (drawBodies)
      {
        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, DlaaCelestialPipeline.Pipeline);
        // Set 0 is the same global bindings the stars use; set 1 is the body table returned by
        // DlaaCelestialSource.
        Span<VkDescriptorSet> bodySets = stackalloc VkDescriptorSet[] { descriptorSet, tableDescriptor };
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, DlaaCelestialPipeline.Layout, 0, bodySets);

        // Uses the same sixteen offsets as the stars, with bodyInstances instances per draw.
        foreach (var offset in SampleOffsets)
        {
          push.SampleOffset = new float4(offset.X, offset.Y, 0.0f, 0.0f);
          commandBuffer.PushConstants(DlaaCelestialPipeline.Layout, VkShaderStageFlags.Vertex, ByteSize.Zero, push);
          commandBuffer.Draw(10, bodyInstances, 0, 0);
        }
      }

      commandBuffer.EndRendering();

      // The star target becomes shader readable for the composite passes.
      commandBuffer.PipelineBarrier2(_starTarget.ColorImage, ImageBarrierInfo.Presets.SampledReadC, 0);

      // The four passes run in this order because each one samples an earlier output: the sum,
      // then the tonemapped sum, then the tonemapped star-free scene, then their delta. Each
      // target is cleared before its pass and made sampleable after it.
      AaPasses.BeginCleared(commandBuffer, _sumTarget);
      _add.Render(commandBuffer, frameIndex, AaPasses.PushFor(_extent));
      AaPasses.EndSampled(commandBuffer, _sumTarget);

      AaPasses.BeginCleared(commandBuffer, _sumLdrTarget);
      // Both tonemap passes get the same compositeData, so their outputs differ only by the stars
      // and bodies contained in the sum.
      _tonemap.Render(commandBuffer, frameIndex, compositeData);
      AaPasses.EndSampled(commandBuffer, _sumLdrTarget);

      AaPasses.BeginCleared(commandBuffer, _sceneTonemappedTarget);
      _tonemapScene.Render(commandBuffer, frameIndex, compositeData);
      AaPasses.EndSampled(commandBuffer, _sceneTonemappedTarget);

      AaPasses.BeginCleared(commandBuffer, deltaTarget);
      _delta.Render(commandBuffer, frameIndex, AaPasses.PushFor(_extent));
      AaPasses.EndSampled(commandBuffer, deltaTarget);
      return true;
    }

    // The observer position in parsecs, honouring the star technique's override.
    private static float3 ObserverParsecs()
    {
      // A non-null override replaces the camera position; otherwise the constant scales the main
      // camera's ecliptic position into parsecs. Pack then narrows the double3 to the float3 used
      // in the push block.
      double3 observer = InstancedStarTechnique.ObserverOverrideParsecs
        ?? Program.GetMainCamera().PositionEcl * 3.2407792887121616e-17;
      return float3.Pack(ref observer);
    }

    public void Dispose()
    {
      // The passes hold views of these targets, so they are disposed first; deltaTarget came from
      // the caller and is left alone.
      _delta.Dispose();
      _tonemapScene.Dispose();
      _tonemap.Dispose();
      _add.Dispose();
      _sceneTonemappedTarget.Dispose();
      _sumLdrTarget.Dispose();
      _sumTarget.Dispose();
      _starTarget.Dispose();
    }
  }

  // Which shader slots have their stars and distant bodies drawn by DLAA instead of the game.
  internal static class DlaaStarDeferral
  {
    // Per shader slot; -1 in Bodies means no bodies deferred for that slot.
    private static readonly bool[] Stars = new bool[16];
    /// <summary>
    /// Both arrays have sixteen slots. A slot outside 0 to 15 can never be deferred and always
    /// reads back as not deferred. Frame index 0 is a real value, so the empty mark must be
    /// negative.
    /// </summary>
    private static readonly int[] Bodies = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };

    /// <summary>
    /// Deferral requires a slot inside the arrays, temporal anti-aliasing selected, the main
    /// viewport, and DlaaState allowing stars for that slot; any other viewport keeps the game's
    /// own drawing.
    /// </summary>
    private static bool CanDefer(IViewport viewport)
    {
      int slot = viewport.ShaderSlot;
      return slot >= 0 && slot < Stars.Length && TemporalAa.IsSelected && ViewportEx.IsMain(viewport) &&
        DlaaState.CanDrawStars(slot);
    }

    public static bool TryDeferStars(IViewport viewport)
    {
      if (!CanDefer(viewport))
        return false;
      // Only a flag is kept here; the star data itself comes from DlaaStarSource when the overlay
      // draws.
      Stars[viewport.ShaderSlot] = true;
      return true;
    }

    public static bool TryDeferBodies(IViewport viewport, int frameIndex)
    {
      // Bodies also need the celestial pipeline to be ready, since the overlay draws them with it;
      // when it isn't ready, the game's renderer runs.
      if (!DlaaCelestialPipeline.Ready || !CanDefer(viewport))
        return false;
      // A second deferral in the same slot overwrites the earlier frame index.
      Bodies[viewport.ShaderSlot] = frameIndex;
      return true;
    }

    public static bool StarsDeferred(int slot) => slot >= 0 && slot < Stars.Length && Stars[slot];

    public static int BodiesFrame(int slot) => slot >= 0 && slot < Bodies.Length ? Bodies[slot] : -1;

    public static bool IsDeferred(int slot) => StarsDeferred(slot) || BodiesFrame(slot) >= 0;

    // Cleared once the overlay has drawn the slot.
    public static void MarkDrawn(int slot)
    {
      // Out-of-range slots are ignored, matching the range checks in the getters.
      if (slot >= 0 && slot < Stars.Length)
      {
        Stars[slot] = false;
        Bodies[slot] = -1;
      }
    }
  }

  [HarmonyPatch(typeof(InstancedStarTechnique), nameof(InstancedStarTechnique.Render))]
  internal static class InstancedStarTechniqueRenderPatch
  {
    /// <summary>
    /// Harmony skips the original method when a prefix returns false, so the game's star render is
    /// cancelled exactly when the deferral was recorded.
    /// </summary>
    private static bool Prefix(IViewport viewport) => !DlaaStarDeferral.TryDeferStars(viewport);
  }

  [HarmonyPatch(typeof(StaticCelestialDistanceRendering), nameof(StaticCelestialDistanceRendering.Run))]
  internal static class StaticCelestialDistanceRunPatch
  {
    /// <summary>
    /// The parameter names match the patched method's so Harmony can inject the arguments; a
    /// recorded deferral cancels the game's distant-body pass.
    /// </summary>
    private static bool Prefix(IViewport inViewport, int inFrameIndex) =>
      !DlaaStarDeferral.TryDeferBodies(inViewport, inFrameIndex);
  }

  public static class DlaaAntiAliasing
  {
    /// <summary>
    /// Cast into the game's setting enum so that IsSelected can compare it with the current
    /// setting, which is read fresh on every call.
    /// </summary>
    public const int EnumValue = 8;
    public const string Label = "DLAA";
    public static readonly GameSettings.AntiAliasing Method = (GameSettings.AntiAliasing)EnumValue;
    public static bool IsSelected => GameSettings.Current.AntiAliasingMethod == Method;
  }
}
