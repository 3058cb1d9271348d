namespace vs.com.dalbero.gdsbg.telrerel.dci.ped.reflection.wrapper
{
    /// <summary>Switches the messages of the domain proxies (appSetting DomainProxyMessageOff).</summary>
    public static class MetaDataFactory
    {
        public static bool IsMessageShown { get; set; }
    }
}
