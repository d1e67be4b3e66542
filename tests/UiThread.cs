using System.Windows.Forms;

/// One UI thread with a message loop for every test that makes windows: under Mono the
/// continuations of every window's awaits go to the first UI thread of the process.
static class UiThread
{
    static readonly Control Loop = Start();

    static Control Start()
    {
        Control? c = null;
        using var ready = new ManualResetEventSlim();
        var t = new Thread(() => { c = new Control(); _ = c.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return c!;
    }

    public static T Run<T>(Func<T> f) => (T)Loop.Invoke(f);
}
