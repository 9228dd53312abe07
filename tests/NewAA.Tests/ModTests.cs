// Boots the game stand-in once with the mod loaded the way the mod loader does it; Harmony patches
// are process-wide, so every test shares the one game and switches the selected method.
using System.Reflection;
using Brutal.Logging;
using Brutal.VulkanApi;
using KSA;
using StarMap.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts one game with the mod loaded and lets each test pick an anti-aliasing method by its
/// display name, then compare the text lines that a frame prints. The constructor first runs the
/// mod's before-main hook, then boots the game on a GPU offering two DLAA extensions, then runs the
/// immediate-load hook. Frame changes the global GameSettings.Current, so results depend on the
/// shared game state. That is why the assembly turns off parallel tests.
/// </summary>
public sealed class GameFixture
{
    public Program Game { get; }

    public GameFixture()
    {
        // The stand-in nvidia-smi describes an RTX GPU, so DLAA reaches the stand-in NGX wrapper.
        var stubs = AppContext.BaseDirectory;
        // Walks up from the build output folder until a folder holding stubs/nvidia-smi is found.
        // If none exists, GetDirectoryName reaches null at the root and Path.Combine throws.
        while (!File.Exists(Path.Combine(stubs, "stubs", "nvidia-smi")))
            stubs = Path.GetDirectoryName(stubs);
        // Putting the stub folder first on PATH makes its nvidia-smi win over any real one
        // installed on the machine.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("STUBS_GPU", "NVIDIA GeForce RTX 4070, 8.9");
        var modAssembly = typeof(KSA.Mods.NewAA.FxaaMod).Assembly;
        // Single throws unless exactly one type in the mod assembly carries StarMapModAttribute.
        var mod = Activator.CreateInstance(modAssembly.GetTypes().Single(t => t.GetCustomAttribute<StarMapModAttribute>() != null));
        // Runs before Program.Boot, so its effects are in place when the device is created, which
        // Device_gets_the_DLAA_extensions_the_GPU_has relies on.
        Invoke<StarMapBeforeMainAttribute>(mod);
        var gpu = new PhysicalDevice();
        // VK_NVX_binary_import is deliberately not offered, so the device test can check that only
        // offered extensions get enabled.
        gpu.AvailableExtensions.Add("VK_NVX_image_view_handle");
        gpu.AvailableExtensions.Add("VK_KHR_push_descriptor");
        var folder = Path.GetDirectoryName(modAssembly.Location);
        Game = Program.Boot(folder, gpu);
        Invoke<StarMapImmediateLoadAttribute>(mod, new Mod());
    }

    /// <summary>
    /// Single requires exactly one public method with the attribute. The arguments pass through
    /// unchanged: none for before-main, and one new Mod for immediate load.
    /// </summary>
    private static void Invoke<T>(object mod, params object[] args) where T : Attribute =>
        mod.GetType().GetMethods().Single(m => m.GetCustomAttribute<T>() != null).Invoke(mod, args);

    /// <summary>Selects the method by its label and returns the lines of the third frame.</summary>
    public List<string> Frame(string label)
    {
        var names = EnumCollections.AntiAliasingMethods;
        // Single throws when no available method, or more than one, has the given name, so a label
        // such as "SSAA 2x" must match exactly.
        GameSettings.Current.AntiAliasingMethod = GameSettings.GetAvailableAntiAliasingMethods().ToArray().Single(m => names.NameOf((int)m) == label);
        // The lines of the first two frames after the switch are thrown away, and only the third
        // frame's lines are returned.
        Game.RunFrame();
        Game.RunFrame();
        return Game.RunFrame();
    }
}

public class ModTests(GameFixture fixture) : IClassFixture<GameFixture>
{
    [Fact]
    public void Mod_methods_are_offered_by_name()
    {
        var names = EnumCollections.AntiAliasingMethods;
        var offered = GameSettings.GetAvailableAntiAliasingMethods().ToArray().Select(m => names.NameOf((int)m)).ToList();
        // The whole ordered list is compared: the engine's own methods come first, then the mod's
        // six.
        Assert.Equal(["None", "Cmaa2", "Msaa2x", "Msaa4x", "Msaa8x", "FXAA", "SMAA", "TAA", "DLAA", "SSAA 2x", "SSAA 4x"], offered);
        // TAA sits eighth in the offered list, at index 7, so NameOf maps the integer value 7 to
        // it.
        Assert.Equal("TAA", names.NameOf(7));
    }

