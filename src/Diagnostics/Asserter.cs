using System;
using System.Diagnostics;

namespace OpenSplash.Diagnostics {

    /// <summary>
    /// Provides Assertion functionality to break the debugger if the passed in
    /// condition fails.
    /// </summary>
    public static class Asserter {

        /// <summary>
        /// Asserts the specified condition based on the value of the condition paramter.
        /// </summary>
        /// <param name='condition'>
        /// If this condition is false the Debugger will break.
        /// </param>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Assert(bool condition) {
#if DEBUG
            if (!condition) {
                Debugger.Break();
            }
#endif
        }
        /// <summary>
        /// Asserts the specified condition based on the value of the condition paramter.
        /// </summary>
        /// <param name='condition'>
        /// If this condition is false the Debugger will break.
        /// </param>
        /// <param name='message'>
        /// This message will be printed to the console if the condition is false.
        /// </param>
        [DebuggerStepThrough]
        [Conditional("DEBUG")]
        public static void Assert(bool condition, string message) {
#if DEBUG
            if(!condition) {
                Console.WriteLine("Assertion Failed! - {0}", message);
                Debugger.Break();
            }
#endif
        }
        /// <summary>
        /// Asserts the specified condition based on the value of the condition paramter.
        /// </summary>
        /// <param name='condition'>
        /// If this condition is false the Debugger will break.
        /// </param>
        /// <param name='message'>
        /// This message will be printed to the console if the condition is false.
        /// </param>
        /// <param name='detailMessage'>
        /// Additional detail about the failed condition.
        /// </param>
        [DebuggerStepThrough]
        [Conditional("DEBUG")]
        public static void Assert(bool condition, string message, string detailMessage) {
#if DEBUG
            if(!condition) {
                Console.WriteLine("Assertion Failed! - {0} - {1}", message, detailMessage);
                Debugger.Break();
            }
#endif
        }
    }
}
