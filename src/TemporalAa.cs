/*
 * Works out which temporal anti-aliasing backend the game setting selects and keeps the camera
 * history and sub-pixel jitter that these backends share. A Harmony postfix on
 * Program.PrepareFrame updates TaaCamera once per frame while a temporal method is selected and a
 * main camera exists. On other frames it drops the history, so the next temporal frame starts as a
 * reset. TaaResolver owns an output target and a history target. Each Resolve blends the current
 * frame with the history into the output, then copies the output into the history for the next
 * frame.
 */
using Brutal.Logging;

namespace KSA.Mods.NewAA;

public static class TaaAntiAliasing
{
    /// <summary>
    /// Method is this value cast to the game's AntiAliasing enum, and IsSelected compares the
    /// current setting against it.
    /// </summary>
    public const int EnumValue = 7;
    public static readonly GameSettings.AntiAliasing Method = (GameSettings.AntiAliasing)EnumValue;
    public static bool IsSelected => GameSettings.Current.AntiAliasingMethod == Method;
}

/// <summary>Which temporal backend the current anti-aliasing setting picks, and whether its runtime is ready.</summary>
internal static class TemporalAa
{
    /// <summary>
    /// The backends are checked in the order DLAA, FSR, TAA, and the first one whose IsSelected
    /// holds wins. If none holds, the result is None.
    /// </summary>
    public static TemporalBackend Selected =>
        DlaaAntiAliasing.IsSelected ? TemporalBackend.Dlss
        : FsrAntiAliasing.IsSelected ? TemporalBackend.Fsr
        : TaaAntiAliasing.IsSelected ? TemporalBackend.Taa
        : TemporalBackend.None;

    public static bool IsSelected => Selected != TemporalBackend.None;

    /// <summary>
    /// Only the selected backend's runtime is asked whether it is ready, and with None selected the
    /// answer is false.
    /// </summary>
    public static bool IsReady => Selected switch
    {
        TemporalBackend.Dlss => DlaaRuntime.IsReady,
        TemporalBackend.Fsr => FsrRuntime.IsReady,
        TemporalBackend.Taa => TaaRuntime.IsReady,
        _ => false,
    };
}

/// <summary>TAA needs no native runtime; it is ready until a setup failure disables it for the session.</summary>
internal static class TaaRuntime
{
    public static bool IsReady { get; private set; } = true;

    /// <summary>
    /// Calls after the first one return at once, so the reason is logged only once. Nothing here
    /// sets IsReady back to true.
    /// </summary>
    public static void Disable(string reason)
    {
        if (!IsReady)
            return;
        IsReady = false;
        Log($"{reason} TAA disabled for this session, using no anti aliasing.");
    }

    public static void Log(string message) => DefaultCategory.Log.Info("[TAA] " + message);
}

internal static class ViewportEx
{
    /// <summary>
    /// This compares by reference, so only the exact instance held in Program.MainViewport counts
    /// as the main viewport.
    /// </summary>
    public static bool IsMain(this IViewport viewport) => ReferenceEquals(viewport, Program.MainViewport);
}

/// <summary>Per-frame camera history and sub-pixel jitter for the temporal methods.</summary>
internal static class TaaCamera
{
    /// <summary>
    /// A Harmony AccessTools delegate that gives access to the camera's private _vp field by
    /// reference. Update reads it once per call.
    /// </summary>
    private static readonly AccessTools.FieldRef<Camera, ViewProjection> CameraVp =
        AccessTools.FieldRefAccess<Camera, ViewProjection>("_vp");
    private static double3 _lastPosition;
    /// <summary>
    /// This is false before the first Update and again after Forget. The next Update then sets it
    /// and starts the history over.
    /// </summary>
    private static bool _hasHistory;

