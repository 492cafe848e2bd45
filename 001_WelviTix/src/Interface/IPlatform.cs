/*
 * Abstracts the host platform services the app relies on: clipboard copying of an element, save
 * and open pickers filtered by FileType_t, and opening, creating, deleting, enumerating, sizing
 * and launching files. It also exposes the current user, a check and a settings page for
 * file-access permission, a quit call, and a settable arguments string.
 */
using WelviTix.Models;
using System.IO;
using System.Threading.Tasks;

namespace WelviTix.Interface
{
    public interface IPlatform
    {
        string Arguments { get; set; }

        Task CopyImageToClipboardAsync(object element);
        Task<string> FileSavePickerAsync(string fileName, FileType_t fileType);
        Task<string[]> FileOpenPickerAsync(string baseName, FileType_t fileType, bool multiSelect);

        Stream OpenFile(string fileName, bool allowWrite);
        bool CreateFile(string fileName);
        void DeleteFile(string fileName);
        string[] EnumerateFiles(string fileBase);
        Task<bool> LaunchFileAsync(string filePath);
        ulong GetFileSize(string fileName);

        string GetCurrentUser();
        bool CheckFileAccess();
        void ShowFileAccessPermissionsPage();
        void Quit();
    }
}
