// Stand-in for the host's Utility libraries (Utility, Utility.Types, Utility.EventArgs, Utility.IO):
// byte conversion, loading of embedded libraries, the shared cancellation flag, result event data and
// the USB presence check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Utility
{
    public static class Conversion
    {
        public static byte[] ToBigEndianByteArray(ushort value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }
    }

    public static class AssemblyLoading
    {
        /// <summary>
        /// Resolves the named libraries from the embedded resources of the given assembly; a resource
        /// is named by the prefix followed by the library's file name.
        /// </summary>
        public static void EnableDynamicLoadingForDlls(Assembly assembly, List<string> dlls, string resourcePrefix)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var fileName = new AssemblyName(args.Name).Name + ".dll";
                if (!dlls.Contains(fileName))
                    return null;
                using (var stream = assembly.GetManifestResourceStream(resourcePrefix + fileName))
                {
                    if (stream == null)
                        return null;
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    return Assembly.Load(bytes);
                }
            };
        }
    }
}

namespace Utility.Types
{
    /// <summary>A cancellation flag shared by reference between the layers; it can be cleared again.</summary>
    public class CancellationToken
    {
        public bool IsCancellationRequested { get; set; }
    }
}

namespace Utility.EventArgs
{
    public class ResultEventArgs : System.EventArgs
    {
        public ResultEventArgs(bool result, object data, string message)
        {
            Result = result;
            Data = data;
            Message = message;
        }

        public bool Result { get; }
        public object Data { get; }
        public string Message { get; }
    }
}

namespace Utility.IO
{
    /// <summary>Looks for a USB device with the given vendor and product id under /sys/bus/usb/devices.</summary>
    public class UsbDetector
    {
        private const string USB_DEVICES = "/sys/bus/usb/devices";
        private readonly ushort _vendorId;
        private readonly ushort _productId;

        public UsbDetector(ushort vendorId, ushort productId)
        {
            _vendorId = vendorId;
            _productId = productId;
        }

        public bool IsConnected()
        {
            if (!Directory.Exists(USB_DEVICES))
                return false;
            foreach (var device in Directory.GetDirectories(USB_DEVICES))
            {
                if (ReadId(device, "idVendor") == _vendorId && ReadId(device, "idProduct") == _productId)
                    return true;
            }
            return false;
        }

        private static int ReadId(string device, string file)
        {
            var path = Path.Combine(device, file);
            return File.Exists(path) ? Convert.ToInt32(File.ReadAllText(path).Trim(), 16) : -1;
        }
    }
}
