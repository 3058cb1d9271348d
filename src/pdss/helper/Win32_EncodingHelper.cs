using System;
using System.Text;

namespace vs.com.dalbero.pdss.helper
{
    /// <summary>The console's output code page, and Simplified to Traditional Chinese.</summary>
    public static class Win32_EncodingHelper
    {
        public static int GetConsoleOutputCP()
        {
            return Console.OutputEncoding.CodePage;
        }

        public static bool SetConsoleOutputCP(int nCodePage)
        {
            Console.OutputEncoding = Encoding.GetEncoding(nCodePage);
            return true;
        }

        public static string ToTraditional(string s)
        {
            throw new NotImplementedException("Python platform: bundled scripts run by IronPython");
        }
    }
}
