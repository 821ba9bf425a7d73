using System.Text;

namespace UpgradeMonitor
{
    internal static class Helper
    {
        // The script's text as UTF-16 LE bytes, the encoding that SMS_Scripts.Script holds in base64.
        public static byte[] ToByteArray(string text)
        {
            return Encoding.Unicode.GetBytes(text);
        }
    }
}
