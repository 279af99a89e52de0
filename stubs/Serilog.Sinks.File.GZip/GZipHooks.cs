// Replacement for the Serilog.Sinks.File.GZip package, which the registry does not serve:
// only the members that GartaLin's Logger calls. The hooks gzip-compress what the file sink writes.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Serilog.Sinks.File.GZip
{
    public class GZipHooks : FileLifecycleHooks
    {
        private readonly CompressionLevel _compressionLevel;

        public GZipHooks(CompressionLevel compressionLevel = CompressionLevel.Fastest)
        {
            _compressionLevel = compressionLevel;
        }

        public override Stream OnFileOpened(Stream underlyingStream, Encoding encoding)
        {
            return new GZipStream(underlyingStream, _compressionLevel);
        }
    }
}
