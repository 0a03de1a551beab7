// Stand-in for the script editor's debugger API (IXVEVO.Utt.DebuggerInterface): only the members
// that the plug-in and its host call, written from those callers.
using System;
using System.Collections.ObjectModel;

namespace IXVEVO.Utt.DebuggerInterface
{
    /// <summary>
    /// Debugger states; tested as flags, so no state is 0.
    /// </summary>
    [Flags]
    public enum UttDebuggerInterfaceState
    {
        Idle = 1,
        Running = 2,
        Paused = 4
    }

    public enum UttDebuggerInterfaceOutputMessageType
    {
        Information,
        Warning,
        Error
    }

    public enum UttDebuggerInterfaceVariableValueState
    {
        Normal,
        Unknown
    }

    /// <summary>
    /// Found by the editor in a plug-in; creates the debugger.
    /// </summary>
    public interface IUttDebuggerInterfaceFactory
    {
        IUttDebuggerInterface CreateDebuggerInstance();
        string Name { get; }
        string Description { get; }
    }

    /// <summary>
    /// The debugger the editor drives.
    /// </summary>
    public interface IUttDebuggerInterface
    {
        IUttDebuggerInterfaceBreakpointList Breakpoints { get; }
        IUttDebuggerInterfaceCapabilities Capabilities { get; }
        UttDebuggerInterfaceState State { get; }
        ReadOnlyCollection<UttDebuggerInterfaceOutputMessageEventArgs> Build(string command);
        ReadOnlyCollection<UttDebuggerInterfaceOutputMessageEventArgs> Compile(string command);
        void ContinueExecution();
        IUttDebuggerInterfaceWatch EvaluateExpression(string expression, string stackFrameId);
        IUttDebuggerInterfaceCallStack GetCallStack(int maxFrames);
        IUttDebuggerInterfaceLocalVariables GetLocalVariables(string stackFrameId);
        object GetOption(string name);
        IUttDebuggerInterfaceSourcePosition Pause();
        void SetCallbacks(IUttDebuggerInterfaceCallbacks callbacks);
        bool SetLocalVariableValue(string stackFrameId, string[] variableValueName, string newValue);
        void SetOption(string name, object value);
        void Start(string command);
        IUttDebuggerInterfaceSourcePosition Step();
        IUttDebuggerInterfaceSourcePosition StepIn();
        IUttDebuggerInterfaceSourcePosition StepOut();
        void StopDebugging();
    }

    /// <summary>
    /// What the debugger reports back to the editor.
    /// </summary>
    public interface IUttDebuggerInterfaceCallbacks
    {
        void BreakpointHit(UttDebuggerInterfaceBreakpointHitEventArgs args);
        void OutputMessage(UttDebuggerInterfaceOutputMessageEventArgs args);
        void OutputMessages(UttDebuggerInterfaceOutputMessageEventArgs[] args);
        void StateChanged(UttDebuggerInterfaceStateChangedEventArgs args);
        void CapabilitiesChanged(UttDebuggerInterfaceCapabilitiesChangedEventArgs args);
    }

    public interface IUttDebuggerInterfaceBreakpointList
    {
        int Add(string fileName, int lineNumber, int lineColumn, string condition);
        bool Delete(string fileName, int lineNumber, int lineColumn);
        IUttDebuggerInterfaceBreakpoint Find(string fileName, int lineNumber, int lineColumn);
        void Clear();
    }

    public interface IUttDebuggerInterfaceSourcePosition
    {
        string FileName { get; }
        int LineColumn { get; }
        int LineNumber { get; }
    }

    public interface IUttDebuggerInterfaceBreakpoint : IUttDebuggerInterfaceSourcePosition
    {
        string Condition { get; }
        string FunctionName { get; }
    }

    public interface IUttDebuggerInterfaceCapabilities
    {
        bool BreakpointHasFunctionName { get; }
        bool CanBreakpoints { get; }
        bool CanCallStack { get; }
        bool CanCallStackTopmostOnly { get; }
        bool CanConditionalBreakpoints { get; }
        bool CanEvaluateExpression { get; }
        bool CanLocals { get; }
        bool CanPause { get; }
        bool CanStep { get; }
        bool CanStepIn { get; }
        bool CanStepOut { get; }
    }

    public interface IUttDebuggerInterfaceCallStack
    {
        int Count { get; }
        IUttDebuggerInterfaceStackFrame GetStackFrame(int index);
    }

    public interface IUttDebuggerInterfaceStackFrame : IUttDebuggerInterfaceSourcePosition
    {
        string FunctionName { get; }
        string Id { get; }
    }

    public interface IUttDebuggerInterfaceWatch
    {
        string Expression { get; }
        IUttDebuggerInterfaceVariableValue Value { get; }
    }

    public interface IUttDebuggerInterfaceVariableValue
    {
        string Name { get; }
        UttDebuggerInterfaceVariableValueState State { get; }
        int SubValuesCount { get; }
        string TypeName { get; }
        string Value { get; }
        IUttDebuggerInterfaceVariableValue SubValue(int index);
    }

    public interface IUttDebuggerInterfaceLocalVariables
    {
    }

    public class UttDebuggerInterfaceStateChangedEventArgs : EventArgs
    {
        public UttDebuggerInterfaceState NewState { get; set; }
        public UttDebuggerInterfaceState OldState { get; set; }
    }

    public class UttDebuggerInterfaceOutputMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
        public UttDebuggerInterfaceOutputMessageType MessageType { get; set; }
        public int SubType { get; set; }
        public IUttDebuggerInterfaceSourcePosition SourcePosition { get; set; }
        public string CustomData { get; set; }
    }

    public class UttDebuggerInterfaceBreakpointHitEventArgs : EventArgs
    {
        public IUttDebuggerInterfaceBreakpoint Breakpoint { get; set; }
    }

    public class UttDebuggerInterfaceCapabilitiesChangedEventArgs : EventArgs
    {
    }
}
