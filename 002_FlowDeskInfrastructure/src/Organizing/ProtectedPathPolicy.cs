/*
 * Decides whether a path lies where automatic organizing must not act. The system and program
 * folders and the roaming and local application data folders are protected together with
 * everything below them. The user profile folder is protected only as the folder itself.
 */
namespace FlowDesk.Infrastructure.Organizing;

public static class ProtectedPathPolicy
{
    public static bool IsProtected(string path)
    {
        // Trailing separators are trimmed on both the path and the roots, so C:\Windows\ and
        // C:\Windows compare equal.
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var protectedRoots = new[]
        {
            (Root: Environment.GetFolderPath(Environment.SpecialFolder.Windows), Deep: true),
            (Root: Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Deep: true),
            (Root: Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Deep: true),
            (Root: Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Deep: true),
            (Root: Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Deep: true),
            (Root: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Deep: false)
        }.Where(value => !string.IsNullOrWhiteSpace(value.Root)).Select(value => (Root: Path.GetFullPath(value.Root).TrimEnd(Path.DirectorySeparatorChar), value.Deep));
        foreach (var protectedRoot in protectedRoots)
        {
            // The user profile matches only here, so folders below it stay allowed.
            if (fullPath.Equals(protectedRoot.Root, StringComparison.OrdinalIgnoreCase)) return true;
            // The separator is appended before the prefix test, so C:\Windows2 is not taken as
            // inside C:\Windows. Folders the system reports as empty were left out above.
            if (protectedRoot.Deep && fullPath.StartsWith(protectedRoot.Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
