/*
 * Keeps the program's literal strings in one byte table, which the static constructor transforms
 * in place into UTF-8 text. Each GetStringN accessor decodes its fixed offset and length on first
 * use and caches the result in the matching stringCache slot. Because other code reaches the table
 * only through these accessors, the static constructor always runs before any decoding. The
 * segments are contiguous: each offset equals the previous offset plus its length, and the last
 * segment ends at 338.
 */
namespace Strings {
    internal class StringTable {
        internal static byte[] encodedBytes;
        internal static string[] stringCache;

        /// <summary>
        /// There is no lock; threads racing on the same first call each decode and store identical
        /// text.
        /// </summary>
        private static string Decode(int index, int offset, int length) {
            var text = System.Text.Encoding.UTF8.GetString(encodedBytes, offset, length);
            stringCache[index] = text;
            return text;
        }

        /// <summary>
        /// A null slot means the string has not been decoded yet; after decoding, later calls
        /// return the cached string.
        /// </summary>
        public static string GetString0() => stringCache[0] ?? Decode(0, 0, 15);
        public static string GetString1() => stringCache[1] ?? Decode(1, 15, 3);
        public static string GetString2() => stringCache[2] ?? Decode(2, 18, 12);
        public static string GetString3() => stringCache[3] ?? Decode(3, 30, 10);
        public static string GetString4() => stringCache[4] ?? Decode(4, 40, 35);
        public static string GetString5() => stringCache[5] ?? Decode(5, 75, 1);
        public static string GetString6() => stringCache[6] ?? Decode(6, 76, 16);
        public static string GetString7() => stringCache[7] ?? Decode(7, 92, 15);
        public static string GetString8() => stringCache[8] ?? Decode(8, 107, 30);
        public static string GetString9() => stringCache[9] ?? Decode(9, 137, 10);
        public static string GetString10() => stringCache[10] ?? Decode(10, 147, 5);
        public static string GetString11() => stringCache[11] ?? Decode(11, 152, 3);
        public static string GetString12() => stringCache[12] ?? Decode(12, 155, 6);
        public static string GetString13() => stringCache[13] ?? Decode(13, 161, 7);
        public static string GetString14() => stringCache[14] ?? Decode(14, 168, 16);
        public static string GetString15() => stringCache[15] ?? Decode(15, 184, 15);
        public static string GetString16() => stringCache[16] ?? Decode(16, 199, 13);
        public static string GetString17() => stringCache[17] ?? Decode(17, 212, 15);
        public static string GetString18() => stringCache[18] ?? Decode(18, 227, 11);
        public static string GetString19() => stringCache[19] ?? Decode(19, 238, 0);
        public static string GetString20() => stringCache[20] ?? Decode(20, 238, 25);
        public static string GetString21() => stringCache[21] ?? Decode(21, 263, 17);
        public static string GetString22() => stringCache[22] ?? Decode(22, 280, 22);
        public static string GetString23() => stringCache[23] ?? Decode(23, 302, 13);
        public static string GetString24() => stringCache[24] ?? Decode(24, 315, 23);

        static StringTable() {
            // There are 25 slots, one for each accessor GetString0 through GetString24.
            stringCache = new string[25];
            encodedBytes = new byte[] {
                245, 232, 218, 204, 207, 219, 201, 233, 199, 207, 197, 198, 199, 211, 193, 221, 140, 143, 221, 207,
                221, 224, 223, 210, 192, 214, 158, 213, 218, 219, 148, 219, 229, 255, 168, 239, 225, 250, 226, 233,
                249, 179, 253, 187, 166, 203, 235, 228, 254, 215, 241, 251, 236, 254, 238, 228, 178, 245, 241, 248,
                250, 242, 240, 181, 194, 142, 154, 155, 129, 157, 204, 150, 211, 158, 201, 225, 163, 149, 150, 166,
                149, 149, 158, 144, 153, 188, 147, 143, 128, 134, 128, 133, 164, 146, 147, 161, 184, 162, 169, 165,
                139, 183, 188, 164, 176, 166, 164, 169, 178, 179, 180, 182, 224, 244, 247, 177, 191, 187, 185, 174,
                185, 253, 179, 190, 187, 248, 164, 167, 69, 79, 93, 74, 90, 0, 105, 123, 97, 81, 69, 70,
                79, 84, 80, 64, 72, 94, 92, 92, 83, 94, 85, 81, 65, 88, 69, 82, 89, 83, 81, 4,
                60, 102, 109, 122, 125, 110, 107, 104, 118, 113, 105, 96, 106, 88, 96, 100, 99, 104, 71, 109,
                113, 107, 125, 113, 102, 97, 121, 112, 122, 72, 112, 116, 19, 24, 55, 5, 11, 9, 24, 25,
                16, 10, 1, 13, 57, 2, 28, 21, 19, 9, 29, 29, 10, 13, 21, 28, 30, 44, 22, 24,
                4, 4, 0, 42, 63, 56, 45, 44, 54, 63, 37, 63, 59, 28, 36, 32, 50, 34, 13, 43,
                44, 58, 52, 48, 58, 127, 46, 56, 53, 58, 35, 37, 36, 54, 32, 60, 197, 197, 136, 202,
                193, 203, 201, 255, 199, 196, 229, 211, 212, 238, 202, 211, 219, 215, 209, 221, 253, 208, 216, 216,
                252, 214, 196, 198, 217, 197, 223, 149, 248, 238, 249, 252, 235, 252, 248, 173, 228, 226, 233, 237,
                227, 227, 214, 224, 253, 222, 234, 235, 208, 250, 232, 234, 253, 225, 251, 244, 224, 244, 203, 246,
                133, 153, 141, 201, 156, 138, 159, 136, 150, 195, 134, 128, 143, 139, 129, 129, 192, 219
            };
            for (int i = 0; i < encodedBytes.Length; i++) {
                // Each byte is XORed with its own index and with 170, so applying the same step
                // again would restore the stored value; it runs once, because the static
                // constructor runs once.
                encodedBytes[i] = (byte)(encodedBytes[i] ^ i ^ 170);
            }
        }
    }
}
