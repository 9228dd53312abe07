// FSR's device features are only requested where its runtime exists (Windows), so the prefix that
// the start-up patch installs is called here the way Harmony calls it on CreateDevice.
using System.Runtime.InteropServices;
using Brutal.VulkanApi;
using HarmonyLib;
using Xunit;

public class FsrDeviceFeaturesTests
{
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct Chained { public int SType; public Chained* Next; public uint Member0, Member1, Member2, Member3; }

    [Fact]
    public unsafe void Features_are_chained_unless_a_core_struct_carries_them_or_the_extension_is_missing()
    {
        var gpu = new PhysicalDevice();
        gpu.AvailableExtensions.Add("VK_KHR_cooperative_matrix");
        var vulkan11 = new Chained { SType = 49 };
        var features = new VkPhysicalDeviceFeatures2 { SType = 1000059000, Next = &vulkan11 };
        var extensions = new HashSet<string>();
        object[] args = [gpu, features, extensions];
        AccessTools.Method(typeof(KSA.Mods.NewAA.FsrDeviceFeatures), "AddFeatures").Invoke(null, args);

        var chain = new Dictionary<int, Chained>();
        for (var link = (Chained*)((VkPhysicalDeviceFeatures2)args[1]).Next; link != null; link = link->Next)
            chain[link->SType] = *link;

        Assert.Equal(["VK_KHR_cooperative_matrix"], extensions);
        Assert.True(chain.ContainsKey(1000506000));
        Assert.False(chain.ContainsKey(1000201000));   // extension not offered
        Assert.False(chain.ContainsKey(1000083000));   // carried by the Vulkan 1.1 struct
        Assert.Equal((1u, 1u, 0u), (chain[1000082000].Member0, chain[1000082000].Member1, chain[1000082000].Member2));
    }
}
