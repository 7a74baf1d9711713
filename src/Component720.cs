/*
 * Plain data holders with public fields: a component described by key, name and architecture, and
 * a result for a key with state, message, log, exit code, reboot flag and before/after string
 * arrays.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace GarsaTor
{
    public sealed class Component720
    {
        public string Key; public string Name; public string Architecture;
    }

    public sealed class ComponentResult720
    {
        public string Key; public string State; public string Message; public string Log; public int ExitCode; public bool Reboot; public string[] Before; public string[] After;
    }
}
