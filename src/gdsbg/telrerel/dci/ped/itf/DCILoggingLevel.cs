namespace vs.com.dalbero.gdsbg.telrerel.dci.ped.itf
{
    /// <summary>Log levels of the platforms; a mandatory message passes every LogLevelMax.</summary>
    public enum DCILoggingLevel { DCILL_Mandatory = 0 }
}
