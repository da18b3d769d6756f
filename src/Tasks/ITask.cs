/*
 * Shared contract for tasks: a fixed identity, display text, and a replaceable execution delegate.
 */
using System;
using System.Collections.Generic;

namespace OpenSplash.Tasks
{
    public interface ITask
    {
        object ID { get; }

        string DisplayName { get; }
        string Description { get; }

        Func<ITask, Dictionary<string, string>, string> Execute { get; set; }
    }
}
