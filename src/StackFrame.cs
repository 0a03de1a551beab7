/*
 * Holds one call stack entry (function name, frame id, file and line) and can copy itself for
 * CallStack.Clone.
 */
using System;
using IXVEVO.Utt.DebuggerInterface;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    /// <summary>
    /// This class implements the <see cref="IUttDebuggerInterfaceStackFrame"/> interface.
    /// </summary>
    public class StackFrame : IUttDebuggerInterfaceStackFrame, IUttDebuggerInterfaceSourcePosition, ICloneable
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public StackFrame(string functionName, string id, string fileName, int lineNumber)
        {
            // LineColumn is not a constructor parameter, so it stays 0 until set.
            FunctionName = functionName;
            Id = id;
            FileName= fileName;
            LineNumber = lineNumber;
        }

        #region IUttDebuggerInterfaceStackFrame Members
        public string FileName { get; set; }

        public string FunctionName { get; set; }

        public string Id { get; set; }

        public int LineColumn { get; set; }

        public int LineNumber { get; set; }
        #endregion

        /// <summary>
        /// Clones this object.
        /// </summary>
        /// <returns>new clone</returns>
        public object Clone()
        {
            // The copy is built from the four constructor values, so LineColumn is not carried
            // over and the clone's is 0.
            return new StackFrame(FunctionName, Id, FileName, LineNumber);
        }

    }
}
