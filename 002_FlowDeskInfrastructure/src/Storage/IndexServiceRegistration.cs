/*
 * Reads the FlowDeskFastIndexer service's ImagePath from the Windows registry and parses that
 * command line into executable, allowed SID and data directory. Parse accepts only an absolute
 * path to one of two executable names, a SID-shaped --allowed-sid and an absolute
 * --data-directory, throwing InvalidDataException otherwise.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FlowDesk.Infrastructure.Storage;

public sealed record IndexServiceRegistration(
    string Executable, string AllowedSid, string DataDirectory)
{
    /// <summary>
    /// Returns null off Windows or when the value is missing, blank or not a string; malformed
    /// commands still throw from Parse.
    /// </summary>
    public static IndexServiceRegistration? ReadInstalled()
    {
        if (OperatingSystem.IsWindows() is false)
        {
            return null;
        }
        var imagePath = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\FlowDeskFastIndexer",
            "ImagePath", null) as string;
        return string.IsNullOrWhiteSpace(imagePath) ? null : Parse(imagePath);
    }

    public static IndexServiceRegistration Parse(string command)
    {
        // A leading quoted token may contain spaces, so a quoted C:\Program
        // Files\FlowDesk\FlowDesk.Background.exe lands whole in group 1.
        var definition = Regex.Match(command.Trim(), "^\"([^\"]+)\"|^(\\S+)");
        var executable = definition.Groups[1].Success
            ? definition.Groups[1].Value : definition.Groups[2].Value;
        var file = Path.GetFileName(executable);
        // Because && binds tighter than ||, this throws when the path is relative or the name
        // matches neither file.
        if (Path.IsPathFullyQualified(executable) is false ||
            file.Equals("FlowDesk.Background.exe",
                StringComparison.OrdinalIgnoreCase) is false &&
            file.Equals("FlowDesk.FastIndexer.Service.exe",
                StringComparison.OrdinalIgnoreCase) is false)
        {
            throw new InvalidDataException(
                "등록된 서비스의 실행 파일이 FlowDesk 서비스가 아닙니다.");
        }
        var sid = Option(command, "--allowed-sid");
        const string SidPattern =
            "^S-1-[0-9]+(?:-[0-9]+)+$";
        if (!Regex.IsMatch(sid, SidPattern,
            RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException(
                "기존 서비스의 사용자 SID를 확인할 수 없습니다.");
        }
        var dataDirectory = Option(command, "--data-directory");
        if (Path.IsPathFullyQualified(dataDirectory) is false)
        {
            throw new InvalidDataException(
                "기존 서비스의 색인 경로가 절대 경로가 아닙니다.");
        }
        return new(executable, sid,
            Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(dataDirectory)));
    }

    private static string Option(string command, string option)
    {
        // The option must occur exactly once, as a whole token with a quoted or bare value; zero
        // or repeated occurrences throw.
        var matches = Regex.Matches(command,
            "(?:^|\\s)" + Regex.Escape(option) +
            "\\s+(?:\"([^\"]+)\"|(\\S+))(?=\\s|$)");
        return matches.Count != 1
            ? throw new InvalidDataException(
                $"기존 서비스 인수를 확인할 수 없습니다: {option}")
            : matches[0].Groups[1].Success
                ? matches[0].Groups[1].Value : matches[0].Groups[2].Value;
    }
}
