using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Brutal.Numerics;
using Brutal.VulkanApi;

namespace KSA.Mods.NewAA;

/// <summary>
/// Native entry points of AMD's FidelityFX Super Resolution runtime
/// (amd_fidelityfx_loader_vk.dll + amd_fidelityfx_upscaler_vk.dll) and the
/// constants of its C API. The structures passed to it are blittable C#
/// copies of the API's structs; CheckLayout verifies their sizes.
/// </summary>
internal static class FsrNative
{
    public const string LoaderDll = "amd_fidelityfx_loader_vk.dll";
    public const string UpscalerDll = "amd_fidelityfx_upscaler_vk.dll";

    /// <summary>
    /// FsrUpscaler.Dispatch also returns ReturnNoProvider when no context exists, so callers get
    /// one code for "nothing to dispatch to".
    /// </summary>
    public const uint ReturnOk = 0;
    public const uint ReturnNoProvider = 4;

    // StructureType tags (sType) of the FSR API.
    public const ulong CreateContextBackendVk = 0x01000003;
    public const ulong CreateContextUpscale = 0x00010000;
    public const ulong CreateContextUpscaleVersion = 0x0001000B;
    public const ulong DispatchUpscale = 0x00010001;
    public const ulong QueryGetVersions = 0x00000004;
    public const ulong OverrideVersion = 0x00000005;
    public const ulong QueryGetProviderVersion = 0x00000006;

    public const uint UpscalerApiVersion = 0x01001002u;

    // Upscale create flags (FFX_UPSCALE_ENABLE_*).
    public const uint EnableDepthInverted = 1u << 3;
    public const uint EnableNonLinearColorspace = 1u << 8;

    // Per-resource FSR flags (FfxApiResource::flags).
    public const uint FlagNonLinearColorSrgb = 0x2; // scene color is sRGB encoded

    // FfxApiResourceType::FFX_API_RESOURCE_TYPE_TEXTURE2D
    public const uint ResourceTypeTexture2D = 0x2;

    // FfxApiSurfaceFormat values:
    public const uint SurfaceFormatR8G8B8A8Unorm = 10; // color
    public const uint SurfaceFormatR16G16Float = 18; // motion vectors
    public const uint SurfaceFormatR32Float = 28; // depth

    // ffxApiResourceUsage FFX_API_RESOURCE_USAGE_*
    public const uint ResourceUsageReadOnly = 0x0;
    public const uint ResourceUsageUav = 0x00000002;
    public const uint ResourceUsageDepthTarget = 0x00000004;

    // ffxApiResourceState FFX_API_RESOURCE_STATE_*: the inputs are read by
    // pixel and compute shaders, the output is written as UAV.
    public const uint StateUnorderedAccess = 0x2;
    public const uint StatePixelComputeRead = 0x8 | 0x4;

    // Message type FFX_API_MESSAGE_TYPE_ERROR (0 = error, 1 = warning).
    public const uint MessageTypeError = 0;

    /* ---- function table (ffx_api.h) ------------------------------- */

    private static nint _handle;
    /// <summary>
    /// Load fills these from the loader's exports. Before Load they are null function pointers, so
    /// no call may come first.
    /// </summary>
    internal static unsafe delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, void*, uint> _createContext;
    internal static unsafe delegate* unmanaged[Cdecl]<nint*, void*, uint> _destroyContext;
    internal static unsafe delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, uint> _query;
    internal static unsafe delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, uint> _dispatch;

    public static bool IsLoaded => _handle != nint.Zero;

