// Stand-in for ModernHttpClient: NativeMessageHandler is the platform HttpClientHandler; ProgressDelegate
// is the download-progress callback type.
using System.Net.Http;

namespace ModernHttpClient
{
    public delegate void ProgressDelegate(long bytes, long totalBytes, long totalBytesExpected);

    public class NativeMessageHandler : HttpClientHandler { }
}
