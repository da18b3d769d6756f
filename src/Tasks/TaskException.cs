/*
 * Message-only exception that parameter validation throws when a required parameter is missing.
 */
using System;

namespace OpenSplash.Tasks
{
    public class TaskException : Exception
    {
        public TaskException(string message)
            : base(message) { }
    }
}
