// Example host: does the mod loader's part (finds the [StarMapMod] class, calls its before-main and
// immediate-load methods), then runs a few frames of the game stand-in with the chosen method.
using System.Reflection;
using StarMap.API;

public static class HostProgram
{
    public static int Main(string[] args)
    {
        // All arguments are joined with spaces to form the method name, so a name of several words
        // works without quotes. With no arguments, FXAA is requested.
        var name = args.Length > 0 ? string.Join(' ', args) : "FXAA";
        var modAssembly = Assembly.Load("NewAA");
        // Single throws unless exactly one type in the assembly carries StarMapMod, so an assembly
        // with none or with two fails here.
        var modType = modAssembly.GetTypes().Single(t => t.GetCustomAttribute<StarMapModAttribute>() != null);
        var mod = Activator.CreateInstance(modType);
        Invoke<StarMapBeforeMainAttribute>(mod);
        var modFolder = Path.GetDirectoryName(modAssembly.Location);
        var game = KSA.Program.Boot(modFolder);
        Invoke<StarMapImmediateLoadAttribute>(mod, new Mod());

        var offered = KSA.GameSettings.GetAvailableAntiAliasingMethods().ToArray();
        var names = KSA.EnumCollections.AntiAliasingMethods;
        Console.WriteLine("Offered: " + string.Join(", ", offered.Select(m => names.NameOf((int)m))));
        // The requested name is compared with each offered method's name, ignoring case. If
        // nothing matches, the host returns exit code 2 before any frame runs.
        var chosen = offered.Where(m => string.Equals(names.NameOf((int)m), name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (chosen.Length == 0)
        {
            Console.Error.WriteLine($"'{name}' is not an anti-aliasing method the game offers.");
            return 2;
        }
        KSA.GameSettings.Current.AntiAliasingMethod = chosen[0];
        for (var frame = 0; frame < 4; frame++)
        {
            Console.WriteLine($"frame {frame}:");
            foreach (var line in game.RunFrame())
                Console.WriteLine("  " + line);
        }
        return 0;
    }

    /// <summary>
    /// GetMethods lists only public methods, and Single needs exactly one of them to carry T. The
    /// given arguments must fit that method's parameters, or Invoke throws.
    /// </summary>
    private static void Invoke<T>(object mod, params object[] args) where T : Attribute =>
        mod.GetType().GetMethods().Single(m => m.GetCustomAttribute<T>() != null).Invoke(mod, args);
}
