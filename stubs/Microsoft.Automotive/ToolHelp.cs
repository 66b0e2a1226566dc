// Stand-in for the CE ToolHelp wrapper: the running processes (System.Diagnostics.Process) by executable name.
using System.Diagnostics;

namespace ToolHelp
{
    public class ProcessHandler
    {
        readonly Process _process;

        ProcessHandler(Process process) { _process = process; }

        public static ProcessHandler[] GetProcesses()
        {
            return System.Array.ConvertAll(Process.GetProcesses(), p => new ProcessHandler(p));
        }

        public string ProcessName { get { return _process.ProcessName + ".exe"; } }

        public void Shutdown() { _process.Kill(); }
    }
}
