namespace HostAgent.Settings;

using System.Configuration;

// Deployment settings from the exe's .config appSettings, read from the file when Brand is first
// used. UpdateBaseUrl is empty as shipped, so no update is found until a deployment sets it.
internal sealed class Brand
{
    public static Brand Current { get; } = new();

    public string UpdateBaseUrl { get; } = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["UpdateBaseUrl"]?.Value ?? "";
}
