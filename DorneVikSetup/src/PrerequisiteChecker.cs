/*
 * Checks the installed DorneVik executable and its recovery copy, which the install keeps in the
 * recovery folder beside the app. A file passes when it is a readable .NET program whose assembly
 * is DorneVik; a damaged or truncated file fails with the reason.
 */
using System.Reflection;

namespace DorneVik.Setup;

public sealed record IntegrityResult(bool Valid, string Message);

public static class PrerequisiteChecker
{
    public static string RecoveryExecutable() => Path.Combine(AppContext.BaseDirectory, "recovery", "DorneVik.exe");

    public static IntegrityResult ValidateRecoveryIntegrity() => ValidateFileIntegrity(RecoveryExecutable());

    public static IntegrityResult ValidateFileIntegrity(string path)
    {
        if (!File.Exists(path))
            return new(false, path + " is missing.");
        try
        {
            var name = AssemblyName.GetAssemblyName(path);
            return name.Name == "DorneVik"
                ? new(true, $"DorneVik {name.Version} ({new FileInfo(path).Length:N0} bytes)")
                : new(false, $"{Path.GetFileName(path)} holds {name.Name}, not DorneVik.");
        }
        catch (Exception ex) when (ex is BadImageFormatException or IOException or UnauthorizedAccessException)
        {
            return new(false, $"{Path.GetFileName(path)} is damaged: {ex.Message}");
        }
    }
}
