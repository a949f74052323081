// Stand-in for WMI's provider extensions (System.Management.Instrumentation), which exist
// only on Windows. WMI is the host, and there is none here: these are the members the
// provider uses, and registering a class has nothing to publish it to.
using System;

namespace System.Management.Instrumentation
{
    /// <summary>Registers WMI classes with WMI (here: nothing to register with).</summary>
    public static class InstrumentationManager
    {
        public static void RegisterType(Type managementType)
        {
        }

        public static void UnregisterType(Type managementType)
        {
        }
    }

    /// <summary>Installs the provider's WMI classes (installutil's to run).</summary>
    public class DefaultManagementInstaller
    {
    }

    public class ManagementEntityAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public class ManagementKeyAttribute : Attribute
    {
    }

    public class ManagementProbeAttribute : Attribute
    {
    }

    public class ManagementTaskAttribute : Attribute
    {
    }

    public class ManagementEnumeratorAttribute : Attribute
    {
    }

    public class ManagementBindAttribute : Attribute
    {
    }

    public class ManagementNameAttribute : Attribute
    {
        public ManagementNameAttribute(string name)
        {
        }
    }
}
