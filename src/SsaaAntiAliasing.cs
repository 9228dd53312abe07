/*
 * Maps two extra anti-aliasing setting values to 2x and 4x supersampling, and picks and applies
 * the oversized scene size while the game runs. OnPrepareFrame runs each frame. It compares the
 * renderer's extent override and offscreen target with the size from Desired, and schedules
 * renderer rebuilds until they match. Apply, run before a rebuild, writes that size into the
 * override. Desired caches what Resolve returns for each sample count and swapchain size, and
 * Resolve steps down from the setting against device limits and free video memory. Fail latches a
 * fallback to the window size for the session, and Suspend and Resume clear and restore the
 * override.
 */
namespace KSA.Mods.NewAA;

/// <summary>
/// Supersampling anti aliasing. The scene is rendered at a larger off screen size and then resampled down to the window.
/// </summary>
public static class SsaaAntiAliasing
{
    /// <summary>GameSettings.AntiAliasing enum value for the two times supersampling, kept apart from SMAA's 6.</summary>
    public const int EnumValueX2 = 10;

    /// <summary>GameSettings.AntiAliasing enum value for the four times supersampling.</summary>
    public const int EnumValueX4 = 11;

    public const string LabelX2 = "SSAA 2x";
    public const string LabelX4 = "SSAA 4x";

    /// <summary>
    /// C# allows casting an int outside the enum's declared members, so these values compare
    /// against the setting like any other member.
    /// </summary>
    public static readonly GameSettings.AntiAliasing MethodX2 = (GameSettings.AntiAliasing)EnumValueX2;
    public static readonly GameSettings.AntiAliasing MethodX4 = (GameSettings.AntiAliasing)EnumValueX4;

    /// <summary>How many samples per pixel, 2 or 4, or 0 if supersampling is not selected.</summary>
    public static int SelectedSamples => GameSettings.Current.AntiAliasingMethod switch
    {
        GameSettings.AntiAliasing a when a == MethodX4 => 4,
        GameSettings.AntiAliasing a when a == MethodX2 => 2,
        _ => 0
    };

    public static bool IsSelected => SelectedSamples != 0;

    /// <summary>
    /// Any value other than 4, including 0, gets the 2x label.
    /// </summary>
    public static string LabelFor(int samples) => samples == 4 ? LabelX4 : LabelX2;
}

/// <summary>
/// Decides the size of the oversized scene while the game is running, and makes the game build its render targets at that size.
/// </summary>
internal static class SsaaResolution
{
    /// <summary>Estimated video memory cost of each extra scene pixel.</summary>
    private const long BytesPerPixel = 64;

    /// <summary>Set once the first frame is prepared; Apply does nothing before that.</summary>
    private static bool _inGame;

    /// <summary>Set by Fail. Latched for the rest of the session.</summary>
    private static bool _failed;

    /// <summary>
    /// Set by Suspend and cleared by Resume and at the start of every frame; while set, Apply
    /// leaves the override alone.
    /// </summary>
    private static bool _suspended;

    /// <summary>The size last applied as the renderer's extent override. Null while rendering at the window size.</summary>
    private static VkExtent2D? _applied;

    /// <summary>
    /// Cache of the last Resolve call: the swapchain size and sample count it was computed for, and
    /// its result, which is null when nothing fit. A change in either key recomputes it.
    /// </summary>
    private static bool _resolvedValid;
    private static VkExtent2D _resolvedSwapchain;
    private static int _resolvedSamples;
    private static VkExtent2D? _resolved;

    /// <summary>How many Program.RebuildRenderer() calls we have asked for since the last time the sizes matched.</summary>
    private static int _rebuildRequests;

    /// <summary>Whether a captured screenshot is being taken.</summary>
    public static bool CaptureActive => Program.Instance?.IsScreenshotCaptureActive ?? false;

    /// <summary>True while an oversized size is applied to the renderer.</summary>
    public static bool Active => _applied != null;

    /// <summary>
    /// The samples behind the resolved size, which can be one step lower than the setting when the larger size does not fit.
    /// </summary>
    private static int ResolvedSamples { get; set; }

