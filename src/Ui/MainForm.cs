namespace HostAgent.Ui;

/// <summary>The program's window.</summary>
public sealed class MainForm : Form
{
    public MainForm()
    {
        Text = "DALRIVIO";
    }
}
