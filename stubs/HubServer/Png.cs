// Stands in for the art the launcher's online services host: plain PNG pictures drawn at start.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace HubServer;

static class Png {
    /// <summary>A top-to-bottom gradient between two "#rrggbb" colours with a disc of the second one,
    /// placed by the name so that pictures of one game differ.</summary>
    public static byte[] Draw(string name, int width, int height, string top, string bottom) {
        var (a, b) = (Rgb(top), Rgb(bottom));
        int seed = name.Aggregate(17, (h, c) => h * 31 + c) & 0x7fffffff;
        double cx = width * (0.2 + seed % 60 / 100.0), cy = height * (0.2 + seed / 60 % 40 / 100.0);
        double r = Math.Min(width, height) * 0.18;
        var raw = new byte[(width * 3 + 1) * height];
        for (int y = 0, i = 0; y < height; y++) {
            raw[i++] = 0; // filter: none
            double t = height > 1 ? (double)y / (height - 1) : 0;
            for (int x = 0; x < width; x++) {
                bool disc = (x - cx) * (x - cx) + (y - cy) * (y - cy) < r * r;
                for (int c = 0; c < 3; c++)
                    raw[i++] = disc ? (byte)Math.Min(255, b[c] + 60) : (byte)(a[c] + (b[c] - a[c]) * t);
            }
        }
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8; ihdr[9] = 2; // 8 bits per channel, RGB
        using var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest)) z.Write(raw);
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", idat.ToArray()); Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static byte[] Rgb(string hex) => Convert.FromHexString(hex.TrimStart('#'));

    static void Chunk(Stream png, string type, byte[] data) {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        Encoding.ASCII.GetBytes(type, head.AsSpan(4));
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32([.. head[4..], .. data]));
        png.Write(head); png.Write(data); png.Write(crc);
    }

    static uint Crc32(byte[] data) {
        uint c = ~0u;
        foreach (var d in data) {
            c ^= d;
            for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (0u - (c & 1)));
        }
        return ~c;
    }
}
