/*
 * Contract for fetching toolkits, tools and images. Toolkit and tool downloads take a
 * CancellationToken, and tool downloads report progress through a ModernHttpClient
 * ProgressDelegate.
 */
using ModernHttpClient;
using System.Threading;
using System.Threading.Tasks;

namespace midafen
{
    public interface IDownloadService
    {
        Task downloadToolkitAsync(int toolkitid, CancellationToken token);
        Task downloadToolAsync(bool istoolkitdownload, int toolid, string filename, float prog_min, float prog_size, CancellationToken token, ProgressDelegate handleDownloadProgress);
        string GetAmzDate();
        string GetBlobUrl(string name);
        Task downloadImage(string url, string filename = "");
    }
}
