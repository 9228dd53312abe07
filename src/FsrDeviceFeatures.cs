/*
 * Holds, as data, the Vulkan feature structures the FSR runtime may use, and hooks the engine's
 * device creation so that they can be requested. Apply patches CreateDevice only when an FSR
 * runtime exists for this system, and it must run before the engine creates its device to have any
 * effect. Each Wanted entry names a structure type, the device extensions that supply it, the core
 * feature struct that also carries its members, and its VkBool32 member names. GenericFeatures and
 * BaseStructure mirror the sType and pNext header that Vulkan's extensible structs share.
 */
using System;
using System.Collections.Generic;
using Brutal.VulkanApi;
using Core;
using HarmonyLib;

namespace KSA.Mods.NewAA
{
  // Enables the device features the FSR runtime may use, through a Harmony prefix on the
  // engine's device creation.
  internal static class FsrDeviceFeatures
  {
    private const string HarmonyId = "ksa.mod.newaa.fsrdevice";

    // Structure types of the core Vulkan 1.1 and 1.2 feature structs.
    private const int Vulkan11Features = 49;
    private const int Vulkan12Features = 51;

    private readonly struct FeatureStruct
    {
      public readonly int SType;
      public readonly string[] Extensions; // device extensions that provide the struct
      public readonly int CoveredBy;       // the core feature struct that also carries these members, or 0
      public readonly string[] Members;    // VkBool32 member names

      public FeatureStruct(int sType, string[] extensions, int coveredBy, params string[] members)
      {
        SType = sType;
        Extensions = extensions;
        CoveredBy = coveredBy;
        Members = members;
      }
    }

    /// <summary>
    /// The header is followed by four 32-bit flags; the longest Members list in Wanted, the 16-bit
    /// storage entry, has four names.
    /// </summary>
    private struct GenericFeatures
    {
      public int SType;
      public unsafe void* Next;
      public uint Member0;
      public uint Member1;
      public uint Member2;
      public uint Member3;
    }

    /// <summary>
    /// Just the two-field header, with Next typed so a pNext chain can be walked link by link.
    /// </summary>
    private struct BaseStructure
    {
      public int SType;
      public unsafe BaseStructure* Next;
    }

    // A missing or changed method is reported on the console rather than failing the mod.
    public static void Apply()
    {
      if (!FsrAntiAliasing.RuntimeExistsForThisSystem)
        return;
      try
      {
        var target = CreateDeviceMethod();
        if (target == null)
        {
          Console.Error.WriteLine("[FSR] Core.PhysicalDeviceExtensions.CreateDevice not found. FSR may use features the device lacks.");
          return;
        }
        new Harmony(HarmonyId).Patch(target, prefix: new HarmonyMethod(typeof(FsrDeviceFeatures), nameof(AddFeatures)));
      }
      catch (Exception ex)
      {
        Console.Error.WriteLine("[FSR] Could not patch device creation: " + ex.Message);
      }
    }

    // The engine's device creation, which the FSR features and the DLAA extensions both hook.
    internal static System.Reflection.MethodInfo CreateDeviceMethod()
    {
      // The overload is matched by its exact parameter types; the features argument is passed by
      // reference, hence MakeByRefType.
      return AccessTools.Method(typeof(PhysicalDeviceExtensions), "CreateDevice", new[]
      {
        typeof(PhysicalDevice),
        typeof(VkPhysicalDeviceFeatures2).MakeByRefType(),
        typeof(ReadOnlySpan<VkDeviceQueueCreateInfo>),
        typeof(HashSet<string>),
      });
    }

    /// <summary>
    /// A shared empty extension list for the entries whose members a core struct named in CoveredBy
    /// also carries.
    /// </summary>
    private static readonly string[] CoreVulkan = Array.Empty<string>();

    /// <summary>
    /// Extension-only entries have CoveredBy 0; every other entry names the Vulkan 1.1 or 1.2 core
    /// struct.
    /// </summary>
    private static readonly FeatureStruct[] Wanted =
    {
      new FeatureStruct(
        1000201000,
        new[] { "VK_KHR_compute_shader_derivatives", "VK_NV_compute_shader_derivatives" },
        0,
        "computeDerivativeGroupQuads",
        "computeDerivativeGroupLinear"),
      new FeatureStruct(
        1000082000,
        CoreVulkan,
        Vulkan12Features,
        "shaderFloat16",
        "shaderInt8"),
      new FeatureStruct(
        1000083000,
        CoreVulkan,
        Vulkan11Features,
        "storageBuffer16BitAccess",
        "uniformAndStorageBuffer16BitAccess",
        "storagePushConstant16",
        "storageInputOutput16"),
      new FeatureStruct(
        1000177000,
        CoreVulkan,
        Vulkan12Features,
        "storageBuffer8BitAccess",
        "uniformAndStorageBuffer8BitAccess",
        "storagePushConstant8"),
      new FeatureStruct(
        1000211000,
        CoreVulkan,
        Vulkan12Features,
        "vulkanMemoryModel",
        "vulkanMemoryModelDeviceScope",
        "vulkanMemoryModelAvailabilityVisibilityChains"),
      new FeatureStruct(
        1000506000,
        new[] { "VK_KHR_cooperative_matrix" },
        0,
        "cooperativeMatrix",
        "cooperativeMatrixRobustBufferAccess"),
      new FeatureStruct(
        1000567000,
        new[] { "VK_EXT_shader_float8" },
        0,
        "shaderFloat8",
        "shaderFloat8CooperativeMatrix"),
    };

    /// <summary>
    /// Harmony prefix on CreateDevice: for each wanted struct whose extension the device offers (or
    /// that is core), its members are turned on in the struct already chained, or a new struct is
    /// chained with them on. Members of a struct covered by a chained core struct are left to it.
    /// </summary>
    private static unsafe void AddFeatures(PhysicalDevice __0, ref VkPhysicalDeviceFeatures2 __1, HashSet<string> __3)
    {
      foreach (var wanted in Wanted)
      {
        var extension = wanted.Extensions.FirstOrDefault(__0.AvailableExtensions.Contains);
        if (wanted.Extensions.Length > 0 && extension == null)
          continue;
        BaseStructure* found = null, covered = null;
        for (var link = (BaseStructure*)__1.Next; link != null; link = link->Next)
        {
          if (link->SType == wanted.SType) found = link;
          if (wanted.CoveredBy != 0 && link->SType == wanted.CoveredBy) covered = link;
        }
        if (covered != null)
          continue;
        var features = (GenericFeatures*)found;
        if (features == null)
        {
          features = (GenericFeatures*)System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)sizeof(GenericFeatures));
          features->SType = wanted.SType;
          features->Next = __1.Next;
          __1.Next = features;
        }
        uint* members = &features->Member0;
        for (var i = 0; i < wanted.Members.Length; i++)
          members[i] = 1;
        if (extension != null)
          __3.Add(extension);
      }
    }
  }
}
