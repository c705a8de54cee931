// Stand-in for the Windows Runtime stream types that PdfService uses (Windows.Storage.Streams and
// the System.IO stream adapters): a random-access stream is a .NET stream held for the renderer.
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        /// <summary>The .NET stream that holds the content.</summary>
        Stream Content { get; }
    }

    public class InMemoryRandomAccessStream : IRandomAccessStream
    {
        public Stream Content { get; } = new MemoryStream();

        public void Dispose() => Content.Dispose();
    }

    internal sealed class StreamRandomAccessStream(Stream content) : IRandomAccessStream
    {
        public Stream Content => content;

        public void Dispose() => content.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new StreamRandomAccessStream(stream);

        /// <summary>The content at the position the random-access stream is at, as the Windows adapter hands it on.</summary>
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream) => windowsRuntimeStream.Content;
    }
}
