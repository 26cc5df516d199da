using System.Reflection;
using System.Reflection.Emit;
using CalreTra.App.Services;

namespace CalreTra.App.Tests;

/// <summary>
/// A game folder that WowClientService accepts: its Wow.exe is a tiny managed assembly that
/// carries the file version 3.3.5.12340, which FileVersionInfo reads on Linux too.
/// </summary>
internal static class FakeClient
{
    public static WowClientDetection Create(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "Wow.exe"), Assembly("Wow", "3.3.5.12340"));
        var detection = new WowClientService().Validate(folder);
        if (!detection.IsDetected) throw new InvalidOperationException(detection.DisplayPath);
        return detection;
    }

    /// <summary>A small assembly whose file version reads as the given one.</summary>
    public static byte[] Assembly(string name, string fileVersion)
    {
        var version = new CustomAttributeBuilder(
            typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [fileVersion]);
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly, [version]);
        assembly.DefineDynamicModule(name);
        using var stream = new MemoryStream();
        assembly.Save(stream);
        return stream.ToArray();
    }
}