    public static unsafe void Load(string loaderPath)
    {
        // A second Load does nothing, so the first loaded path wins.
        if (_handle != nint.Zero) return;
        var lib = NativeLibrary.Load(loaderPath);
        _createContext = (delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, void*, uint>)NativeLibrary.GetExport(lib, "ffxCreateContext");
        _destroyContext = (delegate* unmanaged[Cdecl]<nint*, void*, uint>)NativeLibrary.GetExport(lib, "ffxDestroyContext");
        _query = (delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, uint>)NativeLibrary.GetExport(lib, "ffxQuery");
        _dispatch = (delegate* unmanaged[Cdecl]<nint*, FfxApiHeader*, uint>)NativeLibrary.GetExport(lib, "ffxDispatch");
        // Set last: if any GetExport throws, IsLoaded stays false even though the library itself
        // is already loaded.
        _handle = lib;
    }

    /// <summary>
    /// The FSR structures are rebuilt byte for byte from the FSR headers; a
    /// wrong struct layout means a crash or hang, so FSR is not started when
    /// a size differs (null when every struct matches).
    /// </summary>
    public static unsafe string? CheckLayout()
    {
        (string Name, int Actual, int Expected)[] sizes =
        [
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
        ];
        // The expected sizes assume 8-byte pointers, so they only hold in a 64-bit process. Only
        // the first mismatch is reported.
        foreach (var (name, actual, expected) in sizes)
            if (actual != expected)
                return $"{name} is {actual} bytes, the FSR API expects {expected}";
        return null;
    }
}

internal static class FsrApi
{
    /// <summary>
    /// ffxQuery for the upscaler versions the loader offers on this GPU:
    /// the first query reads the count, the second the ids and names.
    /// </summary>
    public static unsafe uint QueryVersions(FfxVkDeviceContext device, List<(ulong Id, string Name)> versions)
    {
        // The first call leaves VersionIds and VersionNames null, so only count is filled. The
        // second call passes buffers of that size.
        ulong count = 0;
        var desc = new FfxQueryDescGetVersions
        {
            Header = new FfxApiHeader { Type = FsrNative.QueryGetVersions },
            CreateDescType = FsrNative.CreateContextUpscale,
            Device = &device,
            OutputCount = &count,
        };
        var ret = FsrNative._query(null, &desc.Header);
        if (ret != FsrNative.ReturnOk || count == 0)
            return ret;

        // These buffers live on this method's stack, so the name pointers are copied into strings
        // before returning.
        ulong* ids = stackalloc ulong[(int)count];
        byte** names = stackalloc byte*[(int)count];
        desc.VersionIds = ids;
        desc.VersionNames = names;
        ret = FsrNative._query(null, &desc.Header);
        if (ret != FsrNative.ReturnOk)
            return ret;
        for (ulong i = 0; i < count; i++)
        {
            // A null or undecodable name becomes "?" so every id still gets an entry.
            var name = names[i] != null ? Marshal.PtrToStringUTF8((nint)names[i]) ?? "?" : "?";
            versions.Add((ids[i], name));
        }
        return ret;
    }

    /// <summary>
    /// The API takes a pointer to the handle, so the parameter's address is passed and the caller's
    /// copy is unchanged.
    /// </summary>
    public static unsafe void DestroyContext(nint context) => FsrNative._destroyContext(&context, null);

    /// <summary>
    /// The backend and upscaler the runtime selected for this context
    /// (FfxQueryDescGetProviderVersion), for the startup log.
    /// </summary>
    public static unsafe string ProviderName(nint context)
    {
        var desc = new FfxQueryGetProviderVersion { Header = new FfxApiHeader { Type = FsrNative.QueryGetProviderVersion } };
        // Falls back to fixed labels when the query fails or returns no name. The result only
        // feeds the log.
        return FsrNative._query(&context, &desc.Header) == FsrNative.ReturnOk && desc.VersionName != null
            ? Marshal.PtrToStringUTF8((nint)desc.VersionName) ?? "FSR"
            : "FSR (version unknown)";
    }

