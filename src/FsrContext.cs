using System.Runtime.InteropServices;
using Brutal.VulkanApi;

namespace KSA.Mods.NewAA;

/// <summary>Every FSR API struct starts with this header: its structure type and the next link of the chain.</summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
internal unsafe struct FfxApiHeader
{
    [FieldOffset(0)] public ulong Type;
    [FieldOffset(8)] public FfxApiHeader* Next;
}

/// <summary>Type, format, size, mip count, flags and usage of one FSR resource.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FfxApiResourceDescription
{
    public uint Type, Format, Width, Height, Depth, MipCount, Flags, Usage;
}

/// <summary>Hands the engine's Vulkan device to the FSR runtime.</summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
internal struct FfxCreateBackendVkDesc
{
    [FieldOffset(0)] public FfxApiHeader Header;
    [FieldOffset(16)] public FfxVkDeviceContext VkDeviceContext;
}

[StructLayout(LayoutKind.Explicit, Size = 48)]
internal unsafe struct FfxCreateContextDescUpscale
{
    [FieldOffset(0)] public FfxApiHeader Header;
    [FieldOffset(16)] public uint Flags;
    [FieldOffset(20)] public FfxApiDimensions2D MaxRenderSize;
    [FieldOffset(28)] public FfxApiDimensions2D MaxUpscaleSize;
    [FieldOffset(40)] public delegate* unmanaged[Cdecl]<uint, char*, void> FpMessage;
}

[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct FfxCreateContextDescUpscaleVersion
{
    [FieldOffset(0)] public FfxApiHeader Header;
    [FieldOffset(16)] public ulong Version;
}

internal sealed partial class FsrUpscaler
{
    /// <summary>
    /// Creates the native-AA context at the given size: the upscale description chained to the
    /// API version, the Vulkan backend and, when versionId is not 0, a version override.
    /// </summary>
    private unsafe uint Create(uint width, uint height, ulong versionId)
    {
        var overrideVersion = new FfxOverrideVersion
        {
            Header = new FfxApiHeader { Type = FsrNative.OverrideVersion },
            VersionId = versionId,
        };
        var backend = new FfxCreateBackendVkDesc
        {
            Header = new FfxApiHeader
            {
                Type = FsrNative.CreateContextBackendVk,
                Next = versionId != 0 ? &overrideVersion.Header : null,
            },
            VkDeviceContext = FsrRuntime.Device,
        };
        var version = new FfxCreateContextDescUpscaleVersion
        {
            Header = new FfxApiHeader { Type = FsrNative.CreateContextUpscaleVersion, Next = &backend.Header },
            Version = FsrNative.UpscalerApiVersion,
        };
        var upscale = new FfxCreateContextDescUpscale
        {
            Header = new FfxApiHeader { Type = FsrNative.CreateContextUpscale, Next = &version.Header },
            Flags = FsrNative.EnableDepthInverted | FsrNative.EnableNonLinearColorspace,
            MaxRenderSize = new FfxApiDimensions2D(width, height),
            MaxUpscaleSize = new FfxApiDimensions2D(width, height),
            FpMessage = &OnMessage,
        };
        nint context = 0;
        var returnCode = FsrNative._createContext(&context, &upscale.Header, null);
        if (returnCode == FsrNative.ReturnOk)
            _context = context;
        return returnCode;
    }
}

internal static partial class FsrRuntime
{
    /// <summary>vkGetDeviceProcAddr, looked up through the engine's vkGetInstanceProcAddr; 0 when either is absent.</summary>
    private static unsafe nint EngineGetDeviceProcAddr(VkInstance instance)
    {
        var getInstanceProcAddr = Vulkan.GetInstanceProcAddr.Invoke;
        if (getInstanceProcAddr == null)
            return 0;
        fixed (byte* name = "vkGetDeviceProcAddr"u8)
            return getInstanceProcAddr(instance, name);
    }
}
