namespace HostAgent;

internal static class Program
{
    /// `--service`: run under the service control manager. `--encoder-selftest`: the H.264 self-test,
    /// its result as the exit code. Any other start (`--agent` included) opens the main window.
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains("--service")) { Service.DALRIVIOService.Run(); return 0; }
        if (args.Contains("--encoder-selftest")) return Webrtc.EncoderSelfTest.Run();
        Application.EnableVisualStyles();
        Application.Run(new Ui.MainForm());
        return 0;
    }
}
