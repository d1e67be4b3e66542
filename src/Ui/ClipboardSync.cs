using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HostAgent.Ui;

/// <summary>Listens for local clipboard changes (WM_CLIPBOARDUPDATE) and applies
/// remote text to the local clipboard. Must be created/used on the UI thread.</summary>
public sealed class ClipboardSync : NativeWindow, IDisposable
{
    const int WM_CLIPBOARDUPDATE = 0x031D;

    [DllImport("user32.dll")]
    static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll")]
    static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    /// <summary>Local clipboard text changed by the user (to be sent).</summary>
    public event Action<string>? LocalClipboardChanged;

    /// <summary>Local clipboard now holds files (to be sent).</summary>
    public event Action<System.Collections.Specialized.StringCollection>? LocalFilesChanged;

    private bool _suppress;   // true while applying remote clipboard, to avoid echo
    private string _last = "";
    private string _lastFiles = "";
    public Action<string>? Log;

    /// <summary>Record a file-drop set that was written locally (no echo).</summary>
    public void NoteFilesSet(string signature) => _lastFiles = signature ?? "";

    public ClipboardSync(Form form)
    {
        // The handle may not exist yet, so hooking waits for HandleCreated.
        if (form.IsHandleCreated) Hook(form.Handle);
        else form.HandleCreated += (_, _) => Hook(form.Handle);
        form.HandleDestroyed += (_, _) => Unhook();
    }

    private void Hook(IntPtr h)
    {
        // A failure here is swallowed and leaves no listener, so local changes are then never
        // reported.
        try { AssignHandle(h); AddClipboardFormatListener(h); } catch { }
    }

    private void Unhook()
    {
        // The Handle check makes a second Unhook, from Dispose after HandleDestroyed, do nothing.
        try { if (Handle != IntPtr.Zero) { RemoveClipboardFormatListener(Handle); ReleaseHandle(); } } catch { }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_CLIPBOARDUPDATE)
        {
            if (_suppress)
            {
                Log?.Invoke("update (suppressed echo)");
            }
            else
            {
                try
                {
                    // File copy takes precedence (a file set often also has no text).
                    if (Clipboard.ContainsFileDropList())
                    {
                        var files = Clipboard.GetFileDropList();
                        var sig = HostAgent.Webrtc.ClipFiles.Signature(files.Cast<string>());
                        _last = "";   // the text is gone, so copying it again is a change
                        // An empty list or the same signature as last time is not re-sent.
                        // _lastFiles is also set by NoteFilesSet for locally written drops.
                        if (files.Count > 0 && sig != _lastFiles)
                        {
                            _lastFiles = sig;
                            Log?.Invoke($"local files {files.Count} -> transfer");
                            LocalFilesChanged?.Invoke(files);
                        }
                        else Log?.Invoke($"file update ignored (count={files.Count}, unchanged={sig == _lastFiles})");
                    }
                    else if (Clipboard.ContainsText())
                    {
                        var t = Clipboard.GetText();
                        _lastFiles = "";   // the files are gone, so copying them again is a change
                        // Empty text and text equal to the last sent or applied value are never
                        // forwarded.
                        if (t.Length > 0 && t != _last)
                        {
                            _last = t;
                            Log?.Invoke($"local change {t.Length} chars -> send");
                            LocalClipboardChanged?.Invoke(t);
                        }
                        else Log?.Invoke($"update ignored (len={t.Length}, unchanged={t == _last})");
                    }
                    else Log?.Invoke("update: clipboard has no text/files");
                }
                catch (Exception ex) { Log?.Invoke("read error: " + ex.Message); }
            }
        }
        // Every message must reach the base handler, including clipboard updates.
        base.WndProc(ref m);
    }

    /// <summary>Apply remote clipboard text to the local clipboard (no echo back).</summary>
    public void SetFromRemote(string text)
    {
        if (string.IsNullOrEmpty(text) || text == _last)
        {
            Log?.Invoke($"set-from-remote skipped (empty={string.IsNullOrEmpty(text)}, unchanged={text == _last})");
            return;
        }
        try
        {
            _suppress = true;
            // _last is set before SetText, so the update this write triggers reads equal text and
            // is not sent back.
            _last = text;
            Clipboard.SetText(text);
            Log?.Invoke($"set-from-remote {text.Length} chars -> local clipboard");
        }
        catch (Exception ex) { Log?.Invoke("set error: " + ex.Message); }
        finally { _suppress = false; }
    }

    public void Dispose() => Unhook();
}
