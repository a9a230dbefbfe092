/*
 * Exercises the setup program and the built launcher. The install window is driven in-process,
 * while silent setup, launching and self-test run as separate mono processes against throwaway
 * game folders in the temp directory. A game folder can hold a fake chrome.exe shell script that
 * records its arguments, which BrowserArguments waits for and reads back. Run passes the folder to
 * the child through POWERFUL_MATH_ROOT and XDG_DATA_HOME, and tests check the child's exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Run with MONO_IOMAP=all and a display, as the README's test command does.
public class Tests
{
    /// <summary>
    /// The launcher next to the test assembly; its bytes are what an install must reproduce
    /// exactly.
    /// </summary>
    static readonly string BuiltLauncher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GamePaths.LauncherName);
    static readonly string SetupProgram = typeof(Setup).Assembly.Location;

    // The setup's own GamePaths reads the game folder once, so the in-process tests share this one.
    static Tests() {
        string root = NewGameFolder(true);
        // Child processes started by Run inherit these values unless Run overrides them.
        Environment.SetEnvironmentVariable("POWERFUL_MATH_ROOT", root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "browser"));
    }

    // A fresh game folder; with a browser, a chrome.exe under its "browser" folder that records its arguments.
    static string NewGameFolder(bool browser) {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets a folder of its
        // own.
        string root = Path.Combine(Path.GetTempPath(), "powerful-math-" + Guid.NewGuid().ToString("N"));
        string chrome = Browser(root);
        // Created even without a browser, so only the executable itself is missing in that case.
        Directory.CreateDirectory(Path.GetDirectoryName(chrome));
        if (browser) {
            // The script writes to a .tmp file and then renames it, so the .args file appears
            // complete and is never read half-written. printf puts one argument per line.
            File.WriteAllText(chrome, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
            // File.WriteAllText sets no execute bit. Waiting for chmod makes the script runnable
            // before any test launches it.
            Process.Start("chmod", "+x \"" + chrome + "\"").WaitForExit();
        }
        return root;
    }

    static string Browser(string root) {
        return Path.Combine(root, "browser", "Google", "Chrome", "Application", "chrome.exe");
    }

    static string[] BrowserArguments(string root) {
        string record = Browser(root) + ".args";
        // 300 tries of 100 ms wait up to 30 seconds for the browser to be started. If the file
        // never appears, ReadAllLines throws and the test fails.
        for (int tries = 0; tries < 300 && !File.Exists(record); tries++) Thread.Sleep(100);
        return File.ReadAllLines(record);
    }

    static int Run(string program, string arguments, string root) {
        // UseShellExecute must be false for EnvironmentVariables to reach the child. The program
        // path is quoted in case it contains spaces.
        var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false };
        // EnvironmentVariables starts as a copy of this process's environment, so the root set by
        // the static constructor would leak in unless removed.
        if (root == null) start.EnvironmentVariables.Remove("POWERFUL_MATH_ROOT");
        else {
            start.EnvironmentVariables["POWERFUL_MATH_ROOT"] = root;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(root, "browser");
        }
        using (var process = Process.Start(start)) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void SetupWindowInstallsSwitchesToEnglishAndPlays() {
        using (var window = new InstallWindow()) {
            window.Show();
            var action = window.Controls.OfType<Button>().Single();
            action.PerformClick();
            Assert.Equal(File.ReadAllBytes(BuiltLauncher), File.ReadAllBytes(Path.Combine(GamePaths.Root, GamePaths.LauncherName)));
            Assert.Equal("गेम खोलें", action.Text);
            window.Controls.OfType<ComboBox>().Single().SelectedIndex = 1;
            Assert.Equal("Play game", action.Text);
            Assert.Equal("Powerful Math Setup", window.Text);
            action.PerformClick();
            Assert.True(window.IsDisposed);
        }
        Assert.Contains(BrowserArguments(GamePaths.Root), argument => argument.StartsWith("--app=") && argument.EndsWith("/english.html"));
    }

    [Fact]
    public void SilentSetupReplacesTheLauncherAndNeedsTheGameFolder() {
        string root = NewGameFolder(false);
        string target = Path.Combine(root, GamePaths.LauncherName);
        File.WriteAllText(target, "an older launcher");
        Assert.Equal(0, Run(SetupProgram, "--silent", root));
        Assert.Equal(File.ReadAllBytes(BuiltLauncher), File.ReadAllBytes(target));
        Assert.Equal(1, Run(SetupProgram, "--silent", null));
    }

    [Fact]
    public void LauncherOpensTheGameInItsOwnProfileAndDownloadsIntoTheGameFolder() {
        string root = NewGameFolder(true);
        string data = Path.Combine(root, "Data");
        string preferences = Path.Combine(data, "BrowserProfile", "Default", "Preferences");
        Directory.CreateDirectory(Path.GetDirectoryName(preferences));
        // The unrelated "homepage" key shows that the launcher merges its download settings into
        // existing preferences rather than replacing them.
        File.WriteAllText(preferences, "{\"homepage\":\"kept\",\"download\":{\"prompt_for_download\":true}}");
        Assert.Equal(0, Run(BuiltLauncher, "--hindi", root));
        string[] arguments = BrowserArguments(root);
        Assert.Contains("--user-data-dir=" + Path.Combine(data, "BrowserProfile"), arguments);
        Assert.Contains("--disk-cache-dir=" + Path.Combine(data, "BrowserCache"), arguments);
        Assert.Contains(arguments, argument => argument.StartsWith("--app=") && argument.EndsWith("/?lang=hi"));
        var saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(preferences));
        var download = (Dictionary<string, object>)saved["download"];
        Assert.Equal(Path.Combine(data, "Downloaded Tests"), download["default_directory"]);
        Assert.Equal(false, download["prompt_for_download"]);
        Assert.Equal("kept", saved["homepage"]);
    }

    [Fact]
    public void LauncherSelfTestNeedsABrowser() {
        Assert.Equal(0, Run(BuiltLauncher, "--self-test", NewGameFolder(true)));
        // This folder has the browser directory but no chrome.exe.
        Assert.Equal(1, Run(BuiltLauncher, "--self-test", NewGameFolder(false)));
    }

    [Fact]
    public void GameFolderRefusesAFolderOutsideIt() {
        // A relative path that climbs out of the game folder must be rejected.
        Assert.Throws<IOException>(() => GamePaths.DirectoryAt(@"..\elsewhere"));
    }
}
