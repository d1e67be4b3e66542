/*
 * Drives ClipboardSync on a form on the UI thread. After each clipboard change it calls the
 * private WndProc by reflection with the clipboard-update message 0x031D, then checks which
 * changes raise LocalClipboardChanged or LocalFilesChanged.
 */
using System.Collections.Specialized;
using System.Reflection;
using System.Windows.Forms;
using HostAgent.Ui;
using HostAgent.Webrtc;
using Xunit;

/// ClipboardSync on a window: what a clipboard update sends, and what it holds back.
public class ClipboardTests
{
    [Fact]
    public void LocalChangesAreSentOnceAndRemoteOnesNotEchoed()
    {
        UiThread.Run(() =>
        {
            using var form = new Form();
            // Reading Handle forces the window to be created before ClipboardSync is attached to
            // it.
            _ = form.Handle;
            using var sync = new ClipboardSync(form);
            var texts = new List<string>();
            var drops = new List<StringCollection>();
            sync.LocalClipboardChanged += texts.Add;
            sync.LocalFilesChanged += drops.Add;
            var wndProc = typeof(ClipboardSync).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!;
            void Update() => wndProc.Invoke(sync, new object[] { Message.Create(form.Handle, 0x031D, IntPtr.Zero, IntPtr.Zero) });

            Clipboard.SetText("local text");
            // Two updates for one change: the second, with unchanged content, raises nothing.
            Update(); Update();
            Assert.Equal(new[] { "local text" }, texts);

            // Text set from the remote side lands on the clipboard, but its update is not raised
            // back as a local change.
            sync.SetFromRemote("remote text");
            Assert.Equal("remote text", Clipboard.GetText());
            Update();
            Assert.Single(texts);

            var files = new StringCollection { Path.GetTempFileName() };
            Clipboard.SetFileDropList(files);
            Update(); Update();
            Assert.Single(drops);
            files.Add(Path.GetTempFileName());
            // NoteFilesSet with the new list's signature marks that drop list as set remotely, so
            // its update is held back.
            sync.NoteFilesSet(ClipFiles.Signature(files.Cast<string>()));
            Clipboard.SetFileDropList(files);
            Update();
            Assert.Single(drops);

            Clipboard.SetText("remote text");   // the same text again, after files: a change
            Update();
            Assert.Equal(new[] { "local text", "remote text" }, texts);
            Clipboard.SetFileDropList(files);
            Update();
            // The drop list set again after the text counts as a change, as the text did.
            Assert.Equal(2, drops.Count);
            foreach (var f in files) File.Delete(f);
            return 0;
        });
    }
}
