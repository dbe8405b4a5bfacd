namespace Codice.Client.Common.EventTracking
{
    public enum ApplicationIdentifier : short
    {
        Cm,
        Shell,
        CmShell,
        Vcstray,
        Eclipse,
        Rider,
        IntelliJ,
        Crucible,
        BambooAgent,
        TeamCityAgent,
        Polarion,
        Maven,
        GoCD,
        Fmod,
        Unreal4,
        UnrealEditor,
        Wwise,
        VSCode,
        Blender,
        VisualStudio
    }
}