    public static unsafe uint Dispatch(nint context, nint commandBuffer,
        nint color, nint depth, nint motion, nint output,
        uint width, uint height, float jitterX, float jitterY, bool reset, float frameTimeMs,
        float cameraNear, float cameraFar, float fovVertical)
    {
        // Render size equals upscale size, so FSR only anti-aliases at native resolution. The
        // motion vector scale is the image size; e.g. at 1920 x 1080 a horizontal UV motion of
        // 0.01 becomes 19.2 pixels. Sharpening is off and pre-exposure is 1.
        var desc = new FfxDispatchDescUpscale
        {
            Header = new FfxApiHeader { Type = FsrNative.DispatchUpscale },
            CommandList = (void*)commandBuffer,
            Color = FfxApiResource.Image2D(color, FsrNative.SurfaceFormatR8G8B8A8Unorm, width, height,
                FsrNative.ResourceUsageReadOnly, FsrNative.StatePixelComputeRead),
            Depth = FfxApiResource.Image2D(depth, FsrNative.SurfaceFormatR32Float, width, height,
                FsrNative.ResourceUsageDepthTarget, FsrNative.StatePixelComputeRead),
            MotionVectors = FfxApiResource.Image2D(motion, FsrNative.SurfaceFormatR16G16Float, width, height,
                FsrNative.ResourceUsageReadOnly, FsrNative.StatePixelComputeRead),
            Output = FfxApiResource.Image2D(output, FsrNative.SurfaceFormatR8G8B8A8Unorm, width, height,
                FsrNative.ResourceUsageUav, FsrNative.StateUnorderedAccess),
            JitterOffset = new FfxApiFloatCoords2D(jitterX, jitterY),
            // The motion vectors are in UV units; the scale converts them to pixels.
            MotionVectorScale = new FfxApiFloatCoords2D(width, height),
            RenderSize = new FfxApiDimensions2D(width, height),
            UpscaleSize = new FfxApiDimensions2D(width, height),
            EnableSharpening = 0,
            Sharpness = 0f,
            FrameTimeDelta = frameTimeMs,
            PreExposure = 1f,
            Reset = reset ? (byte)1 : (byte)0,
            CameraNear = cameraNear,
            CameraFar = cameraFar,
            CameraFovAngleVertical = fovVertical,
            ViewSpaceToMetersFactor = 1f,
            Flags = FsrNative.FlagNonLinearColorSrgb,
        };
        return FsrNative._dispatch(&context, &desc.Header);
    }
}

/// <summary>
/// Width then Height, 8 bytes, in the C struct's field order. Reordering the fields changes the
/// layout handed to FSR.
/// </summary>
internal struct FfxApiDimensions2D
{
    public uint Width, Height;
    public FfxApiDimensions2D(uint width, uint height) { Width = width; Height = height; }
}

/// <summary>
/// X then Y, 8 bytes, in the C struct's field order.
/// </summary>
internal struct FfxApiFloatCoords2D
{
    public float X, Y;
    public FfxApiFloatCoords2D(float x, float y) { X = x; Y = y; }
}

/// <summary>
/// FfxApiResource: points at the VkImage and carries its FSR description
/// (format, size, usage) and the state the image is handed over in.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 48)]
internal struct FfxApiResource
{
    /// <summary>
    /// Offsets assume 8-byte pointers: the 32-byte description follows the pointer at 8, State sits
    /// at 40, and 4 bytes of padding bring the size to 48.
    /// </summary>
    [FieldOffset(0)] public unsafe void* Resource;
    [FieldOffset(8)] public FfxApiResourceDescription Description;
    [FieldOffset(40)] public uint State;

    /// <summary>
    /// Every resource is described as one 2D image with depth 1 and a single mip. The description's
    /// flags field is always 0 here.
    /// </summary>
    public static unsafe FfxApiResource Image2D(nint image, uint format, uint width, uint height, uint usage, uint state)
        => new()
        {
            Resource = (void*)image,
            Description = new FfxApiResourceDescription
            {
                Type = FsrNative.ResourceTypeTexture2D,
                Format = format,
                Width = width,
                Height = height,
                Depth = 1,
                MipCount = 1,
                Flags = 0,
                Usage = usage,
            },
            State = state,
        };
}
