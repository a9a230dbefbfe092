/*
 * Launches the game in a Chrome or Edge app window whose profile, cache, temp and download folders
 * all sit under the game root. Main sets TEMP first, creates the data folders through DirectoryAt,
 * picks a browser and builds its command line. In normal runs ConfigureDownloads rewrites the
 * profile's Preferences before the browser starts, so downloads land in the game folder without a
 * prompt. Any exception becomes an error box and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class GamePaths
{
    /// <summary>
    /// Either value can be overridden by an environment variable.
    /// </summary>
    internal static readonly string Root = Environment.GetEnvironmentVariable("POWERFUL_MATH_ROOT") ?? @"D:\Velnovo Films Software\Universal Software\Mathmatics game";
    internal const string LauncherName = "Powerful Math.exe";
    internal static readonly string GameUrl = Environment.GetEnvironmentVariable("POWERFUL_MATH_URL") ?? "https://math-game.example/";
    internal static string DirectoryAt(string relative)
    {
        string path=Path.GetFullPath(Path.Combine(Root,relative));
        // The combined path must equal Root or lie under it, so a relative argument such as "..\x"
        // is refused.
        if(!string.Equals(path,Root,StringComparison.OrdinalIgnoreCase)&&!path.StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("गेम का फ़ोल्डर D: पर होना चाहिए। The game folder must be on drive D.");
        // Walks from the target up to the drive root and refuses any existing folder that is a
        // junction or symbolic link.
        for(DirectoryInfo d=new DirectoryInfo(path);d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("इस फ़ोल्डर के लिए सामान्य D: ड्राइव पथ चाहिए: This folder requires a regular D: drive path. "+d.FullName);
        Directory.CreateDirectory(path);
        return path;
    }
    internal static string SetTemporaryDirectory()
    {
        // TEMP and TMP are changed for this process, and Main also copies them into the browser's
        // environment.
        string temp=DirectoryAt(@"Data\Temp");
        Environment.SetEnvironmentVariable("TEMP",temp);
        Environment.SetEnvironmentVariable("TMP",temp);
        return temp;
    }
}

internal static class Launcher
{
    [STAThread]
    static int Main(string[] args)
    {
        // Self-test runs only when "--self-test" is the sole argument.
        bool selfTest=args.Length==1&&args[0]=="--self-test";
        try
        {
            string temp=GamePaths.SetTemporaryDirectory();
            string profile=GamePaths.DirectoryAt(@"Data\BrowserProfile");
            string cache=GamePaths.DirectoryAt(@"Data\BrowserCache");
            string browser=FindBrowser();
            if(browser==null)throw new FileNotFoundException("गेम खोलने के लिए इस कंप्यूटर पर Google Chrome या Microsoft Edge इंस्टॉल करें। Install Google Chrome or Microsoft Edge to play.");
            ProcessStartInfo start=new ProcessStartInfo();start.FileName=browser;start.UseShellExecute=false;start.WorkingDirectory=GamePaths.Root;
            // "--english" is checked before "--hindi", so passing both appends "english.html" to
            // the game URL.
            start.Arguments="--user-data-dir=\""+profile+"\" --disk-cache-dir=\""+cache+"\" --no-first-run --no-default-browser-check --disable-sync --disable-background-mode --app=\""+GamePaths.GameUrl+(Array.IndexOf(args,"--english")>=0?"english.html":Array.IndexOf(args,"--hindi")>=0?"?lang=hi":"")+"\"";
            start.EnvironmentVariables["TEMP"]=temp;start.EnvironmentVariables["TMP"]=temp;
            // Self-test creates a uniquely named file in each folder, writes one byte and deletes
            // it on close. It returns before any preferences are written or a browser is started.
            if(selfTest)
            {
                foreach(string directory in new[]{profile,cache,temp})
                {
                    string probe=Path.Combine(directory,"write-check-"+Guid.NewGuid().ToString("N"));
                    using(FileStream stream=new FileStream(probe,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.DeleteOnClose))stream.WriteByte(1);
                }
                return 0;
            }
            ConfigureDownloads(profile);
            // The handle is disposed at once, so the launcher does not wait for the game to close.
            using(Process p=Process.Start(start))
            {
                if(p==null)throw new IOException("ब्राउज़र शुरू नहीं हो पाया। Could not start the browser.");
            }
            return 0;
        }
        catch(Exception error)
        {
            // Self-test reports failure only through the exit code.
            if(!selfTest)MessageBox.Show(error.Message,"Powerful Math",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 1;
        }
    }

    static void ConfigureDownloads(string profile)
    {
        string downloads=GamePaths.DirectoryAt(@"Data\Downloaded Tests");
        string defaultProfile=GamePaths.DirectoryAt(@"Data\BrowserProfile\Default");
        string preferencesPath=Path.Combine(defaultProfile,"Preferences");
        // 33554432 is 32 × 1024 × 1024, allowing a 32 MiB Preferences file.
        JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=33554432};
        var preferences=File.Exists(preferencesPath)?serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(preferencesPath)):new Dictionary<string,object>();
        if(preferences==null)throw new IOException("Could not read the game's download settings.");
        object raw;
        // A "download" entry that is not a JSON object is replaced by an empty one.
        var download=preferences.TryGetValue("download",out raw)?raw as Dictionary<string,object>:null;
        if(download==null)download=new Dictionary<string,object>();
        download["default_directory"]=downloads;
        download["prompt_for_download"]=false;
        download["directory_upgrade"]=true;
        preferences["download"]=download;
        // The new JSON is written to a side file first. File.Replace then swaps it in and keeps
        // the old file as a backup.
        string next=preferencesPath+".math-champion.next";
        File.WriteAllText(next,serializer.Serialize(preferences));
        if(File.Exists(preferencesPath))File.Replace(next,preferencesPath,preferencesPath+".math-champion.backup");
        else File.Move(next,preferencesPath);
    }

    static string FindBrowser()
    {
        string[] roots={Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)};
        string[] paths={@"Google\Chrome\Application\chrome.exe",@"Microsoft\Edge\Application\msedge.exe"};
        // Chrome is tried before Edge, each under Program Files, then Program Files (x86), then
        // the local application data folder. The first file found is returned.
        foreach(string path in paths)foreach(string root in roots)if(!string.IsNullOrEmpty(root)){string full=Path.Combine(root,path);if(File.Exists(full))return full;}
        return null;
    }
}
