namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    /// <summary>Resolves the assemblies that an AppDomain cannot find from a bundle, library paths and other resolvers.</summary>
    public interface IAssemblyResolveHelper
    {
        void register(string sBundleArchivePath, string[] asLibPaths);
        void register(IAssemblyResolveHelper iarhOther);
        /// <summary>The image of the assembly with the simple name sName, or null.</summary>
        byte[] findAssembly(string sName);
    }
}
