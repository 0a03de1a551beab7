// The editor's part and no more: loads the plug-in through its Factory, hands it callbacks that
// print each call, and turns the commands read from standard input, one a line, into calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger;
using IXVEVO.Utt.DebuggerInterface;

namespace Example
{
    /// <summary>
    /// Serves as the command loop and also as the callbacks object that every debugger it creates
    /// is given, so the debugger's reports print to the same console as the commands' own results,
    /// in between them.
    /// </summary>
    class Program : IUttDebuggerInterfaceCallbacks
    {
        /// <summary>
        /// Printed once at start-up, and again for any command word that Execute does not know.
        /// </summary>
        private const string Usage = "commands: start <.usr file or script folder>, break <file> <line> [condition], delete <file> <line>, clear, "
            + "pause, step, in, out, continue, eval <expression>, stack, option <IsPaused|UseAnimatedRun> <true|false>, stop, quit";

        /// <summary>
        /// One factory for the program's whole life; NewDebugger asks it for every debugger,
        /// including the first.
        /// </summary>
        private readonly Factory _factory = new Factory();
        /// <summary>
        /// Kept as the editor keeps them, for each new debugger.
        /// </summary>
        private readonly Dictionary<(string, int), string> _breakpoints = new Dictionary<(string, int), string>();
        /// <summary>
        /// Last value typed for each option name; NewDebugger replays these into each new debugger,
        /// so an option set before a restart still holds after it.
        /// </summary>
        private readonly Dictionary<string, bool> _options = new Dictionary<string, bool>();
        /// <summary>
        /// The debugger that commands go to; Run creates the first one, and a repeated start
        /// replaces it.
        /// </summary>
        private IUttDebuggerInterface _debugger;
        /// <summary>
        /// Whether Start has been called on the current debugger; the first start uses the debugger
        /// made in Run, and only later starts make a new one.
        /// </summary>
        private bool _started;

        static void Main()
        {
            new Program().Run();
        }

        private void Run()
        {
            Console.WriteLine("debugger: {0} ({1})", _factory.Name, _factory.Description);
            Console.WriteLine(Usage);
            // Made before the loop so its capabilities can be printed, and so commands such as
            // break or option reach a debugger before any run.
            _debugger = NewDebugger();
            IUttDebuggerInterfaceCapabilities capabilities = _debugger.Capabilities;
            // Lists every property of the capabilities interface by reflection as name=value
            // pairs, such as CanStep=True, so the line follows the interface without naming each
            // flag.
            Console.WriteLine("capabilities: {0}", string.Join(", ", typeof(IUttDebuggerInterfaceCapabilities).GetProperties()
                .Select(property => property.Name + "=" + property.GetValue(capabilities))));
            string line;
            // Reads until standard input ends, where ReadLine gives null, or until quit.
            while ((line = Console.ReadLine()) != null)
            {
                // Splits only at the first space so the rest keeps its own spaces; "eval a + 1"
                // gives the command "eval" and the rest "a + 1", and a blank line gives the
                // command "", which Execute ignores.
                string[] words = line.Trim().Split(' ', 2);
                string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
                // Checked here rather than in Execute because it must leave the loop, not just
                // skip one command.
                if (words[0] == "quit")
                {
                    break;
                }
                // Any failure is printed and the loop reads the next line; this covers a bad
                // number, a missing argument or an exception from the debugger.
                try
                {
                    Execute(words[0], rest);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: {0}", ex.Message);
                }
            }
            // State is a flags enum with no zero value; a debugger still running or paused when
            // input ends is stopped before the program exits.
            if (_debugger.State != UttDebuggerInterfaceState.Idle)
            {
                _debugger.StopDebugging();
            }
        }

        /// <summary>
        /// A debugger starts once, so each run gets a new one with the breakpoints and options typed
        /// so far.
        /// </summary>
        private IUttDebuggerInterface NewDebugger()
        {
            IUttDebuggerInterface debugger = _factory.CreateDebuggerInstance();
            debugger.SetCallbacks(this);
            foreach (var option in _options)
            {
                debugger.SetOption(option.Key, option.Value);
            }
            // Each saved breakpoint goes in at column 1, the column that break also uses, with its
            // condition or an empty string.
            foreach (var breakpoint in _breakpoints)
            {
                debugger.Breakpoints.Add(breakpoint.Key.Item1, breakpoint.Key.Item2, 1, breakpoint.Value);
            }
            return debugger;
        }

