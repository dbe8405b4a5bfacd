namespace Codice.Client.Common.Authentication
{
    public interface IAuthenticationProgressControls
    {
        void ShowProgress(string message);
        void HideProgress();
    }
}