    /// <summary>
    /// Runs once per frame, from the PrepareFrame prefix. Starts the game building its render targets at the wanted size when
    /// that is not what they are built for, and comes back there when supersampling is switched off.
    /// </summary>
    public static void OnPrepareFrame()
    {
        // Setting _inGame here lets Apply act once frames have begun. Clearing _suspended means a
        // suspension never carries into the next frame.
        _inGame = true;
        _suspended = false;
        if (CaptureActive)
        {
            // Leave the size alone while a screenshot is being captured.
            return;
        }

        var renderer = Program.GetRenderer();
        var want = Desired(renderer);
        // The size the offscreen target should have: the oversized size, or the window size when
        // not supersampling. For example, want null with a 1920 x 1080 swapchain gives 1920 x
        // 1080.
        var targetSize = want ?? renderer.SwapchainExtent;
        if (want == null && _applied == null)
        {
            // Not supersampling, and no size applied. Nothing to do.
            _rebuildRequests = 0;
            return;
        }

        // Done once the override and the offscreen target both have the wanted size.
        var offscreen = Program.OffscreenTarget;
        // A matching override is not enough on its own. The offscreen target must also have been
        // rebuilt at that size before the requests stop.
        if (SameSize(renderer.ExtentOverride, want) && offscreen != null && SameSize(offscreen.Extent, targetSize))
        {
            _rebuildRequests = 0;
            return;
        }

        // Counts frames in a row that still mismatch. The first three schedule a rebuild and the
        // fourth calls Fail. The counter resets whenever the sizes match or nothing is applied.
        if (++_rebuildRequests > 3)
        {
            // The rebuilds did not bring the sizes in line. Give up rather than guess.
            Fail($"The game's render size did not follow the SSAA size ({Describe(targetSize)}).");
            return;
        }

        // The rebuild's prefix calls Apply, which writes want into the override before the targets
        // are rebuilt.
        Program.ScheduleRendererRebuild();
    }

    /// <summary>
    /// Sets the renderer's extent override to the wanted size, logging when it changes. Does nothing before the first frame,
    /// while suspended or during a capture.
    /// </summary>
    public static void Apply(Core.Renderer renderer)
    {
        if (!_inGame || _suspended || CaptureActive)
            return;

        var want = Desired(renderer);
        // Nothing is wanted and nothing was applied, so the override is not touched.
        if (want == null && _applied == null)
            return;

        // Logs only on a change, so repeated rebuilds at the same size stay quiet.
        if (!SameSize(want, _applied))
        {
            var window = renderer.SwapchainExtent;
            var message = want is { } size
                ? $"{SsaaAntiAliasing.LabelFor(ResolvedSamples)}: rendering the scene at {Describe(size)} for a {Describe(window)} window."
                : $"Rendering the scene at the window size again ({Describe(window)}).";
            Log(message);
        }

        // Writing null here returns the renderer to the window size. _applied mirrors the override
        // so that Active and Resume see the same value.
        renderer.ExtentOverride = want;
        _applied = want;
    }

    /// <summary>
    /// Puts the renderer back at the window size until Resume. Only runs on the main thread; returns false when already
    /// suspended or called from another thread.
    /// </summary>
    public static bool Suspend(Core.Renderer renderer)
    {
        if (_suspended || !Program.IsMainThread())
            return false;

        _suspended = true;
        // During a capture the override is not touched. _applied stays set either way, so Resume
        // can put it back.
        if (_applied != null && !CaptureActive)
            renderer.ExtentOverride = null;

        return true;
    }

    /// <summary>
    /// Clears the suspension and restores any applied size. Unlike Suspend, it has no thread check
    /// and runs even when nothing was suspended.
    /// </summary>
    public static void Resume(Core.Renderer renderer)
    {
        _suspended = false;
        if (_applied != null && !CaptureActive)
            renderer.ExtentOverride = _applied;
    }

    /// <summary>
    /// Turns supersampling off for the rest of the session and puts the render back at the window size.
    /// </summary>
    public static void Fail(string reason)
    {
        // Only the first failure logs and resets; later calls return here.
        if (_failed)
            return;

        _failed = true;
        Log($"{reason} SSAA is off for this session, using no anti aliasing.");

        // The rebuild brings the targets back to the cleared override. With no size applied,
        // nothing needs rebuilding.
        if (_applied != null && !CaptureActive)
        {
            Program.GetRenderer().ExtentOverride = null;
            Program.ScheduleRendererRebuild();
        }

        // Cleared even during a capture, so Active turns false. OnPrepareFrame then sees want null
        // and _applied null and returns early.
        _applied = null;
    }

    /// <summary>Whether ui pixel culling should run: the game's setting, but never while supersampling.</summary>
    public static bool UiPixelCulling() => GameSettings.UiPixelCulling() && !Active;

    public static void Log(string message) => Brutal.Logging.DefaultCategory.Log.Info($"[SSAA] {message}");

