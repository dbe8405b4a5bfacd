namespace PlasticGui
{
    /// <summary>
    /// The extra info of the ping event: appended straight after the OS version, so it brings
    /// its own separator.
    /// </summary>
    public static class GetPingEventExtraInfo
    {
        public static string GetCloudDriveAndPlasticFsRunning(
            bool isCloudDriveRunning, bool isPlasticFsRunning)
        {
            return string.Format(
                ";clouddrive={0};plasticfs={1}",
                isCloudDriveRunning, isPlasticFsRunning);
        }
    }
}
