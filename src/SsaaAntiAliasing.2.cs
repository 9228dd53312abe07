using System;
using Brutal.Logging;
using Brutal.Logging.Internal;
using Brutal.VulkanApi;
using Core;
using KSA.Rendering;

namespace KSA.Mods.NewAA;

// Supersample anti aliasing entries in the game's AntiAliasing setting.
public static class SsaaAntiAliasing
{
    /// <summary>
    /// Kept apart from SMAA's 6. They are compared by equality against the game's setting.
    /// </summary>
    public const int EnumValueX2 = 10;
    public const int EnumValueX4 = 11;

    public const string LabelX2 = "SSAA 2x";
    public const string LabelX4 = "SSAA 4x";

    public static readonly GameSettings.AntiAliasing MethodX2 = (GameSettings.AntiAliasing)EnumValueX2;
    public static readonly GameSettings.AntiAliasing MethodX4 = (GameSettings.AntiAliasing)EnumValueX4;

    /// <summary>
    /// The selected factor, or 0 when SSAA is off. 2 renders at sqrt(2) times each axis and 4 at twice each
    /// axis, so they multiply the pixels rendered by two and by four.
    /// </summary>
    public static int SelectedSamples => GameSettings.Current.AntiAliasingMethod switch
    {
        _ when GameSettings.Current.AntiAliasingMethod == MethodX4 => 4,
        _ when GameSettings.Current.AntiAliasingMethod == MethodX2 => 2,
        _ => 0,
    };

    public static bool IsSelected => SelectedSamples != 0;

    /// <summary>
    /// Any value other than 4 gets the 2x label.
    /// </summary>
    public static string LabelFor(int samples) => samples == 4 ? LabelX4 : LabelX2;
}

// Supersamples the engine's own scene by overriding the renderer's extent with a larger size, so the scene is
// rendered into a larger off screen target and resolved back down to the window (SsaaRenderer).
internal static class SsaaResolution
{
    /// <summary>
    /// Estimated video memory per rendered pixel, used only by Resolve's budget check. For example,
    /// going from 1920 x 1080 to 3840 x 2160 adds 6,220,800 pixels, about 379 MB.
    /// </summary>
    private const long BytesPerPixel = 64L;

    private static bool _inGame;
    private static bool _failed;
    private static bool _suspended;
    private static VkExtent2D? _applied;         // the override last applied to the renderer
    private static bool _resolvedValid;          // the inputs below the resolved value was computed from
    private static VkExtent2D _resolvedSwapchain;
    private static int _resolvedSamples;
    private static VkExtent2D? _resolved;
    private static int _rebuildRequests;

    public static bool Active => _applied is not null;

    /// <summary>
    /// True while the game captures a screenshot; the supersample is left alone during that frame.
    /// </summary>
    public static bool CaptureActive => Program.Instance?.IsScreenshotCaptureActive == true;

    /// <summary>
    /// Schedules a renderer rebuild when the render size does not match the SSAA size, or the window size once
    /// SSAA was turned off. After more than three rebuild requests in a row without the size following, SSAA
    /// turns itself off rather than rebuilding forever.
    /// </summary>
    public static void OnPrepareFrame()
    {
        _inGame = true;
        // Suspension lasts at most until the next prepared frame.
        _suspended = false;

        // During a capture nothing changes, not even the rebuild counter.
        if (CaptureActive)
            return;

        var renderer = Program.GetRenderer();
        var desired = Desired(renderer);
        if (desired is null && _applied is null)
        {
            _rebuildRequests = 0;
            return;
        }

        var target = Program.OffscreenTarget;
        // With SSAA off but an override still applied, the renderer should return to the window
        // size.
        var expected = desired ?? renderer.SwapchainExtent;
        // The size is settled once the override equals the desired size and the offscreen target
        // already has the expected size.
        if (SameSize(renderer.ExtentOverride, desired) && target is not null && SameSize(target.Extent, expected))
        {
            _rebuildRequests = 0;
            return;
        }

        // The fourth unsettled frame in a row fails instead of scheduling another rebuild.
        if (++_rebuildRequests > 3)
        {
            Fail($"The game's render size did not follow the SSAA size ({Describe(expected)}).");
            return;
        }

        Program.ScheduleRendererRebuild();
    }

    /// <summary>
    /// Sets the renderer's extent override to the supersampled size, or clears it once SSAA is off. Does
    /// nothing before the first frame, while suspended or while a screenshot is captured.
    /// </summary>
    public static void Apply(Renderer renderer)
    {
        // _inGame is only set by OnPrepareFrame, so nothing is applied before the first prepared
        // frame.
        if (!_inGame || _suspended || CaptureActive)
            return;

        var desired = Desired(renderer);
        if (desired is null && _applied is null)
            return;

        // Logs only when the size changes, not every frame.
        if (!SameSize(desired, _applied))
            Log(desired is { } size
                ? $"{SsaaAntiAliasing.LabelFor(ResolvedSamples)}: rendering the scene at {Describe(size)} for a {Describe(renderer.SwapchainExtent)} window."
                : $"Rendering the scene at the window size again ({Describe(renderer.SwapchainExtent)}).");

        renderer.ExtentOverride = desired;
        _applied = desired;
    }

