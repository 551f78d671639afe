/*
 * Gives the rest of the app license state without letting native failures escape: status, the buy
 * address and reset each fall back to defaults or an error message when the library is unavailable
 * or throws. GetStatus parses the library's JSON into a new LicenseStatus on every call, so
 * IsRegistered, IsTrialExpired and ShouldNagUnregistered each make a fresh native query.
 * Activation runs on a worker thread, raises Changed whether it succeeds or fails, and maps known
 * failure prefixes to translated text. Config encryption and decryption need the library and throw
 * LicenseRequiredException without it.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using NativeInterop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Strings;

namespace EasyVideoCompressor.Licensing {
    public class LicenseRequiredException : Exception {
        /// <summary>
        /// The message is looked up through Translator at construction time, so it follows the
        /// language active when the exception is thrown.
        /// </summary>
        public LicenseRequiredException() : base(Translator.Get(StringTable.GetString7())) { }
    }

    public class LicenseStatus {
        public bool Registered { get; set; }
        public string Email { get; set; }
        public string Sku { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string Code16 { get; set; }
        public string Message { get; set; }
        /// <summary>试用总天数 / 剩余天数 / 是否到期 / 首次使用时间戳（Unix 秒，用于 24h 提醒节流）。</summary>
        public int TrialDaysTotal { get; set; }
        public int TrialDaysLeft { get; set; }
        /// <summary>
        /// Defaults to true so the fallback statuses built after load or parse failures count as an
        /// expired trial.
        /// </summary>
        public bool TrialExpired { get; set; } = true;
        public long TrialFirstUse { get; set; }
    }

    public static class LicenseService {
        public const string DefaultBuyUrl = "https://shop.example/product/EVC";
        /// <summary>
        /// Raised after every activation attempt and every reset, whether or not the native call
        /// succeeded.
        /// </summary>
        public static event Action Changed;

        /// <summary>动态库不可加载时的原因报告（路径+LoadLibrary 错误码）。</summary>
        public static string LoadError => LicenseNative.Available ? null : LicenseNative.LoadError;
        public static string BuyUrl {
            get {
                // Any exception from the native call falls back to the same table string used when
                // the library is unavailable.
                try { return LicenseNative.Available ? LicenseNative.GetBuyUrl() : StringTable.GetString8(); }
                catch { return StringTable.GetString8(); }
            }
        }

        public static LicenseStatus GetStatus() {
            try {
                if (!LicenseNative.Available) return new LicenseStatus { Message = LicenseNative.LoadError };
                // DateParseHandling.None keeps date values as raw strings, so the expiry below is
                // parsed with the invariant culture and RoundtripKind rather than by Json.NET
                // automatically.
                var j = JsonConvert.DeserializeObject<JObject>(LicenseNative.GetStatusJson(),
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                // Absent keys give Registered false, TrialExpired true and zero for the numeric
                // fields.
                var s = new LicenseStatus {
                    Registered = j.Value<bool?>(StringTable.GetString9()) ?? false,
                    Email = j.Value<string>(StringTable.GetString10()),
                    Sku = j.Value<string>(StringTable.GetString11()),
                    Code16 = j.Value<string>(StringTable.GetString12()),
                    Message = j.Value<string>(StringTable.GetString13()),
                    TrialDaysTotal = j.Value<int?>(StringTable.GetString14()) ?? 0,
                    TrialDaysLeft = j.Value<int?>(StringTable.GetString15()) ?? 0,
                    TrialExpired = j.Value<bool?>(StringTable.GetString16()) ?? true,
                    TrialFirstUse = j.Value<long?>(StringTable.GetString17()) ?? 0
                };
                // A missing expiry key falls back to a table string; if parsing fails, ExpiryDate
                // stays null, and a parsed value is converted to local time.
                if (DateTimeOffset.TryParse(j.Value<string>(StringTable.GetString18()) ?? StringTable.GetString19(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var exp))
                    s.ExpiryDate = exp.LocalDateTime;
                return s;
            } catch (Exception ex) { return new LicenseStatus { Message = ex.Message }; }
        }

        /// <summary>
        /// Each read runs a full native status query and JSON parse.
        /// </summary>
        public static bool IsRegistered => GetStatus().Registered;

        /// <summary>试用过期且未激活。</summary>
        public static bool IsTrialExpired { get { var s = GetStatus(); return !s.Registered && s.TrialExpired; } }

        /// <summary>未激活时是否提醒：试用到期或无首次使用记录则提醒；否则首次使用满 24 小时后提醒。</summary>
        public static bool ShouldNagUnregistered {
            get {
                var s = GetStatus();
                if (s.Registered) return false;
                // A missing or zero first-use timestamp is treated as due for a reminder.
                if (s.TrialExpired || s.TrialFirstUse <= 0) return true;
                // E.g. first use at 1000000 and now at 1086400 gives exactly 86400 seconds and
                // returns true, while 1086399 returns false.
                return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - s.TrialFirstUse >= 86400;
            }
        }

        /// 读取宿主参数；核心库不可用或出错时返回 false
        public static bool Init() {
            try {
                if (!LicenseNative.Available) return false;
                // The parameters are read only as a probe and then discarded; true means the call
                // did not throw.
                LicenseNative.ReadParams();
                return true;
            }
            catch { return false; } // 坏/缺 evc_core.dll：注销态而非启动崩溃
        }

        public static async Task<string> ActivateAsync(string Name, string Email, string Key) {
            if (!LicenseNative.Available) return LicenseNative.LoadError;
            string err;
            try {
                // Task.Run keeps the native activation off the caller's thread, and any exception
                // it throws becomes the returned error text.
                err = await Task.Run(() => LicenseNative.Activate(Name, Email, Key));
            }
            catch (Exception ex) { err = ex.Message; }
            Changed?.Invoke();
            // Only failures are localized; null still means success to the caller.
            return err == null ? null : Localize(err);
        }

        static string Localize(string msg) {
            // Case-insensitive prefix matches choose a translated message, and anything that does
            // not match is returned unchanged.
            if (msg.StartsWith(StringTable.GetString20(), StringComparison.OrdinalIgnoreCase)) return Translator.Get(StringTable.GetString21());
            if (msg.StartsWith(StringTable.GetString22(), StringComparison.OrdinalIgnoreCase)) return Translator.Get(StringTable.GetString23());
            return msg;
        }

        public static void Reset() {
            // The native result is ignored; an exception is written as a trace warning instead of
            // being thrown.
            try { if (LicenseNative.Available) LicenseNative.ResetLicense(); }
            catch (Exception ex) { System.Diagnostics.Trace.TraceWarning(StringTable.GetString24() + ex.Message); }
            Changed?.Invoke();
        }

        /// <summary>
        /// Without the library, every input is reported as not encrypted.
        /// </summary>
        public static bool IsEncryptedConfig(byte[] Data) =>
            LicenseNative.Available && LicenseNative.IsConfigEncrypted(Data);

        public static byte[] EncryptConfig(byte[] Plain) {
            if (!LicenseNative.Available) throw new LicenseRequiredException();
            return LicenseNative.EncryptConfigBytes(Plain);
        }

        public static byte[] DecryptConfig(byte[] Data) {
            if (!LicenseNative.Available) throw new LicenseRequiredException();
            return LicenseNative.DecryptConfigBytes(Data);
        }
    }
}