    /// <summary>The oversized size for the current setting, or null when not supersampling.</summary>
    private static VkExtent2D? Desired(Core.Renderer renderer)
    {
        var samples = SsaaAntiAliasing.SelectedSamples;
        if (_failed || samples is 0)
            return null;

        var swapchain = renderer.SwapchainExtent;
        // Resolve queries device limits and memory, so it only reruns when the sample count or
        // swapchain size changes. A cached null is returned as null.
        if (_resolvedValid && _resolvedSamples == samples && SameSize(_resolvedSwapchain, swapchain))
            return _resolved;

        _resolvedValid = true;
        _resolvedSamples = samples;
        _resolvedSwapchain = swapchain;
        _resolved = Resolve(renderer, swapchain, samples, out var used);
        // This can be lower than samples when 4x fell back to 2x, and 0 when nothing fit.
        ResolvedSamples = used;
        return _resolved;
    }

    /// <summary>
    /// Picks the largest supersampled size, from the setting down to 2x, that fits the device's image and framebuffer limits and
    /// its free video memory. Null when none fits.
    /// </summary>
    private static VkExtent2D? Resolve(Core.Renderer renderer, VkExtent2D window, int samples, out int used)
    {
        used = 0;
        // A zero or negative window size yields null, with used left at 0.
        if (window.Width <= 0 || window.Height <= 0)
            return null;

        var limits = renderer.PhysicalDevice.GetProperties().Limits;
        // One side limit, the smallest of the image and framebuffer limits, is checked against
        // both width and height.
        var fits2D = System.Math.Min(limits.MaxImageDimension2D, System.Math.Min(limits.MaxFramebufferWidth, limits.MaxFramebufferHeight));
        // Free memory is total minus used device-local memory. It is -1 when the query fails or
        // shows nothing free, and -1 skips the memory check below.
        var freeMemory = renderer.GetDeviceLocalMemoryUsage(out var local, out var total) && total.Bytes > local.Bytes
            ? (long)(total.Bytes - local.Bytes)
            : -1L;
        var current = renderer.Extent;
        // Pixels already allocated at the current extent are subtracted later, so only the growth
        // is charged against free memory.
        var now = (long)current.Width * current.Height;

        // Tries the selected count, then halves it: 4 then 2, or only 2. Any count below 2 skips
        // the loop and ends at the final null.
        for (var samplesPerPixel = samples; samplesPerPixel >= 2; samplesPerPixel /= 2)
        {
            var size = SizeFor(window, samplesPerPixel);
            var label = SsaaAntiAliasing.LabelFor(samplesPerPixel);

            if (size.Width > fits2D || size.Height > fits2D)
            {
                Log($"{label} needs {Describe(size)}, larger than this GPU's limit of {fits2D}.");
                continue;
            }

            // Example: a 1920 x 1080 window at 4x needs 3840 x 2160, which is 8,294,400 pixels.
            // From a current 2,073,600 pixels that is 6,220,800 more, and at 64 bytes each about
            // 379 MB.
            var needed = ((long)size.Width * size.Height - now) * BytesPerPixel;
            // Only 85 percent of free memory may be used. With 400 MB free the cap is 340 MB, so
            // the 379 MB case above falls back to 2x.
            if (freeMemory >= 0 && needed > freeMemory * 85 / 100)
            {
                Log($"{label} at {Describe(size)} needs about {needed / (1024 * 1024)} MB more video memory, but only about {freeMemory / (1024 * 1024)} MB is free.");
                continue;
            }

            if (samplesPerPixel != samples)
                Log($"Using {label} instead of {SsaaAntiAliasing.LabelFor(samples)}.");
            used = samplesPerPixel;
            return size;
        }

        Log($"SSAA cannot run at a {Describe(window)} window on this GPU. Using no anti aliasing.");
        return null;
    }

    private static VkExtent2D SizeFor(VkExtent2D window, int samples)
    {
        // Each side grows by the square root of the sample count: 2 for 4x, about 1.414 for 2x. A
        // 1920 x 1080 window at 2x becomes 2715 x 1527.
        var factor = samples == 4 ? 2.0 : System.Math.Sqrt(2.0);
        return new VkExtent2D((int)System.Math.Round(window.Width * factor), (int)System.Math.Round(window.Height * factor));
    }

    private static bool SameSize(VkExtent2D a, VkExtent2D b) => a.Width == b.Width && a.Height == b.Height;

    /// <summary>
    /// Two nulls count as equal; a null and a size do not.
    /// </summary>
    private static bool SameSize(VkExtent2D? a, VkExtent2D? b)
        => a is { } x && b is { } y ? SameSize(x, y) : a == null && b == null;

    private static string Describe(VkExtent2D size) => $"{size.Width} x {size.Height}";
}
