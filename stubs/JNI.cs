// Stand-in for the JNI bridge library (namespace JNI) that the Java platform uses, written for DDSCore from its callers.
using System;
using System.Collections.Generic;

namespace JNI
{
    public class JavaNativeInterface
    {
        public void LoadVM(Dictionary<string, string> dicJvmOptions, Microsoft.Win32.RegistryView rv)
        {
            throw new NotImplementedException("Java platform: bundled Java classes run on a JVM");
        }

        public void InstantiateJavaObject(string sClassName)
        {
            throw new NotImplementedException("Java platform: bundled Java classes run on a JVM");
        }
    }
}
