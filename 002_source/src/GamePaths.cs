/*
 * Resolves folders under a game root, which comes from the POWERFUL_MATH_ROOT environment variable
 * or a fixed fallback, and points the process's temporary folder into that tree. DirectoryAt
 * normalizes a relative path against Root, checks it, creates it and returns the full path.
 * SetTemporaryDirectory uses it for Data\Temp and sets TEMP and TMP.
 */
using System;
using System.IO;

internal static class GamePaths {
    internal static readonly string Root = Environment.GetEnvironmentVariable("POWERFUL_MATH_ROOT") ?? @"D:\Velnovo Films Software\Universal Software\Mathmatics game";
    internal const string LauncherName = "Powerful Math.exe";
    internal const string GameUrl = "https://game-server.example/";

    internal static string DirectoryAt(string relative) {
        var path = Path.GetFullPath(Path.Combine(Root, relative));
        // The path must equal Root or sit below it; for example, "..\Other" normalizes outside
        // Root and is refused before anything is created.
        if (!string.Equals(path, Root, StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("गेम का फ़ोल्डर D: पर होना चाहिए। The game folder must be on drive D.");
        // Every existing ancestor up to the drive root is checked, not only the folders below
        // Root, so a junction or symbolic link anywhere on the path stops the call.
        for (var current = new DirectoryInfo(path); current != null; current = current.Parent) {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException(
                    "इस फ़ोल्डर के लिए सामान्य D: ड्राइव पथ चाहिए: This folder requires a regular D: drive path. " +
                    current.FullName);
        }
        Directory.CreateDirectory(path);
        return path;
    }

    // Keep Windows temporary files inside D:\.
    internal static string SetTemporaryDirectory() {
        string temporary = DirectoryAt(@"Data\Temp");
        Environment.SetEnvironmentVariable("TEMP", temporary);
        Environment.SetEnvironmentVariable("TMP", temporary);
        return temporary;
    }
}