    [Fact]
    public void Device_gets_the_DLAA_extensions_the_GPU_has()
    {
        var enabled = Program.GetRenderer().Device.EnabledExtensions;
        Assert.Contains("VK_NVX_image_view_handle", enabled);
        Assert.Contains("VK_KHR_push_descriptor", enabled);
        // The fixture's GPU never offered this extension, so it must stay off.
        Assert.DoesNotContain("VK_NVX_binary_import", enabled);
        // This comes from the stub device's default extension list, not from the fixture.
        Assert.Contains("VK_KHR_swapchain", enabled);
    }

    [Fact]
    public void Fxaa_replaces_the_engine_blit()
    {
        var lines = fixture.Frame("FXAA");
        Assert.Contains("pass ScreenspaceVert+FxaaFrag -> Swapchain 1280x720 push FxaaData", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("engine"));
    }

    [Fact]
    public void Smaa_runs_edges_weights_then_blend()
    {
        var lines = fixture.Frame("SMAA");
        var edges = lines.FindIndex(l => l.Contains("SmaaEdgeFrag"));
        var weights = lines.FindIndex(l => l.Contains("SmaaWeightsFrag"));
        var blend = lines.FindIndex(l => l.Contains("-> Swapchain"));
        Assert.True(edges >= 0 && edges < weights && weights < blend, string.Join('\n', lines));
        Assert.Contains("SmaaBlend", lines[blend]);
    }

    [Fact]
    public void Ssaa_renders_larger_and_resolves_to_the_window()
    {
        var lines = fixture.Frame("SSAA 2x");
        // SSAA 2x doubles the pixel count by scaling each side by about √2: 1280 × 1.414 ≈ 1810
        // and 720 × 1.414 ≈ 1018.
        Assert.Equal("scene 1810x1018", lines[0]);
        Assert.Contains("pass TaaVert+SsaaResolveFrag -> Swapchain 1280x720 push SsaaResolveData", lines);

        // Leaving SSAA gives the scene its window size back.
        Assert.Equal("scene 1280x720", fixture.Frame("FXAA")[0]);
    }

    [Fact]
    public void Taa_resolves_with_history_and_draws_the_overlays_after_it()
    {
        var lines = fixture.Frame("TAA");
        var resolve = lines.IndexOf("pass TaaVert+TaaResolveFrag -> DLAA Viewport 0 TAA Output 1280x720 push TaaData");
        Assert.True(resolve >= 0, string.Join('\n', lines));
        // The TAA resolve writes twice, once to Output and once to History, and the History copy
        // is what the next frame reads back.
        Assert.Contains("pass TaaVert+TaaResolveFrag -> DLAA Viewport 0 TAA History 1280x720 push TaaData", lines);
        // Comparing indexes checks that the star overlay push comes after the resolve, not only
        // that it appears somewhere.
        Assert.True(lines.IndexOf("push DlaaStarPush to Vertex") > resolve);
        // The game's star, celestial-body and orbit-line draws are replaced by the mod's overlays.
        Assert.DoesNotContain(lines, l => l is "draw 4 vertices x 1000 instances" or "draw 4 vertices x 8 instances" or "draw 64 vertices x 1 instances");
        Assert.Contains("draw 10 vertices x 8 instances", lines);
        Assert.True(lines.IndexOf("push DlaaLinePush to Vertex, Fragment") > resolve);
        // Only the final pass is checked, and that pass must be the line-combine step writing to
        // the swapchain.
        Assert.EndsWith("DlaaLineCombineFrag -> Swapchain 1280x720 push FxaaData", lines.Last(l => l.StartsWith("pass")));
    }

    [Fact]
    public void Dlaa_on_an_RTX_GPU_evaluates_natively_and_composites_the_mod_passes()
    {
        var lines = fixture.Frame("DLAA");
        // DefaultCategory.Log.Lines collects messages across the whole run, so this line may come
        // from an earlier frame and not only from this one.
        Assert.Contains("[DLAA] create 0x1, evaluate 0x1, DLAA running.", DefaultCategory.Log.Lines);
        Assert.Contains("pass TaaVert+DlaaMotionFrag -> DLAA Viewport 0 Motion 1280x720 push DlaaMotionData", lines);
        Assert.EndsWith("DlaaLineCombineFrag -> Swapchain 1280x720 push FxaaData", lines.Last(l => l.StartsWith("pass")));
        Assert.DoesNotContain(lines, l => l.StartsWith("engine"));
    }

    [Fact]
    public void Engine_methods_keep_the_engine_passes()
    {
        var lines = fixture.Frame("Cmaa2");
        Assert.Contains("engine Cmaa2 prepare", lines);
        Assert.Contains("engine composite Cmaa2 -> Swapchain 1280x720", lines);
        // The engine methods must produce no mod "pass" lines at all.
        Assert.DoesNotContain(lines, l => l.StartsWith("pass"));
    }
}
