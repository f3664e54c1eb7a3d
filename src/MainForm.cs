/*
 * Builds the installer window and connects it to MmInstall. Editing the folder box re-checks
 * MmInstall.Installed for that path and updates the status line. Install runs on a background
 * thread with the embedded payload, while Log and Prog post their updates back to the UI thread.
 * Both buttons stay disabled until that thread finishes. Remove runs directly on the UI thread,
 * and any exception from either action becomes a red log line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// The installer's window: pick the game folder, then install or remove the Arabic patch.
public class MainForm : Form
{
    // Laid out from the right by hand, since Mono does not mirror a RightToLeftLayout form.
    readonly TextBox folder = new TextBox { Location = new Point(110, 14), Width = 330 };
    readonly Button browse = new Button { Text = "استعراض...", Location = new Point(12, 12), Width = 90 };
    readonly Label status = new Label { Location = new Point(290, 48), Width = 250 };
    /// <summary>
    /// Both action buttons are disabled together while an install runs, so a remove or a second
    /// install cannot overlap it.
    /// </summary>
    readonly Button install = new Button { Text = "تثبيت التعريب", Location = new Point(410, 76), Width = 130 };
    readonly Button remove = new Button { Text = "إزالة التعريب", Location = new Point(272, 76), Width = 130 };
    readonly ProgressBar progress = new ProgressBar { Location = new Point(12, 112), Width = 528 };
    readonly RichTextBox logBox = new RichTextBox { Location = new Point(12, 144), Size = new Size(528, 240), ReadOnly = true };

    /// <summary>
    /// game is the initial folder path; it is shown as given and not checked here.
    /// </summary>
    public MainForm(string game)
    {
        Text = "التعريب العربي";
        RightToLeft = RightToLeft.Yes;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ClientSize = new Size(552, 396);
        Controls.AddRange(new Control[] { new Label { Text = "مجلد اللعبة:", Location = new Point(448, 17), Width = 92 },
                                          folder, browse, status, install, remove, progress, logBox });
        // The text is set before TextChanged is subscribed, so the explicit RefreshStatus at the
        // end of the constructor does the first check.
        folder.Text = game;
        folder.TextChanged += (s, e) => RefreshStatus();
        browse.Click += (s, e) =>
        {
            // The dialog opens at the current path; only OK changes the text, which fires
            // TextChanged and so refreshes the status.
            using (var dlg = new FolderBrowserDialog { SelectedPath = folder.Text })
                if (dlg.ShowDialog(this) == DialogResult.OK) folder.Text = dlg.SelectedPath;
        };
        install.Click += (s, e) => Install();
        remove.Click += (s, e) =>
        {
            // Remove blocks the UI thread until it returns; its result is ignored, and the status
            // is refreshed whether it succeeded or threw.
            try { MmInstall.Remove(folder.Text, Log); }
            catch (Exception ex) { Log(ex.Message, true); }
            RefreshStatus();
        };
        RefreshStatus();
    }

    void RefreshStatus()
    {
        status.Text = MmInstall.Installed(folder.Text) ? "الحالة: التعريب مثبت." : "الحالة: التعريب غير مثبت.";
    }

    // Install runs on a worker thread so that the window stays responsive.
    void Install()
    {
        // The path is read here on the UI thread, because the worker must not touch controls;
        // edits made during the install do not affect it.
        string game = folder.Text;
        install.Enabled = remove.Enabled = false;
        progress.Value = 0;
        new Thread(() =>
        {
            try { MmInstall.Install(game, Payload(), Log, Prog); }
            catch (Exception ex) { Log(ex.Message, true); }
            // This runs after success or failure alike and is posted to the UI thread; Install's
            // return value is discarded.
            BeginInvoke((Action)(() => { install.Enabled = remove.Enabled = true; RefreshStatus(); }));
        }) { IsBackground = true }.Start();
    }

    // The translations and the mission index ship as embedded resources named by their files.
    public static Dictionary<string, byte[]> Payload()
    {
        // Each key is the resource name exactly as the manifest reports it, and every resource is
        // read fully into memory.
        var files = new Dictionary<string, byte[]>();
        Assembly a = Assembly.GetExecutingAssembly();
        foreach (string name in a.GetManifestResourceNames())
            using (Stream s = a.GetManifestResourceStream(name))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                files[name] = ms.ToArray();
            }
        return files;
    }

    void Log(string text, bool error)
    {
        // Calls from the worker re-post themselves to the UI thread and return at once, so lines
        // appear in call order.
        if (InvokeRequired) { BeginInvoke((Action<string, bool>)Log, text, error); return; }
        // Moving the caret to the end first makes the colour apply only to the appended line.
        logBox.SelectionStart = logBox.TextLength;
        logBox.SelectionColor = error ? Color.Red : logBox.ForeColor;
        logBox.AppendText(text + Environment.NewLine);
    }

    void Prog(int n)
    {
        // n must lie within the bar's default 0–100 range, otherwise setting Value throws.
        if (InvokeRequired) { BeginInvoke((Action<int>)Prog, n); return; }
        progress.Value = n;
    }
}
