/*
 * Lets installer tools such as InstallUtil register this assembly's WMI management schema, using
 * the default management installer unchanged.
 */
using System.ComponentModel;
using System.Management.Instrumentation;

namespace Obrotro.UPM.Wmi
{
    [RunInstaller(true)]
    public class ProviderInstaller : DefaultManagementInstaller
    {
    }
}