    /// <summary>
    /// Clears the extent override until Resume. Main thread only; returns false when already suspended or
    /// called from another thread.
    /// </summary>
    public static bool Suspend(Renderer renderer)
    {
        if (_suspended || !Program.IsMainThread())
            return false;

        _suspended = true;
        // During a capture the override is left as it is.
        if (_applied is not null && !CaptureActive)
            renderer.ExtentOverride = null;
        return true;
    }

    public static void Resume(Renderer renderer)
    {
        _suspended = false;
        if (_applied is not null && !CaptureActive)
            renderer.ExtentOverride = _applied;
    }

    public static void Fail(string reason)
    {
        // Runs once. Afterwards Desired always returns null for the rest of the session.
        if (_failed)
            return;

        _failed = true;
        Log($"{reason} SSAA is off for this session, using no anti aliasing.");
        if (_applied is not null && !CaptureActive)
        {
            Program.GetRenderer().ExtentOverride = null;
            Program.ScheduleRendererRebuild();
        }
        // Cleared even during a capture, so Active turns false at once.
        _applied = null;
    }

    /// <summary>
    /// HUD pixel culling, held off while SSAA is active.
    /// </summary>
    public static bool UiPixelCulling() => GameSettings.UiPixelCulling() && !Active;

    public static void Log(string message) =>
        DefaultCategory.Log.Info((LogString<Information>)$"[SSAA] {message}");

    // The factor Resolve settled on, which may be lower than the selected one.
    private static int ResolvedSamples { get; set; }

    // From the renderer's swapchain extent, which is the window, not the override. Recomputed only when the
    // window or the selected factor changes.
    private static VkExtent2D? Desired(Renderer renderer)
    {
        var samples = SsaaAntiAliasing.SelectedSamples;
        if (_failed || samples == 0)
            return null;

        var window = renderer.SwapchainExtent;
        // Resolve queries the GPU, so its result is cached until the factor or the window size
        // changes.
        if (_resolvedValid && _resolvedSamples == samples && SameSize(_resolvedSwapchain, window))
            return _resolved;

        _resolvedValid = true;
        _resolvedSamples = samples;
        _resolvedSwapchain = window;
        _resolved = Resolve(renderer, window, samples, out var used);
        ResolvedSamples = used;
        return _resolved;
    }

    // The requested factor, falling back to the next lower one while a factor is over the GPU's image limit or
    // would not fit its memory.
    private static VkExtent2D? Resolve(Renderer renderer, VkExtent2D window, int samples, out int used)
    {
        used = 0;
        // An empty window gives no size and a used factor of 0.
        if (window.Width <= 0 || window.Height <= 0)
            return null;

        var physical = renderer.PhysicalDevice.GetProperties();
        // The size must fit the smallest of the image and framebuffer limits on both axes.
        var limit = Math.Min(physical.Limits.MaxImageDimension2D,
            Math.Min(physical.Limits.MaxFramebufferWidth, physical.Limits.MaxFramebufferHeight));

        // A step is refused when the memory it adds exceeds 85 percent of the free device local budget.
        var free = renderer.GetDeviceLocalMemoryUsage(out var used0, out var budget) && budget.Bytes > used0.Bytes
            ? (long)(budget.Bytes - used0.Bytes)
            : -1L;

        // free is -1 when usage cannot be read or nothing is left under the budget, and the memory
        // check is then skipped. current may already be supersampled, so added counts only growth,
        // and a shrink always passes.
        var current = renderer.Extent;
        var currentPixels = (long)current.Width * current.Height;

        // Tries 4 and then 2, or 2 alone. Halving to 1 ends the loop.
        for (var candidate = samples; candidate >= 2; candidate /= 2)
        {
            var size = SizeFor(window, candidate);
            var label = SsaaAntiAliasing.LabelFor(candidate);

            if (size.Width > limit || size.Height > limit)
            {
                Log($"{label} needs {Describe(size)}, larger than this GPU's limit of {limit}.");
                continue;
            }

            // Only the pixels the step adds are new video memory, the rest already exist.
            var added = ((long)size.Width * size.Height - currentPixels) * BytesPerPixel;
            // For example, with 1000 MB free a step may add up to 850 MB.
            if (free >= 0 && added > free * 85 / 100)
            {
                Log($"{label} at {Describe(size)} needs about {added / 1048576} MB more video memory, but only about {free / 1048576} MB is free.");
                continue;
            }

            if (candidate != samples)
                Log($"Using {label} instead of {SsaaAntiAliasing.LabelFor(samples)}.");

            used = candidate;
            return size;
        }

        Log($"SSAA cannot run at a {Describe(window)} window on this GPU. Using no anti aliasing.");
        return null;
    }

    private static VkExtent2D SizeFor(VkExtent2D window, int samples)
    {
        // For example, a 1920 x 1080 window becomes 2715 x 1527 at 2x, about twice the pixels, and
        // 3840 x 2160 at 4x.
        var scale = samples == 4 ? 2.0 : Math.Sqrt(2.0);
        return new VkExtent2D((int)Math.Round(window.Width * scale), (int)Math.Round(window.Height * scale));
    }

    private static bool SameSize(VkExtent2D a, VkExtent2D b) => a.Width == b.Width && a.Height == b.Height;

    private static bool SameSize(VkExtent2D? a, VkExtent2D? b) =>
        a is { } first && b is { } second ? SameSize(first, second) : a is null && b is null;

    private static string Describe(VkExtent2D size) => $"{size.Width} x {size.Height}";
}