        private void Execute(string command, string rest)
        {
            // Splits into at most three parts and drops empty ones, so extra spaces between words
            // do no harm; the third part keeps the rest with its spaces, e.g. "main.js 5 iteration
            // = 2" gives main.js, 5 and "iteration = 2".
            string[] args = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "":
                    break;
                case "start":
                    // A debugger starts once, so a repeated start builds a new one that carries
                    // the saved breakpoints and options.
                    if (_started)
                    {
                        _debugger = NewDebugger();
                    }
                    _started = true;
                    // The whole rest is the path, so it may hold spaces; it is made absolute from
                    // the current folder and quoted after -usr.
                    _debugger.Start("-usr \"" + Path.GetFullPath(rest) + "\"");
                    break;
                case "break":
                    {
                        // Paths are made absolute so that "main.js" and "./main.js" name the same
                        // saved breakpoint; a second break on the same file and line replaces the
                        // saved condition.
                        var key = (Path.GetFullPath(args[0]), int.Parse(args[1]));
                        _breakpoints[key] = args.Length > 2 ? args[2] : string.Empty;
                        // Saved first and then added to the current debugger, so the breakpoint
                        // holds now and in every later run.
                        Console.WriteLine("added: {0}", _debugger.Breakpoints.Add(key.Item1, key.Item2, 1, _breakpoints[key]));
                    }
                    break;
                case "delete":
                    {
                        var key = (Path.GetFullPath(args[0]), int.Parse(args[1]));
                        // Removed from both the saved set and the live debugger; Remove does
                        // nothing for a key that was never saved, and the line prints what Delete
                        // reports.
                        _breakpoints.Remove(key);
                        Console.WriteLine("deleted: {0}", _debugger.Breakpoints.Delete(key.Item1, key.Item2, 1));
                    }
                    break;
                case "clear":
                    _breakpoints.Clear();
                    _debugger.Breakpoints.Clear();
                    break;
                case "pause":
                    PrintPosition(_debugger.Pause());
                    break;
                case "step":
                    PrintPosition(_debugger.Step());
                    break;
                case "in":
                    PrintPosition(_debugger.StepIn());
                    break;
                case "out":
                    PrintPosition(_debugger.StepOut());
                    break;
                case "continue":
                    _debugger.ContinueExecution();
                    break;
                case "eval":
                    {
                        // eval works in the topmost frame only, so one frame is requested; with no
                        // frames the id is empty, and the expression is the whole rest, spaces
                        // included.
                        IUttDebuggerInterfaceCallStack stack = _debugger.GetCallStack(1);
                        string frameId = stack.Count > 0 ? stack.GetStackFrame(0).Id : string.Empty;
                        IUttDebuggerInterfaceWatch watch = _debugger.EvaluateExpression(rest, frameId);
                        Console.WriteLine("{0} = {1} ({2}, {3})", watch.Expression, watch.Value.Value, watch.Value.TypeName, watch.Value.State);
                    }
                    break;
                case "stack":
                    {
                        // int.MaxValue asks for every frame; each prints as #index function
                        // file:line, with index 0 the frame that eval also uses.
                        IUttDebuggerInterfaceCallStack stack = _debugger.GetCallStack(int.MaxValue);
                        for (int i = 0; i < stack.Count; i++)
                        {
                            IUttDebuggerInterfaceStackFrame frame = stack.GetStackFrame(i);
                            Console.WriteLine("#{0} {1} {2}:{3}", i, frame.FunctionName, frame.FileName, frame.LineNumber);
                        }
                    }
                    break;
                case "option":
                    // bool.Parse accepts true or false in any letter case and throws on anything
                    // else, which Run prints. The value is saved for later debuggers, applied to
                    // this one and then read back to show what the debugger holds.
                    _options[args[0]] = bool.Parse(args[1]);
                    _debugger.SetOption(args[0], _options[args[0]]);
                    Console.WriteLine("{0} = {1}", args[0], _debugger.GetOption(args[0]));
                    break;
                case "stop":
                    _debugger.StopDebugging();
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        private static void PrintPosition(IUttDebuggerInterfaceSourcePosition position)
        {
            Console.WriteLine("at {0}:{1}", position.FileName, position.LineNumber);
        }

        private static void PrintMessage(string kind, UttDebuggerInterfaceOutputMessageEventArgs message)
        {
            // CustomData is appended in brackets only when there is some, so a plain message
            // prints as "output Information/0: hello".
            Console.WriteLine("{0} {1}/{2}: {3}{4}", kind, message.MessageType, message.SubType, message.Message,
                string.IsNullOrEmpty(message.CustomData) ? string.Empty : " [" + message.CustomData + "]");
        }

        /// <summary>
        /// Each callback only prints and changes no field, so commands keep working whatever the
        /// debugger reports.
        /// </summary>
        public void BreakpointHit(UttDebuggerInterfaceBreakpointHitEventArgs args)
        {
            Console.WriteLine("breakpoint hit: {0}:{1}", args.Breakpoint.FileName, args.Breakpoint.LineNumber);
        }

        public void OutputMessage(UttDebuggerInterfaceOutputMessageEventArgs args)
        {
            PrintMessage("output", args);
        }

        /// <summary>
        /// A batch prints one line per message, marked outputs rather than output, so batched and
        /// single messages can be told apart.
        /// </summary>
        public void OutputMessages(UttDebuggerInterfaceOutputMessageEventArgs[] args)
        {
            foreach (var message in args)
            {
                PrintMessage("outputs", message);
            }
        }

        public void StateChanged(UttDebuggerInterfaceStateChangedEventArgs args)
        {
            Console.WriteLine("state: {0} -> {1}", args.OldState, args.NewState);
        }

        public void CapabilitiesChanged(UttDebuggerInterfaceCapabilitiesChangedEventArgs args)
        {
            // Only notes the change; the capabilities are not read again.
            Console.WriteLine("capabilities changed");
        }
    }
}
