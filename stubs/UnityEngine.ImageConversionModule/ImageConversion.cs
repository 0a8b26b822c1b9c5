// Stand-in for Unity's image conversion: LoadImage reads a PNG's size into the texture; the pixels are not kept.
namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly byte[] pngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // The size is in the IHDR chunk, first after the signature, as two big-endian ints.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < pngSignature.Length; i++)
                if (data[i] != pngSignature[i]) return false;
            return tex.Reinitialize(BigEndian(data, 16), BigEndian(data, 20));
        }

        static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }
}
