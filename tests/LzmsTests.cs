/*
 * Round-trips a temp folder through Lzms by bundling, packing, unpacking and unbundling it, and
 * expects the same relative paths and bytes back; a packed buffer with its first byte changed must
 * make Unpack throw.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class LzmsTests
{
    [Fact]
    public void PackedFolderComesBackWithEveryPathAndByte()
    {
        // Root ends in a slash, and the expected keys are paths relative to it with forward
        // slashes, such as DATA_U/RDT/a.bin.
        string root = Path.Combine(Path.GetTempPath(), "lzms-" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(root + "DATA_U/RDT");
        // 4000 ints cycling through 0 to 96 give 16000 repetitive bytes; the 3000 bytes seeded
        // with 1 are random.
        var text = Enumerable.Range(0, 4000).SelectMany(i => BitConverter.GetBytes(i % 97)).ToArray();
        var noise = new byte[3000];
        new Random(1).NextBytes(noise);
        File.WriteAllBytes(root + "DATA_U/RDT/a.bin", text);
        File.WriteAllBytes(root + "noise.bin", noise);
        try
        {
            var files = Lzms.Unbundle(Lzms.Unpack(Lzms.Pack(Lzms.Bundle(root))));
            Assert.Equal(new[] { "DATA_U/RDT/a.bin", "noise.bin" }, files.Select(f => f.Key).OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(text, files.Single(f => f.Key == "DATA_U/RDT/a.bin").Value);
            Assert.Equal(noise, files.Single(f => f.Key == "noise.bin").Value);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void PayloadWhoseLengthPrefixDisagreesFails()
    {
        var packed = Lzms.Pack(Enumerable.Repeat((byte)'a', 5000).ToArray());
        packed[0]++;
        Assert.StartsWith("decompress", Assert.ThrowsAny<Exception>(() => Lzms.Unpack(packed)).Message);
    }
}
