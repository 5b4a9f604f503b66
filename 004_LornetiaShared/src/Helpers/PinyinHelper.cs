using System.Text;

namespace Lornetia.Shared.Helpers
{
    public static class PinyinHelper
    {
        /// <summary>
        /// The GB2312 code where each initial starts. The first level of GB2312 (0xB0A1-0xD7F9)
        /// is ordered by pinyin, so a character's initial is the last start at or below its code.
        /// </summary>
        private static readonly int[] Starts =
        {
            0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8,
            0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1, 0xD7FA
        };
        private const string Initials = "ABCDEFGHJKLMNOPQRSTWXYZ";

        private static readonly Encoding Gb2312;

        static PinyinHelper()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Gb2312 = Encoding.GetEncoding(936);
        }

        /// <summary>
        /// The upper-case initial of each Chinese character's pinyin (可口可乐 gives KKKL); ASCII
        /// letters and digits are kept, upper-cased; anything else is skipped. "" when nothing is
        /// left.
        /// </summary>
        public static string GetFirstPinyin(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c < 0x80)
                {
                    if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
                    continue;
                }
                var bytes = Gb2312.GetBytes(c.ToString());
                if (bytes.Length != 2) continue;
                int code = bytes[0] << 8 | bytes[1];
                for (int i = Initials.Length - 1; i >= 0; i--)
                {
                    if (code >= Starts[i] && code < Starts[Starts.Length - 1])
                    {
                        sb.Append(Initials[i]);
                        break;
                    }
                }
            }
            return sb.ToString();
        }
    }
}
