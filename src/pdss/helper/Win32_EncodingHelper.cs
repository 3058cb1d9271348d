using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace vs.com.dalbero.pdss.helper
{
    /// <summary>The console's output code page, and Simplified to Traditional Chinese.</summary>
    public static class Win32_EncodingHelper
    {
        public static int GetConsoleOutputCP()
        {
            return Console.OutputEncoding.CodePage;
        }

        /// <summary>
        /// On Windows the setter calls SetConsoleOutputCP. A Linux terminal decodes by its locale, which a program cannot
        /// switch (Mono would only write another code page's bytes to it): there it succeeds only when it is that code page already.
        /// </summary>
        public static bool SetConsoleOutputCP(int nCodePage)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return Console.OutputEncoding.CodePage == nCodePage;
            Console.OutputEncoding = Encoding.GetEncoding(nCodePage);
            return true;
        }

        /// <summary>Simplified to Traditional Chinese by Debian's OpenCC (opencc -c s2t.json), the Windows table being absent.</summary>
        public static string ToTraditional(string s)
        {
            ProcessStartInfo psi = new ProcessStartInfo("opencc", "-c s2t.json") { UseShellExecute = false, RedirectStandardInput = true,
                                                                                    RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false) };
            using (Process p = Process.Start(psi))
            {
                byte[] abIn = new UTF8Encoding(false).GetBytes(s);
                // written aside, since opencc answers line by line and a long text would fill both pipes
                Task tWrite = Task.Run(() => { p.StandardInput.BaseStream.Write(abIn, 0, abIn.Length); p.StandardInput.BaseStream.Close(); });
                string sRet = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                tWrite.Wait();
                if (0 != p.ExitCode)
                    throw new InvalidOperationException("opencc -c s2t.json: exit code " + p.ExitCode);
                return sRet;
            }
        }
    }
}
