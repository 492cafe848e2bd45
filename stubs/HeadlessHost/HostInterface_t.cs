// Stand-in for the UWP head's UWPInterface_t (002_WelviTixUWP/src/UWPInterface_t.cs): the
// IPlatform of the headless host, on System.IO. Pickers ask for the path(s) on the host's input;
// launching a file and copying an image to the clipboard need a desktop or renderer, so they say so
// and do nothing.

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WelviTix.Interface;
using WelviTix.Models;

namespace HeadlessHost
{
    public class HostInterface_t : IPlatform
    {
        private readonly Host host;

        public HostInterface_t(Host hostIn)
        {
            host = hostIn;
        }

        public string Arguments { set; get; }

        public Task CopyImageToClipboardAsync(object element)
        {
            host.Print("(copy image to clipboard: not available here, no renderer)");
            return Task.CompletedTask;
        }

        // The file types each picker offers on UWP.
        private static string FileTypes(FileType_t fileType)
        {
            switch (fileType)
            {
                case FileType_t.ResultsFile: return "Result File (.brResult, .zip)";
                case FileType_t.TemplateFile: return "Template File (.brTemplate, .json)";
                case FileType_t.ImageFile: return "Image Files (.bmp, .png, .tif, .tiff, .jpg, .jpeg)";
                case FileType_t.PdfFile: return "Report File (.pdf)";
                case FileType_t.CsvFile: return "CSV Files (.csv, .txt)";
                default: return "Unknown Files (.txt)";
            }
        }

        public async Task<string> FileSavePickerAsync(string fileName, FileType_t fileType)
        {
            string line = await host.AskAsync($"SAVE FILE: {FileTypes(fileType)}, suggested name \"{fileName}\"\n" +
                "  type the path to save to (empty line = cancel):");
            // An empty string, not null, means the user cancelled.
            return string.IsNullOrWhiteSpace(line) ? "" : Path.GetFullPath(line.Trim());
        }

        public async Task<string[]> FileOpenPickerAsync(string baseName, FileType_t fileType, bool multiSelect)
        {
            string line = await host.AskAsync($"OPEN FILE{(multiSelect ? "S" : "")}: {FileTypes(fileType)}\n" +
                (multiSelect ? "  type one or more paths separated by ';' or '|' (empty line = cancel):"
                             : "  type the path to open (empty line = cancel):"));
            // Cancelling, or picking no files, returns null rather than an empty array.
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }
            List<string> fileNames = new List<string>();
            foreach (string part in multiSelect ? line.Split(new[] { ';', '|' }) : new[] { line })
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    fileNames.Add(Path.GetFullPath(part.Trim()));
                }
            }
            return fileNames.Count == 0 ? null : fileNames.ToArray();
        }

        public void ShowFileAccessPermissionsPage()
        {
        }

        public bool CheckFileAccess()
        {
            return true;
        }

        public Stream OpenFile(string fileName, bool allowWrite)
        {
            try
            {
                // As on UWP the file must exist, and a write-open always starts from an empty file.
                return allowWrite ? new FileStream(fileName, FileMode.Truncate, FileAccess.ReadWrite)
                                  : new FileStream(fileName, FileMode.Open, FileAccess.Read);
            }
            catch
            {
                // Any failure returns null instead of throwing, so callers must check for null.
                return null;
            }
        }

        public string[] EnumerateFiles(string fileBase)
        {
            try
            {
                // Every file in the folder that holds fileBase; its file name part is no filter.
                return Directory.GetFiles(Path.GetDirectoryName(fileBase));
            }
            catch
            {
                return null;
            }
        }

        public Task<bool> LaunchFileAsync(string filePath)
        {
            host.Print($"(launch {filePath}: not available here, no desktop)");
            return Task.FromResult(false);
        }

        public string GetCurrentUser()
        {
            return Environment.UserName;
        }

        public bool CreateFile(string fileName)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                // Any existing file is replaced.
                using (Stream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public void DeleteFile(string fileName)
        {
            try
            {
                File.Delete(fileName);
            }
            catch
            {
            }
        }

        public ulong GetFileSize(string fileName)
        {
            try
            {
                return (ulong)new FileInfo(fileName).Length;
            }
            catch
            {
                // 0 is also returned on failure, as on UWP.
                return 0;
            }
        }

        public void Quit()
        {
            host.Quit();
        }
    }
}
