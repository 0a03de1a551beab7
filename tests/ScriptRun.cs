/*
 * Sets up one debugger per test the way the editor does. It writes main.js, an empty script.usr
 * and a default.usp with the iteration count and constant pacing into a fresh temp folder, and
 * attaches RecordingCallbacks. DEVWEB_PATH is set to a folder found by walking up from the test
 * binaries. Tests call Start, then wait on Callbacks or WaitForHit; Dispose stops the debugger if
 * it is not Idle. Environment variables are process-wide and the runner has one inspector port, so
 * tests using this class belong in the non-parallel "runner" collection.
 */
using System;
using System.IO;
using System.Linq;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger;
using IXVEVO.Utt.DebuggerInterface;
using Xunit;

namespace DevWebDebugger.Tests
{
    /// <summary>
    /// Tests that start the runner share its inspector port, so they run one at a time.
    /// </summary>
    [CollectionDefinition("runner", DisableParallelization = true)]
    public class RunnerCollection
    {
    }

    /// <summary>
    /// A debugger made as the editor makes it, on a script folder of its own, with DEVWEB_PATH at
    /// the runner stand-in of the checkout.
    /// </summary>
    class ScriptRun : IDisposable
    {
        /// <summary>
        /// Found once when the type is first used; if no folder is found, the exception fails type
        /// initialization.
        /// </summary>
        public static readonly string DevWebFolder = FindDevWebFolder();

        public readonly IUttDebuggerInterface Debugger = new Factory().CreateDebuggerInstance();
        public readonly RecordingCallbacks Callbacks = new RecordingCallbacks();
        public readonly string Folder = Directory.CreateTempSubdirectory("script-").FullName;
        public string MainJs => Path.Combine(Folder, "main.js");

        public ScriptRun(string mainJs, int iterations = 1, int pacing = 0)
        {
            // Sets process-wide variables that every later run in the process sees; VUGEN_PATH is
            // removed.
            Environment.SetEnvironmentVariable("DEVWEB_PATH", DevWebFolder);
            Environment.SetEnvironmentVariable("VUGEN_PATH", null);
            File.WriteAllText(MainJs, mainJs);
            File.WriteAllText(Path.Combine(Folder, "script.usr"), string.Empty);
            // For example, iterations 2 and pacing 0 write RunLogicNumOfIterations=2 and
            // RunLogicPaceConstAfterTime=0 under the run root section.
            File.WriteAllText(Path.Combine(Folder, "default.usp"), "[RunLogicRunRoot]\nRunLogicNumOfIterations=" + iterations
                + "\nRunLogicPaceType=ConstAfter\nRunLogicPaceConstAfterTime=" + pacing + "\n");
            // Callbacks are attached before Start, so no event of the run is missed.
            Debugger.SetCallbacks(Callbacks);
        }

        public void Start()
        {
            Debugger.Start("-usr " + Path.Combine(Folder, "script.usr"));
        }

        public UttDebuggerInterfaceBreakpointHitEventArgs WaitForHit(int count = 1)
        {
            // The count covers the whole run, so WaitForHit(2) returns after the second hit; the
            // hit returned is the latest recorded, which can come after the count if more have
            // arrived.
            Callbacks.WaitFor(c => c.Events.OfType<UttDebuggerInterfaceBreakpointHitEventArgs>().Count() >= count);
            return Callbacks.Events.OfType<UttDebuggerInterfaceBreakpointHitEventArgs>().Last();
        }

        public IUttDebuggerInterfaceStackFrame TopFrame => Debugger.GetCallStack(1).GetStackFrame(0);

        public void Dispose()
        {
            if (Debugger.State != UttDebuggerInterfaceState.Idle)
            {
                Debugger.StopDebugging();
            }
        }

        private static string FindDevWebFolder()
        {
            // Checks each folder from the test binaries up to the root for stubs/DevWeb holding
            // DevWeb.exe.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string folder = Path.Combine(dir.FullName, "stubs", "DevWeb");
                if (File.Exists(Path.Combine(folder, "DevWeb.exe")))
                {
                    return folder;
                }
            }
            throw new DirectoryNotFoundException("stubs/DevWeb");
        }
    }
}
