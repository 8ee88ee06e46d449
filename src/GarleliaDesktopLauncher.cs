/*
 * Launches a start file from the program's own folder after making sure a license key is stored in
 * a .env file there. Main reads optional title, start file and key-hint values from launcher.json,
 * creates .env from .env.example if needed, and looks up the key with ReadEnvKey. If no key is
 * found, PromptLicense asks for one and WriteEnvKey saves it. The start file is then opened
 * through the shell. The exit code is 0 once the file has been started, 2 if no key was entered,
 * and 1 for any other failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Masaüstü / Başlat menüsü kısayolu hedefi. .env hazırlar, lisans anahtarını ister ve başlatma dosyasını çalıştırır.
/// </summary>
internal static class GarleliaDesktopLauncher
{
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // BaseDirectory ends with a separator, so trimming it leaves a plain folder path for the
        // Path.Combine calls below.
        string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(new[] { '\\', '/' });
        string metaPath = Path.Combine(root, "launcher.json");
        string title = "Garlelia";
        string start = "baslat.bat";
        string keyHint = "FVK-...";
        // Each field falls back to its default on its own. A missing file or any read error keeps
        // all three defaults.
        if (File.Exists(metaPath))
        {
            try
            {
                string json = File.ReadAllText(metaPath, Encoding.UTF8);
                title = Extract(json, "title") ?? title;
                start = Extract(json, "start") ?? start;
                keyHint = Extract(json, "keyHint") ?? keyHint;
            }
            catch { }
        }

        try
        {
            // This makes relative paths resolve against the program folder. If it fails, Main
            // exits with code 1 before touching any files.
            Directory.SetCurrentDirectory(root);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Klasor acilamadi:\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        string envExample = Path.Combine(root, ".env.example");
        string envPath = Path.Combine(root, ".env");
        if (!File.Exists(envPath) && File.Exists(envExample))
        {
            // The copy never overwrites an existing file, and its errors are ignored. If no .env
            // exists afterwards, ReadEnvKey returns null and WriteEnvKey creates the file.
            try { File.Copy(envExample, envPath, false); } catch { }
        }

        string key = ReadEnvKey(envPath);
        if (string.IsNullOrWhiteSpace(key))
        {
            string entered = PromptLicense(title, keyHint);
            // A cancelled dialog returns null, and Main handles that the same way as blank input.
            if (string.IsNullOrWhiteSpace(entered))
            {
                MessageBox.Show("Lisans anahtari gerekli.\n" + "https://license-portal.example/lisans", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 2;
            }
            try
            {
                WriteEnvKey(envPath, entered.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(".env yazilamadi:\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        string starter = Path.Combine(root, start);
        if (!File.Exists(starter))
        {
            MessageBox.Show("Baslat dosyasi bulunamadi:\n" + start + "\n\nZIP'i bozmadan yeniden indirin:\n" + "https://license-portal.example/lisans",
                title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = starter;
            psi.WorkingDirectory = root;
            // With the shell opening the file, the start entry can be a batch file or anything
            // with a file association. The call does not wait, so Main returns 0 as soon as the
            // process starts.
            psi.UseShellExecute = true;
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Baslatilamadi:\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static string PromptLicense(string title, string hint)
    {
        using (Form f = new Form())
        using (Label info = new Label())
        using (TextBox box = new TextBox())
        using (Button ok = new Button())
        using (Button cancel = new Button())
        {
            f.Text = title + " — lisans";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            f.ClientSize = new System.Drawing.Size(460, 160);
            f.Font = new System.Drawing.Font("Segoe UI", 10F);

            info.Text = "license-portal.example/lisans sayfasindaki anahtari yapistirin (" + hint + ").";
            info.SetBounds(14, 14, 430, 40);
            box.SetBounds(14, 60, 430, 28);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            ok.Text = "Kaydet ve baslat";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(230,  110, 120, 32);
            cancel.Text = "Iptal";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(360, 110, 84, 32);

            f.Controls.AddRange(new Control[] { info, box, ok, cancel });
            f.AcceptButton = ok;
            f.CancelButton = cancel;
            // Closing the window or pressing Escape gives Cancel, so the result is null. The text
            // is returned untrimmed, and Main trims it before saving.
            return f.ShowDialog() == DialogResult.OK ? box.Text : null;
        }
    }

    private static string ReadEnvKey(string envPath)
    {
        if (!File.Exists(envPath))
            return null;
        // Only the first line whose key name matches is used. If that line has an empty value, the
        // result is null even when a later line has a value.
        foreach (string line in File.ReadAllLines(envPath, Encoding.UTF8))
        {
            string t = line.Trim();
            if (t.Length == 0 || t.StartsWith("#") || !t.Contains("="))
                continue;
            int idx = t.IndexOf('=');
            string k = t.Substring(0, idx).Trim();
            if (!string.Equals(k, "GARLELIA_LICENSE_KEY", StringComparison.OrdinalIgnoreCase))
                continue;
            // Whitespace is trimmed first, then double quotes, then single quotes. For example,
            // KEY = "'abc'" becomes 'abc' and then abc.
            string v = t.Substring(idx + 1).Trim().Trim(new[] { '"' }).Trim(new[] { '\'' });
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        return null;
    }

    private static void WriteEnvKey(string envPath, string key)
    {
        var lines = new System.Collections.Generic.List<string>();
        bool done = false;
        if (File.Exists(envPath))
        {
            foreach (string line in File.ReadAllLines(envPath, Encoding.UTF8))
            {
                // The key name is matched ignoring case, as in ReadEnvKey, so the line it reads is the
                // one replaced.
                if (Regex.IsMatch(line, @"^\s*GARLELIA_LICENSE_KEY\s*=", RegexOptions.IgnoreCase))
                {
                    // Every matching line is replaced, so duplicate key lines all end up holding
                    // the same new value.
                    lines.Add("GARLELIA_LICENSE_KEY=" + key);
                    done = true;
                }
                else
                {
                    lines.Add(line);
                }
            }
        }
        if (!done)
            lines.Add("GARLELIA_LICENSE_KEY=" + key);
        // The file is written without a byte-order mark, so nothing comes before the first
        // variable name.
        File.WriteAllLines(envPath, lines.ToArray(), new UTF8Encoding(false));
    }

    private static string Extract(string json, string field)
    {
        // The first match anywhere in the text wins, whatever its nesting. Only string values with
        // no double quote inside are captured.
        Match m = Regex.Match(json, "\"" + field + "\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }
}
