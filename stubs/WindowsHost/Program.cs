// Stand-in for two parts of Windows that Mono lacks, for the setup launcher:
// - the user environment: Get/SetEnvironmentVariable with the target User read and write
//   HKEY_CURRENT_USER\Environment, as Windows keeps them (an empty value deletes);
// - service control: ServiceController's Status, Start() and WaitForStatus(status, timeout)
//   for the services whose state the host folder keeps, as a file $WINHOST_DIR/services/<name>
//   that holds Running, Stopped, or Failing for a stopped service that stops again whenever it
//   is started (names in lower case, since Windows matches them in any case).
// It patches those members with Harmony, then calls the launcher's entry point from its own
// folder, so that the launcher's Application.StartupPath is the install media.
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using HarmonyLib;
using Microsoft.Win32;

namespace WindowsHost
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            HostPatches.Apply();
            Assembly.LoadFrom(Path.Combine(Application.StartupPath, "proskeSetup.exe")).EntryPoint.Invoke(null, null);
        }
    }

    public static class HostPatches
    {
        public static void Apply()
        {
            var harmony = new Harmony("WindowsHost");
            harmony.Patch(typeof(Environment).GetMethod("GetEnvironmentVariable", new[] { typeof(string), typeof(EnvironmentVariableTarget) }),
                new HarmonyMethod(typeof(HostPatches), nameof(GetEnvironmentVariable)));
            harmony.Patch(typeof(Environment).GetMethod("SetEnvironmentVariable", new[] { typeof(string), typeof(string), typeof(EnvironmentVariableTarget) }),
                new HarmonyMethod(typeof(HostPatches), nameof(SetEnvironmentVariable)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(ServiceController), "Status"),
                new HarmonyMethod(typeof(HostPatches), nameof(Status)));
            harmony.Patch(typeof(ServiceController).GetMethod("Start", Type.EmptyTypes),
                new HarmonyMethod(typeof(HostPatches), nameof(Start)));
            harmony.Patch(typeof(ServiceController).GetMethod("WaitForStatus", new[] { typeof(ServiceControllerStatus), typeof(TimeSpan) }),
                new HarmonyMethod(typeof(HostPatches), nameof(WaitForStatus)));
        }

        static bool GetEnvironmentVariable(string __0, EnvironmentVariableTarget __1, ref string __result)
        {
            if (__1 != EnvironmentVariableTarget.User)
            {
                return true;
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Environment"))
            {
                __result = key == null ? null : (string)key.GetValue(__0);
            }
            return false;
        }

        static bool SetEnvironmentVariable(string __0, string __1, EnvironmentVariableTarget __2)
        {
            if (__2 != EnvironmentVariableTarget.User)
            {
                return true;
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Environment"))
            {
                if (string.IsNullOrEmpty(__1))
                {
                    key.DeleteValue(__0, false);
                }
                else
                {
                    key.SetValue(__0, __1);
                }
            }
            return false;
        }

        static bool Status(string ____name, ref ServiceControllerStatus __result)
        {
            __result = ServiceState(____name);
            return false;
        }

        static bool Start(string ____name)
        {
            ServiceState(____name);
            if (File.ReadAllText(StateFile(____name)).Trim() != "Failing")
            {
                File.WriteAllText(StateFile(____name), ServiceControllerStatus.Running + "\n");
            }
            return false;
        }

        static bool WaitForStatus(string ____name, ServiceControllerStatus __0, TimeSpan __1)
        {
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (ServiceState(____name) != __0)
            {
                if (waited.Elapsed > __1)
                {
                    throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
            }
            return false;
        }

        static string StateFile(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("WINHOST_DIR"), "services", name.ToLowerInvariant());
        }

        static ServiceControllerStatus ServiceState(string name)
        {
            string file = StateFile(name);
            if (!File.Exists(file))
            {
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            }
            string state = File.ReadAllText(file).Trim();
            return state == "Failing" ? ServiceControllerStatus.Stopped : (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), state);
        }
    }
}
