/*
 * Shared code reaches these members through DependencyService, as ScaleImageView does with
 * GetWebRoot. Besides files and paths, it covers image resizing, HTML hashtag replacement and
 * cookies. It also has a tool download that takes a CancellationToken and a ModernHttpClient
 * ProgressDelegate, with a running total and total size alongside its progress minimum and size.
 */
using ModernHttpClient;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace midafen
{
    /// <summary>
    /// Platform file, web root and package work; implemented by the platform project.
    /// </summary>
    public interface IFileService
    {
        void ConsoleWrite(string msg);
        string GetDatabaseFilePath(string fileName);
        bool Exist(string path);
        string GetWebRoot();
        string GetRootPath();
        string GetBaseUrl();
        string ReadFile(string path);
        byte[] ResizeImage(string path, int width, int height);
        string ReplaceHashTags(string html);
        void SavePicture(string fileName, Stream data, string folder);
        void ClearAllCookies();
        CookieCollection GetCookies(string url);
        Task downloadToolAsync(bool istoolkitdownload, int toolkitid, int toolid, string filename, float prog_min, float prog_size, float runningtotal, float totalsize, CancellationToken token, ProgressDelegate progress);
    }
}
