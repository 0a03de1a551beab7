using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using IXVEVO.Utt.DebuggerDomain.Interface;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    /// <summary>
    /// Debugger specific. Specifies options for the VuGenJs debugger.
    /// </summary>
    [DataContract(Name = "VugenDebuggerPluginOptions", Namespace = "http://hp.com/lt-lr/studio/vugen")]
    public class Options
    {
        /// <summary>
        /// specifies the vugen options root.
        /// </summary>
        public const string OptVugenDebuggerPlugin = "VugenDebuggerPluginOptions";

        /// <summary>
        /// Specifies the VugenDebuggerPluginOptions subpath to the UseAnimatedRun option, when running in the animated mode
        /// </summary>
        public const string OptUseAnimatedRun = "UseAnimatedRun";

        [DataMember]
        private List<String> m_runSection;
        /// <summary>
        /// Registers the type so the data contract serializer accepts Options where an object is
        /// declared.
        /// </summary>
        static Options()
        {
            UttDebuggerDomainDataContractSerializerOperationBehavior.AddKnownType(typeof(object), typeof(Options));
        }

        /// <summary>
        /// default constructor
        /// </summary>
        public Options()
        {
            this.UseAnimatedRun = false;
            // Delay between animated steps, in milliseconds, when UseAnimatedRun is set.
            this.AnimatedDelayMs = 100;
            this.InActionOnly = false;
            m_runSection = new List<string>();
        }

        /// <summary>
        /// The property specifies that we should use the animated mode to step through the script, without pausing in the debugger.
        /// If this property is false, the debugger will pause where the next step would be.
        /// </summary>
        [DataMember]
        public bool UseAnimatedRun { get; set; }

        /// <summary>
        /// Animation delay
        /// </summary>
        [DataMember]
        public int AnimatedDelayMs { get; set; }

        /// <summary>
        /// Specifies whether only the actions listed in <see cref="RunSection"/> are part of the run.
        /// </summary>
        [DataMember]
        public bool InActionOnly { get; set; }

        /// <summary>
        /// Specifies that the run pauses at the first line of the script.
        /// </summary>
        [DataMember]
        public bool IsPaused { get; set; }

        /// <summary>
        /// Specifies the section (only action for now) that will be run.
        /// </summary>
        public List<string> RunSection
        {
            // Returns the live list, so callers change the run section in place.
            get { return m_runSection; }
        }

        /// <summary>
        /// Returns true if the action passed is in the action active section.
        /// </summary>
        /// <param name="actionFileName">the action file name. Must include the extension.</param>
        public bool ActionIsInRunSection(string actionFileName)
        {
            // With InActionOnly off, every action is part of the run, even when RunSection is
            // empty.
            if (!this.InActionOnly)
                return true;

            // Strips everything from the first dot onward, so "Action.2.js" matches "Action", not
            // "Action.2".
            int index = actionFileName.IndexOf('.');
            string actionWithoutExtension;
            // A leading dot (index 0) or no dot leaves the name whole.
            if(index > 0)
            {
                actionWithoutExtension = actionFileName.Substring(0, index);
            }
            else
            {
                actionWithoutExtension = actionFileName;
            }

            // The field can be null after deserialization, because the constructor does not run
            // then.
            if(m_runSection == null)
            {
                return false;
            }
            // List.Contains is case-sensitive, so the action names must match exactly.
            return m_runSection.Contains(actionWithoutExtension);
        }

    }
}
