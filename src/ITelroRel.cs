namespace TelroRel
{
    // The platform's services; the platform head implements it and registers it with DependencyService.
    public interface ITelroRel
    {
        void Alert(string title, string message);
        void Dial(string number);
        bool HasPermissionFilesystem();
        // The folder of that name in the download folder, created.
        string GetDownloadPath(string folder);
        // n = 0: the download folder; 1 to 3: the folder on another storage, or "" where there is none.
        string GetDownloadPath(string folder, int n);
    }
}
