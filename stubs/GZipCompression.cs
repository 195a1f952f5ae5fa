// Stand-in for the maker's compression class: real gzip through System.IO.Compression.
using System.IO;
using System.IO.Compression;

namespace Intuit.Applications.ProSeries.Utils.Compression
{
    public static class GZipCompression
    {
        public static MemoryStream Compress(MemoryStream input)
        {
            var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
            {
                input.CopyTo(gzip);
            }
            output.Position = 0;
            return output;
        }

        public static MemoryStream Decompress(MemoryStream input)
        {
            var output = new MemoryStream();
            using (var gzip = new GZipStream(input, CompressionMode.Decompress, true))
            {
                gzip.CopyTo(output);
            }
            output.Position = 0;
            return output;
        }
    }
}
