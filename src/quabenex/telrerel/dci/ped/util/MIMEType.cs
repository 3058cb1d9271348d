namespace vs.com.dalbero.quabenex.telrerel.dci.ped.util
{
    /// <summary>MIME types of mail attachments.</summary>
    public static class MIMEType
    {
        /// <summary>The MIME type of a file extension given without its dot; application/octet-stream when unknown.</summary>
        public static string getMIMEType(string sExtension)
        {
            return System.Web.MimeMapping.GetMimeMapping("file." + sExtension);
        }
    }
}
