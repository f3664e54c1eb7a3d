/*
 * Drives MainForm through its own buttons on a generated game folder. It clicks install, then
 * pumps messages until the install button is enabled again, for up to two minutes. It checks the
 * progress bar, the log summary and the status line, then clicks remove.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// libgdiplus is not safe to draw with from two tests at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Needs a display: the README's test command runs under xvfb-run.
public class WindowTests
{
    [Fact]
    public void TheWindowInstallsAndRemovesThePatch()
    {
        string game = InstallTests.NewGame();
        using (var form = new MainForm(game))
        {
            form.Show();
            // Buttons are found by caption, which must be unique on the form.
            var buttons = form.Controls.OfType<Button>().ToDictionary(b => b.Text);
            Label status = form.Controls.OfType<Label>().Single(l => l.Text.StartsWith("الحالة"));
            ProgressBar progress = form.Controls.OfType<ProgressBar>().Single();
            RichTextBox log = form.Controls.OfType<RichTextBox>().Single();
            string before = status.Text;

            buttons["تثبيت التعريب"].PerformClick();
            // Immediately after the click the worker is running, so remove is already disabled.
            Assert.False(buttons["إزالة التعريب"].Enabled);
            DateTime until = DateTime.Now.AddMinutes(2);
            while (!buttons["تثبيت التعريب"].Enabled && DateTime.Now < until) Application.DoEvents();
            Assert.Equal(100, progress.Value);
            Assert.Contains("تمت ترجمة 8 نصاً.", log.Text);
            Assert.NotEqual(before, status.Text);
            Assert.True(MmInstall.Installed(game));

            buttons["إزالة التعريب"].PerformClick();
            // Remove runs synchronously, so the status is back to its first text with no waiting.
            Assert.Equal(before, status.Text);
            Assert.False(MmInstall.Installed(game));
        }
    }
}
