using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using HostAgent.Ui;
using Xunit;

namespace Tests;

/// The main window, connected through its own fields to the broker and host stand-ins.
public class MainFormTests
{
    [Fact]
    public void WindowShowsTheRemoteScreenAndTheHostsChat()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "form_test_" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(dir, "offer.txt"), "offer");
        // The window checks for updates at start: the update setting must point at the test's server first.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(UpdaterTests).TypeHandle);
        using var broker = new Broker();
        using var host = new HostProcess(broker, "room", "pw", dir, Path.Combine(dir, "offer.txt"));
        var form = UiThread.Run(() => { var f = new MainForm(); f.Show(); return f; });
        T Ui<T>(Func<T> f) => UiThread.Run(f);
        bool Until(Func<bool> ok) { var sw = Stopwatch.StartNew(); while (!ok() && sw.ElapsedMilliseconds < 20000) Thread.Sleep(50); return ok(); }
        try
        {
            Ui(() => { form.Server.Text = broker.Url; form.Machine.Text = "room"; form.Password.Text = "pw"; form.ConnectButton.PerformClick(); return 0; });
            Assert.True(Until(() => Ui(() => form.Screen.Image?.Width == 320)), "no frame in the picture");
            // A click on the top-left corner of the 320x240 image as Zoom draws it is the remote screen's 0,0.
            Ui(() =>
            {
                var c = form.Screen;
                double k = Math.Min(c.Width / 320.0, c.Height / 240.0);
                var at = new MouseEventArgs(MouseButtons.Left, 1, (int)((c.Width - 320 * k) / 2), (int)((c.Height - 240 * k) / 2), 0);
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { at });
                return 0;
            });
            host.WaitFor("input {\"t\":\"mouse\",\"x\":0,\"y\":0,");
            host.Send("hello from the host");
            Assert.True(Until(() => Ui(() => Texts(form.Chat).Contains("hello from the host"))), "no chat line in the ChatView");
        }
        finally
        {
            Ui(() => { form.Close(); return 0; });
            Directory.Delete(dir, true);
        }
    }

    static IEnumerable<string> Texts(Control c) => c.Controls.Cast<Control>().SelectMany(x => Texts(x).Append(x.Text));
}
