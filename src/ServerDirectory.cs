using System;

/// <summary>
/// Where the program's service gateway lives. Requests name the service they want in the
/// program's service header, so one address serves them all. The SERVER_URL environment
/// setting overrides the default.
/// </summary>
public static class ServerDirectory
{
    private const string defaultServerUrl = "https://service.example/";

    public static string ServerUrl
    {
        get
        {
            string configured = Environment.GetEnvironmentVariable("SERVER_URL");
            return string.IsNullOrWhiteSpace(configured) ? defaultServerUrl : configured.Trim();
        }
    }
}
