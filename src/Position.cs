using IXVEVO.Utt.DebuggerInterface;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    /// <summary>
    /// A position is a triplet: file, line, column
    /// </summary>
    public class Position : IUttDebuggerInterfaceSourcePosition
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public Position(string fileName, int lineColumn, int lineNumber)
        {
            FileName = fileName;
            LineColumn = lineColumn;
            LineNumber = lineNumber;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public Position() : this(string.Empty, -1, -1) { }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="source">the source of the new object</param>
        public Position(Position source) : this(source.FileName, source.LineColumn, source.LineNumber)
        {
        }

        /// <summary>
        /// The current file.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The column within the current line.
        /// </summary>
        public int LineColumn { get; set; }

        /// <summary>
        /// The line in the current file.
        /// </summary>
        public int LineNumber { get; set; }

        /// <summary>
        /// Assign the source to this one
        /// </summary>
        public void Assign(Position source)
        {
            this.FileName = source.FileName;
            this.LineColumn = source.LineColumn;
            this.LineNumber = source.LineNumber;
        }
    }
}
