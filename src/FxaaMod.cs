using System.Reflection;
using HarmonyLib;

namespace KSA.Mods.NewAA;

/// <summary>
/// Entry point: registers the added anti aliasing method names and applies
/// the Harmony patches of this assembly.
/// </summary>
public static class FxaaMod
{
    private const string HarmonyId = "ksa.mod.newaa";

    public static void Initialize()
    {
        // Labels are registered before patching, so the added values already have names.
        AntiAliasingNames.Register();
        var harmony = new Harmony(HarmonyId);
        harmony.PatchAll(Assembly.GetExecutingAssembly());
    }
}
