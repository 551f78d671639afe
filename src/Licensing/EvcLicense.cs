/*
 * Wraps a native core library for license activation, status, reset, a purchase address, host
 * parameters and config encryption. Available loads the library once, by full path from a
 * subfolder of the application directory, under a lock, and records why loading failed.
 * LoadLibraryW puts that module in the process before any DllImport with the same module name
 * resolves. Text results come back through byte buffers sized by the caller, with one retry at the
 * size the native call returns. The encrypt and decrypt paths turn negative return codes into
 * LicenseRequiredException or InvalidDataException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using EasyVideoCompressor.Licensing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Strings;

namespace EasyVideoCompressor.Licensing {
    /// <summary>
    /// Sequential layout keeps the four ints in declaration order, which is how evc_params fills
    /// them through its out parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EvcParams {
        public int Licensed;
        public int Reserved1;
        public int Reserved2;
        public int Reserved3;
    }
}

namespace NativeInterop {
    internal static class LicenseNative {
        const string DllName = "evc_core";
        static readonly object _load = new object();
        /// <summary>
        /// Null means the library has not been probed yet; once set, it is never probed again, so a
        /// failed load stays failed for the rest of the process.
        /// </summary>
        static bool? _available;
        static string _loadError;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern int evc_activate(byte[] name, byte[] email, byte[] key, byte[] out_, int outLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern int evc_status(byte[] json, int outLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern int evc_reset();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern int evc_buy_url(byte[] out_, int outLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void evc_params(out EvcParams p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern int evc_config_encrypt(byte[] plain_, int plainLen, byte[] out_, int outLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern int evc_config_decrypt(byte[] data_, int dataLen, byte[] out_, int outLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern int evc_config_is_encrypted(byte[] data_, int dataLen);

        public static string LoadError => _loadError;
        public static bool Available {
            get {
                // The lock makes sure the file check and LoadLibraryW run only once, even when
                // several threads ask for Available at the same time.
                lock (_load) if (_available == null) {
                    var dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString1(), StringTable.GetString2());
                    // A missing file is reported before LoadLibraryW is tried, so that error names
                    // only the path and carries no Win32 error code.
                    if (!File.Exists(dll)) _loadError = dll + StringTable.GetString3();
                    else if (LoadLibraryW(dll) == IntPtr.Zero)
                        _loadError = string.Format(StringTable.GetString4(), dll, Marshal.GetLastWin32Error());
                    // Success is defined only as no error having been recorded by either branch
                    // above.
                    _available = _loadError == null;
                }
                return _available.Value;
            }
        }

        static byte[] Utf8Z(string s) => Encoding.UTF8.GetBytes(s + StringTable.GetString5());

        /// <summary>
        /// Treats the native return value as the size needed including one trailing byte, which is
        /// dropped from the decoded text; e.g. a return of 1500 reallocates to 1500 bytes, calls
        /// again and decodes 1499 bytes, while a return of 0 or less gives an empty string through
        /// Math.Max.
        /// </summary>
        static string Read(Func<byte[], int, int> call) {
            var buf = new byte[1024];
            var need = call(buf, buf.Length);
            if (need > buf.Length) {
                buf = new byte[need];
                need = call(buf, buf.Length);
            }
            return Encoding.UTF8.GetString(buf, 0, Math.Max(0, Math.Min(need, buf.Length) - 1));
        }

        /// 返回 null 表示成功；否则返回错误原因
        public static string Activate(string name, string email, string key) {
            var msg = new byte[1024];
            // A zero return means success and yields null; otherwise the message is decoded up to
            // the first zero byte, or across all 1024 bytes if none is found, with no retry for
            // longer messages.
            if (evc_activate(Utf8Z(name), Utf8Z(email), Utf8Z(key), msg, msg.Length) == 0) return null;
            var n = Array.IndexOf(msg, (byte)0);
            return Encoding.UTF8.GetString(msg, 0, n < 0 ? msg.Length : n);
        }
        public static string GetStatusJson() => Read(evc_status);
        public static bool ResetLicense() => evc_reset() == 0;
        public static string GetBuyUrl() => Read(evc_buy_url);
        public static EvcParams ReadParams() { evc_params(out var p); return p; }

        public static bool IsConfigEncrypted(byte[] data) => evc_config_is_encrypted(data, data.Length) != 0;

        public static byte[] EncryptConfigBytes(byte[] plain) => Crypt(evc_config_encrypt, plain);
        public static byte[] DecryptConfigBytes(byte[] data) => Crypt(evc_config_decrypt, data);

        static byte[] Crypt(Func<byte[], int, byte[], int, int> op, byte[] input) {
            // The output buffer starts 64 bytes larger than the input, with at least 64 bytes;
            // e.g. a 100-byte input gets a 164-byte buffer, and a result of 120 is copied out as
            // 120 bytes.
            var buf = new byte[Math.Max(64, input.Length + 64)];
            var n = op(input, input.Length, buf, buf.Length);
            // A result of -1 maps to LicenseRequiredException and any other negative result maps
            // to InvalidDataException; the retry below keeps the same mapping.
            if (n == -1) throw new LicenseRequiredException();
            if (n < 0) throw new InvalidDataException(EasyVideoCompressor.Translator.Get(StringTable.GetString6()));
            // A result larger than the buffer is read as the size needed, so the buffer is resized
            // to exactly that size and the operation runs once more.
            if (n > buf.Length) {
                buf = new byte[n];
                n = op(input, input.Length, buf, buf.Length);
                if (n < 0) throw n == -1 ? (Exception)new LicenseRequiredException() : new InvalidDataException(EasyVideoCompressor.Translator.Get(StringTable.GetString6()));
            }
            // The copy trims the result to the n bytes the native call reports having written.
            var x = new byte[n];
            Array.Copy(buf, x, n);
            return x;
        }
    }
}