    public static float4x4 CurrentViewProjection { get; private set; } = float4x4.Identity;
    public static float4x4 PreviousViewProjection { get; private set; } = float4x4.Identity;
    public static float4x4 CurrentInverseViewProjection { get; private set; } = float4x4.Identity;
    public static float3 CameraTranslation { get; private set; }
    /// <summary>
    /// This adds up the length of each frame's translation. Nothing resets it, including Forget.
    /// </summary>
    public static float TotalCameraMotion { get; private set; }
    public static float JitterPixelsX { get; private set; }
    public static float JitterPixelsY { get; private set; }
    /// <summary>
    /// This counts Update calls, so frames without a temporal method or without a camera do not
    /// advance it, and neither does the jitter sequence.
    /// </summary>
    public static int FrameNumber { get; private set; }
    /// <summary>The frame on which history was last reset (the first temporal frame with a camera after none).</summary>
    public static int ResetFrameNumber { get; private set; }

    /// <summary>
    /// On a frame with no history, the previous matrix is set to the current one and the
    /// translation to zero, so nothing appears to move. Otherwise the previous matrix is the one
    /// stored by the last call, and the translation is how far the camera moved since then.
    /// </summary>
    public static void Update(Camera camera)
    {
        FrameNumber++;
        var vp = CameraVp(camera);
        var current = vp.view * vp.projection;
        // The translation is computed in double precision from the stored position before that
        // position is overwritten below. It is packed to float only after the reset check.
        var translation = camera.PositionEcl - _lastPosition;
        if (!_hasHistory)
        {
            _hasHistory = true;
            ResetFrameNumber = FrameNumber;
            PreviousViewProjection = current;
            translation = default;
        }
        else
            PreviousViewProjection = CurrentViewProjection;
        _lastPosition = camera.PositionEcl;
        CurrentViewProjection = current;
        CurrentInverseViewProjection = current.Inverse();
        CameraTranslation = float3.Pack(ref translation);
        TotalCameraMotion += CameraTranslation.Length();
        // Halton (2, 3) over eight frames, centred on the pixel.
        JitterPixelsX = Halton(FrameNumber % 8 + 1, 2) - 0.5f;
        JitterPixelsY = Halton(FrameNumber % 8 + 1, 3) - 0.5f;
    }

    /// <summary>Frames without a temporal method drop the history, so the next temporal frame resets.</summary>
    public static void Forget() => _hasHistory = false;

    /// <summary>
    /// This writes the index's digits in the given radix in reverse order after the point. For
    /// example, index 3 in radix 2 gives 0.5 + 0.25 = 0.75. An index of 0 gives 0.
    /// </summary>
    private static float Halton(int index, int radix)
    {
        float result = 0f, fraction = 1f;
        for (; index > 0; index /= radix)
        {
            fraction /= radix;
            result += fraction * (index % radix);
        }
        return result;
    }
}

[HarmonyPatch(typeof(Program), "PrepareFrame")]
internal static class TaaCameraPrepareFramePatch
{
    /// <summary>
    /// This runs after the game's PrepareFrame. Forget also runs on frames without a main camera,
    /// so when a camera reappears, the next frame resets the history.
    /// </summary>
    private static void Postfix()
    {
        var camera = Program.GetMainCamera();
        if (camera != null && TemporalAa.IsSelected)
            TaaCamera.Update(camera);
        else
            TaaCamera.Forget();
    }
}

/// <summary>The TAA resolve pass: shaders and push data.</summary>
internal static class TaaResolvePass
{
    /// <summary>History weight once the history holds a resolved frame.</summary>
    public const float HistoryWeight = 0.9f;

    /// <summary>
    /// Both shaders are fetched from ModLibrary again on every call.
    /// </summary>
    public static ShaderReference[] Shaders() =>
        [ModLibrary.Get<ShaderReference>("TaaVert"), ModLibrary.Get<ShaderReference>("TaaResolveFrag")];

