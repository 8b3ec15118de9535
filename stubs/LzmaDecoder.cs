// Stand-in for the LZMA SDK's SevenZip.Compression.LZMA.Decoder, which the package registry does not serve:
// it hands the decoding to SharpCompress's LZMA decoder, which has the same SetDecoderProperties and Code members.
namespace SevenZip.Compression.LZMA
{
    public class Decoder : SharpCompress.Compressors.LZMA.Decoder
    {
    }
}
