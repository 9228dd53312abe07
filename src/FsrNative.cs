/*
 * Binds the FidelityFX loader library at run time rather than through static imports, keeping its
 * four C entry points as unmanaged cdecl function pointers. Load must have succeeded before any of
 * those pointers is called, and IsLoaded reports whether it has. The constants are the numeric
 * values passed to or compared against that API. CheckLayout compares the managed sizes of the
 * mirrored structs with the sizes the API expects, so a caller can catch a layout mismatch.
 */
using System;
using System.Runtime.InteropServices;

namespace KSA.Mods.NewAA
{
  // Direct bindings to the FidelityFX API loader for Vulkan.
  internal static class FsrNative
  {
    public const string LoaderDll = "amd_fidelityfx_loader_vk.dll";
    public const string UpscalerDll = "amd_fidelityfx_upscaler_vk.dll";

    public const uint ReturnOk = 0;
    public const uint ReturnNoProvider = 4;
    public const ulong CreateContextBackendVk = 0x01000003;
    public const ulong CreateContextUpscale = 0x00010000;
    public const ulong CreateContextUpscaleVersion = 0x0001000B;
    public const ulong DispatchUpscale = 0x00010001;
    public const ulong QueryGetVersions = 4;
    public const ulong OverrideVersion = 5;
    public const ulong QueryGetProviderVersion = 6;
    /// <summary>
    /// Packs three fields, with 4 shifted to bit 22, 1 to bit 12 and 2 in the low bits, giving
    /// 16,781,314.
    /// </summary>
    public const uint UpscalerApiVersion = (4 << 22) | (1 << 12) | 2;
    /// <summary>
    /// Single-bit flags, meant to be combined with bitwise OR.
    /// </summary>
    public const uint EnableDepthInverted = 1U << 3;
    public const uint EnableNonLinearColorspace = 1u << 8;
    public const uint FlagNonLinearColorSrgb = 1u << 1;
    public const uint ResourceTypeTexture2D = 2;
    public const uint SurfaceFormatR8G8B8A8Unorm = 10;
    public const uint SurfaceFormatR16G16Float = 18;
    public const uint SurfaceFormatR32Float = 28;
    public const uint ResourceUsageReadOnly = 0;
    public const uint ResourceUsageUav = 2;
    public const uint ResourceUsageDepthTarget = 4;
    public const uint StateUnorderedAccess = 2;
    public const uint StatePixelComputeRead = 12;
    public const uint MessageTypeError = 0;

    /// <summary>
    /// Stays zero until Load finishes, so it doubles as the loaded flag.
    /// </summary>
    private static nint _handle;
    private static unsafe delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, void*, uint> _createContext;
    private static unsafe delegate* unmanaged[Cdecl]<nint*, void*, uint> _destroyContext;
    private static unsafe delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, uint> _query;
    private static unsafe delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, uint> _dispatch;

    public static bool IsLoaded => _handle != 0;

    // Loads the loader library once and binds its four entry points.
    public static unsafe void Load(string loaderPath)
    {
      // A second call does nothing once a handle is stored.
      if (_handle != 0)
        return;
      var handle = NativeLibrary.Load(loaderPath);
      // Each export is cast to a cdecl function pointer; NativeLibrary.GetExport throws if the
      // name is missing.
      _createContext = (delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, void*, uint>)
        NativeLibrary.GetExport(handle, "ffxCreateContext");
      _destroyContext = (delegate* unmanaged[Cdecl]<nint*, void*, uint>)
        NativeLibrary.GetExport(handle, "ffxDestroyContext");
      _query = (delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, uint>)
        NativeLibrary.GetExport(handle, "ffxQuery");
      _dispatch = (delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, uint>)
        NativeLibrary.GetExport(handle, "ffxDispatch");
      // Stored last, so if an export lookup throws, IsLoaded stays false and a later Load tries
      // again.
      _handle = handle;
    }

    // Compares the struct sizes with the ones the FSR API expects; null when all match.
    public static unsafe string CheckLayout()
    {
      // Each tuple pairs the C struct name with the managed size and the size the API expects.
      var expected = new (string Name, int Actual, int Expected)[]
      {
        ("ffxApiHeader", sizeof(FfxApiHeader), 16),
        ("FfxApiResourceDescription", sizeof(FfxApiResourceDescription), 32),
        ("FfxApiResource", sizeof(FfxApiResource), 48),
        ("ffxCreateBackendVKDesc", sizeof(FfxCreateBackendVkDesc), 40),
        ("ffxCreateContextDescUpscale", sizeof(FfxCreateContextDescUpscale), 48),
        ("ffxCreateContextDescUpscaleVersion", sizeof(FfxCreateContextDescUpscaleVersion), 24),
        ("ffxDispatchDescUpscale", sizeof(FfxDispatchDescUpscale), 432),
        ("ffxQueryDescGetVersions", sizeof(FfxQueryDescGetVersions), 56),
        ("ffxOverrideVersion", sizeof(FfxOverrideVersion), 24),
        ("ffxQueryGetProviderVersion", sizeof(FfxQueryGetProviderVersion), 32),
      };

      // Reports only the first mismatch, for example "FfxApiResource is 40 bytes, the FSR API
      // expects 48".
      foreach (var e in expected)
      {
        if (e.Actual != e.Expected)
          return e.Name + " is " + e.Actual + " bytes, the FSR API expects " + e.Expected;
      }

      return null;
    }
  }
}
