namespace VcsTray.CloudDrive.Welcome.Operations;

/// <summary>
/// Saves what a sign-in gives: the user's token, profile and default server.
/// </summary>
public interface ISaveConfiguration
{
    void WriteToTokensConf(string server, string user, string accessToken);
    void WriteToProfilesConf(string server, string user);
    void WriteToClientConf(string server, string user);
}
