using Core;

namespace KSA.Mods.NewAA;

/// <summary>Per-frame capture of the celestial bodies' camera-relative motion for the body motion pass.</summary>
internal static class DlaaBodies
{
    private static readonly Dictionary<Celestial, float4> Previous = [];
    private static readonly List<DlaaBodyMotion> Captured = [];
    private static int _frame = -1;

    public static IEnumerable<DlaaBodyMotion> Draws => Captured;

    /// <summary>Once per frame; a reset forgets the previous positions so no body gets motion from before it.</summary>
    public static void Capture(int frame, Camera camera, bool reset, float3 translation)
    {
        if (frame == _frame)
            return;
        _frame = frame;
        if (reset)
            Previous.Clear();
        Captured.Clear();
        foreach (var body in Universe.Celestials)
        {
            var relative = body.PositionEcl - camera.PositionEcl;
            var current = new float4(float3.Pack(ref relative), (float)body.Radius);
            // Previous stays relative to last frame's camera, the space PrevViewProjection takes; a
            // body without one is taken to stand still while the camera moved by translation.
            var previous = Previous.TryGetValue(body, out var last)
                ? last
                : new float4(current.X + translation.X, current.Y + translation.Y, current.Z + translation.Z, current.W);
            Captured.Add(new DlaaBodyMotion { Current = current, Previous = previous });
            Previous[body] = current;
        }
    }
}

/// <summary>Adds the device extensions the DLAA runtime needs when the game creates its Vulkan device.</summary>
internal static class DlaaDeviceExtensions
{
    private const string HarmonyId = "ksa.mod.newaa.dlaadevice";

    private static readonly string[] Wanted = ["VK_NVX_binary_import", "VK_NVX_image_view_handle", "VK_KHR_push_descriptor"];

    public static void Apply()
    {
        try
        {
            var target = FsrDeviceFeatures.CreateDeviceMethod();
            if (target == null)
            {
                Console.Error.WriteLine("[DLAA] Core.PhysicalDeviceExtensions.CreateDevice not found. DLAA may lack its device extensions.");
                return;
            }
            new Harmony(HarmonyId).Patch(target, prefix: new HarmonyMethod(typeof(DlaaDeviceExtensions), nameof(AddExtensions)));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[DLAA] Could not patch device creation: " + ex.Message);
        }
    }

    /// <summary>Only extensions the device offers are requested, so device creation cannot fail on them.</summary>
    private static void AddExtensions(PhysicalDevice __0, HashSet<string> __3)
    {
        foreach (var extension in Wanted)
            if (__0.AvailableExtensions.Contains(extension))
                __3.Add(extension);
    }
}
