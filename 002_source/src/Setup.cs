/*
 * Installs the game launcher, which is embedded as a resource, at the game root, either silently
 * or through a small bilingual window. Main redirects temporary files first, then runs Install
 * directly or shows InstallWindow. Install extracts the launcher to a uniquely named temporary
 * file and hashes it with SHA-256. It puts the file in place only when the current target differs,
 * then checks the target against that hash. After a successful install, the window's button
 * changes to starting the launcher.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class Setup
{
    [STAThread]
    private static int Main(string[] args) {
        // Silent mode needs exactly one argument matching --silent in any letter case, so
        // "--SILENT" counts but "--silent extra" opens the window.
        bool silent = args.Length == 1 && string.Equals(args[0], "--silent", StringComparison.OrdinalIgnoreCase);
        try {
            // This runs before either path, so installs from the window and silent installs both
            // use Data\Temp for temporary files.
            GamePaths.SetTemporaryDirectory();
            if (silent)
                Install();
            else {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var window = new InstallWindow())
                    Application.Run(window);
            }
            return 0;
        } catch (Exception failure) {
            if (!silent)
                MessageBox.Show(failure.Message, "Powerful Math सेटअप", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Any failure gives exit code 1; in silent mode this code is the only sign of the
            // failure.
            return 1;
        }
    }

    internal static void Install() {
        string target = Path.Combine(GamePaths.Root, GamePaths.LauncherName);
        // The GUID in "N" format is 32 hex digits without hyphens, so each run gets its own
        // temporary name inside the game tree.
        string temp = Path.Combine(
            GamePaths.DirectoryAt(@"Data\Temp"), "launcher-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("GanitGalaxyLauncher")) {
                if (resource == null)
                    throw new InvalidDataException("सेटअप में लॉन्चर फ़ाइल नहीं मिली। The setup file is missing its launcher.");
                // CreateNew refuses an existing file, and Flush(true) pushes the bytes to disk
                // before they are hashed.
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    resource.CopyTo(output);
                    output.Flush(true);
                }
            }
            string hash = FileHash(temp);
            // If the target already holds identical content, setup stops here and the finally
            // block removes the extracted copy.
            if (File.Exists(target) && Matches(target, hash)) return;
            try {
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            } catch (IOException) {
                // An IOException during replace or move is ignored only when the target already
                // matches the expected hash.
                if (!Matches(target, hash)) throw;
            }
            // The target is checked again after the move, so a copy that was placed but differs
            // still fails the install.
            if (!Matches(target, hash))
                throw new InvalidDataException("लॉन्चर फ़ाइल की जाँच विफल रही। सेटअप फिर चलाएँ। Launcher verification failed. Run setup again.");
        } finally {
            // A successful move leaves nothing at the temporary path; after an early return or a
            // failure, the leftover copy is deleted.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Returns false for a missing file, throws for a junction or link, and otherwise compares
    /// hashes ordinally.
    /// </summary>
    private static bool Matches(string path, string hash) {
        if (!File.Exists(path)) return false;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("लॉन्चर फ़ाइल के लिए सामान्य D: ड्राइव पथ चाहिए। The launcher needs a regular D: drive path.");
        return string.Equals(FileHash(path), hash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Hashes the whole file and returns the 32-byte SHA-256 digest as 44 Base64 characters.
    /// </summary>
    private static string FileHash(string path) {
        using (var hasher = SHA256.Create())
        using (var input = File.OpenRead(path))
            return Convert.ToBase64String(hasher.ComputeHash(input));
    }
}

internal sealed class InstallWindow : Form
{
    private readonly Label instruction;
    private readonly Label name, subtitle, destination;
    private readonly ComboBox language;
    private readonly Button action;
    /// <summary>
    /// Starts false and is set to true only after Install succeeds; it chooses both the texts and
    /// what the button does.
    /// </summary>
    private bool installed;

    internal InstallWindow() {
        Text = "Powerful Math सेटअप";
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        ClientSize = new System.Drawing.Size(566, 326);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = System.Drawing.Color.FromArgb(250, 249, 254);
        Font = new System.Drawing.Font("Nirmala UI", 10F);
        PictureBox logo = new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom };
        logo.SetBounds(25, 25, 52, 52); Controls.Add(logo);
        name = AddLabel("Powerful Math", 88, 20, 280, 46, 21F, true);
        name.ForeColor = System.Drawing.Color.FromArgb(58, 37, 101);
        subtitle = AddLabel("कक्षा 1–12 का गणित गेम", 91, 64, 440, 32, 11F, false);
        destination = AddLabel("गेम और उसका डेटा यहाँ सहेजा जाएगा", 27, 119, 516, 29, 11F, true);
        TextBox path = new TextBox { Text = GamePaths.Root, ReadOnly = true, BorderStyle = BorderStyle.None,
            BackColor = this.BackColor, Font = new System.Drawing.Font("Segoe UI", 10F), TabStop = false };
        path.SetBounds(28, 156, 518, 25); Controls.Add(path);
        instruction = AddLabel("पहली बार गेम खेलने के लिए इंटरनेट चाहिए।", 27, 202, 515, 48, 11F, false);
        action = new Button { Text = "इंस्टॉल करें",
            BackColor = System.Drawing.Color.FromArgb(102, 72, 197),
            ForeColor = System.Drawing.Color.White,
            FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
        action.FlatAppearance.BorderSize = 0; action.SetBounds(392, 264, 148, 42);
        action.Click += HandleAction; Controls.Add(action);
        language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "भाषा / Language" };
        language.Items.AddRange(new object[] { "हिंदी", "English" });
        language.SetBounds(419, 24, 120, 32);
        language.SelectedIndexChanged += delegate { UpdateLanguage(); };
        // The handler is attached first, so changing the selection from -1 to 0 runs
        // UpdateLanguage and replaces the constructor's placeholder Hindi texts.
        Controls.Add(language); language.SelectedIndex = 0;
        AcceptButton = action;
    }

    private void UpdateLanguage() {
        // Index 1 selects English; index 0 selects Hindi.
        bool english = language.SelectedIndex == 1;
        Text = english ? "Powerful Math Setup" : "Powerful Math सेटअप";
        name.Text = "Powerful Math";
        subtitle.Text = english
            ? "Classes 1–12 · Free till 31 March 2027"
            : "कक्षा 1–12 · 31 मार्च 2027 तक मुफ़्त";
        destination.Text = english
            ? "Your game and progress will be saved here"
            : "गेम और उसकी प्रगति यहाँ सहेजी जाएगी";
        instruction.Text = installed
            ? (english
                ? "You're ready to play. Next time, open Powerful Math.exe from this folder."
                : "गेम तैयार है। अगली बार इसी फ़ोल्डर से Powerful Math.exe खोलें।")
            : (english
                ? "You'll need an internet connection the first time you play."
                : "पहली बार गेम खेलने के लिए इंटरनेट चाहिए।");
        action.Text = installed
            ? (english ? "Play game" : "गेम खोलें")
            : (english ? "Install" : "इंस्टॉल करें");
    }

    private Label AddLabel(string text, int x, int y, int w, int h, float size, bool bold) {
        Label label = new Label { Text = text,
            Font = new System.Drawing.Font("Nirmala UI", size, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular) };
        label.SetBounds(x, y, w, h); Controls.Add(label); return label;
    }

    private void HandleAction(object sender, EventArgs args) {
        try {
            if (installed) {
                var start = new ProcessStartInfo(Path.Combine(GamePaths.Root, GamePaths.LauncherName)) {
                    Arguments = language.SelectedIndex == 1 ? "--english" : "--hindi",
                    WorkingDirectory = GamePaths.Root, UseShellExecute = false };
                using (var process = Process.Start(start)) {
                    if (process == null)
                        throw new IOException(
                            "लॉन्चर शुरू नहीं हो पाया। Could not start the launcher.");
                }
                // The setup window closes only once the launcher process has started.
                Close();
                return;
            }
            // If Install throws, installed stays false and the message appears under the current
            // window title, so the button still offers to install.
            Setup.Install();
            installed = true;
            UpdateLanguage();
        } catch (Exception failure) {
            MessageBox.Show(this, failure.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
