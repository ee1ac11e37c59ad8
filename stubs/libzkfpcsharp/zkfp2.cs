// Stand-in for the scanner maker's libzkfpcsharp SDK: no device here, so the folder "scanner" in the
// working folder is the connected scanner, and each file put into it is one finger press of raw
// 8-bit grey pixels, row by row, for a sensor of SensorWidth x SensorHeight.
using System;
using System.IO;
using System.Linq;

namespace libzkfpcsharp
{
    public static class zkfperrdef
    {
        public const int ZKFP_ERR_OK = 0;
    }

    public static class zkfp2
    {
        const string ScannerFolder = "scanner";
        const int SensorWidth = 300, SensorHeight = 400;
        const int NoFinger = -8;

        public static int Init() { return zkfperrdef.ZKFP_ERR_OK; }

        public static int Terminate() { return zkfperrdef.ZKFP_ERR_OK; }

        public static int GetDeviceCount() { return Directory.Exists(ScannerFolder) ? 1 : 0; }

        public static IntPtr OpenDevice(int index)
        {
            return index < GetDeviceCount() ? new IntPtr(1) : IntPtr.Zero;
        }

        public static int CloseDevice(IntPtr devHandle) { return zkfperrdef.ZKFP_ERR_OK; }

        // code 1 is the image width, code 2 the image height, as 4 little-endian bytes
        public static int GetParameters(IntPtr devHandle, int code, byte[] paramValue, ref int size)
        {
            BitConverter.GetBytes(code == 1 ? SensorWidth : SensorHeight).CopyTo(paramValue, 0);
            size = 4;
            return zkfperrdef.ZKFP_ERR_OK;
        }

        public static bool ByteArray2Int(byte[] buf, ref int value)
        {
            value = BitConverter.ToInt32(buf, 0);
            return true;
        }

        public static int AcquireFingerprint(IntPtr devHandle, byte[] imgBuffer, byte[] template, ref int size)
        {
            string press = Directory.Exists(ScannerFolder) ? Directory.GetFiles(ScannerFolder).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault() : null;
            if (press == null) return NoFinger;
            byte[] pixels = File.ReadAllBytes(press);
            Array.Copy(pixels, imgBuffer, Math.Min(pixels.Length, imgBuffer.Length));
            File.Delete(press);
            return zkfperrdef.ZKFP_ERR_OK;
        }
    }
}