    /// <summary>
    /// The third component is the history weight. It is 0 on a reset, so only the current frame
    /// counts, and 0.9 otherwise. For example, jitter (−0.25, 0.167) on a normal frame gives Params
    /// (−0.25, 0.167, 0.9, 0).
    /// </summary>
    public static TaaData Data(VkExtent2D extent, float jitterX, float jitterY, bool reset) => new()
    {
        RtMetrics = AaPasses.PushFor(extent).RtMetrics,
        Params = new float4(jitterX, jitterY, reset ? 0f : HistoryWeight, 0f),
    };
}

/// <summary>
/// Resolves the LDR scene with motion and depth against the history into the output target, then
/// carries the output into the history with a second resolve at history weight 0 (a plain copy).
/// </summary>
internal sealed class TaaResolver : IDisposable
{
    /// <summary>
    /// The output and the history are both R8G8B8A8Unorm at the full extent, so the history can
    /// take the output unchanged.
    /// </summary>
    private readonly RenderTarget _output;
    private readonly RenderTarget _history;
    private readonly ScreenspaceRenderer _resolve;
    private readonly ScreenspaceRenderer _keep;
    private readonly VkExtent2D _extent;

    public TaaResolver(Renderer renderer, string name, int frameCount, VkExtent2D extent, VkSampler linearSampler,
        VkImageView ldrView, VkImageView motionView, VkImageView depthView)
    {
        _extent = extent;
        _output = AaPasses.CreateTarget(renderer, $"{name} TAA Output", extent, VkFormat.R8G8B8A8Unorm);
        _history = AaPasses.CreateTarget(renderer, $"{name} TAA History", extent, VkFormat.R8G8B8A8Unorm);
        // One fragment-only push range sized for TaaData, shared by both passes.
        var range = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Fragment,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<TaaData>(),
        };
        // _resolve samples the LDR scene and the history. _keep samples the output in both the
        // colour slot and the history slot, so with weight 0 it only copies the output into the
        // history.
        _resolve = Pass(renderer, _output, ldrView, _history.ColorImage.ImageView);
        _keep = Pass(renderer, _history, _output.ColorImage.ImageView, _output.ColorImage.ImageView);

        ScreenspaceRenderer Pass(Renderer r, RenderTarget target, VkImageView color, VkImageView history)
        {
            // The input count 4 has to match the four AddImage calls below, which are added in the
            // order colour, motion, depth, history.
            var pass = AaPasses.CreatePass(r, target, TaaResolvePass.Shaders(), 4, frameCount, linearSampler, range, true);
            pass.AddImage(color, VkImageLayout.ShaderReadOnlyOptimal);
            pass.AddImage(motionView, VkImageLayout.ShaderReadOnlyOptimal);
            // The depth image is sampled in its depth read-only layout instead of the shader read
            // layout the other three use.
            pass.AddImage(depthView, VkImageLayout.DepthStencilReadOnlyOptimal);
            pass.AddImage(history, VkImageLayout.ShaderReadOnlyOptimal);
            pass.Build();
            return pass;
        }
    }

    public VkImageView OutputView => _output.ColorImage.ImageView;

    /// <summary>
    /// The order matters. The output must be written and left sampled before _keep reads it, and
    /// the history is overwritten only after _resolve has read last frame's copy. _keep gets zero
    /// jitter and reset true, which sets the weight to 0.
    /// </summary>
    public void Resolve(CommandBuffer commandBuffer, int frameIndex, float jitterX, float jitterY, bool reset)
    {
        AaPasses.BeginCleared(commandBuffer, _output);
        _resolve.Render(commandBuffer, frameIndex, TaaResolvePass.Data(_extent, jitterX, jitterY, reset));
        AaPasses.EndSampled(commandBuffer, _output);
        AaPasses.BeginCleared(commandBuffer, _history);
        _keep.Render(commandBuffer, frameIndex, TaaResolvePass.Data(_extent, 0f, 0f, true));
        AaPasses.EndSampled(commandBuffer, _history);
    }

    /// <summary>
    /// The passes are disposed first, before the targets whose images they sample.
    /// </summary>
    public void Dispose()
    {
        _keep.Dispose();
        _resolve.Dispose();
        _history.Dispose();
        _output.Dispose();
    }
}
