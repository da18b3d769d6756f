/*
 * Declares two task types, one for reading and one for writing configuration values. Each type
 * reports a fixed CommonTasks ID, a display name and a description. Their TaskParameter attributes
 * list the parameters that Task.ValidateTaskParameters requires. Execute is a settable delegate
 * with no default, so it stays null until a caller assigns it.
 */
using System;
using System.Collections.Generic;

namespace OpenSplash.Tasks
{
    [TaskParameter("Name", true), TaskParameter("Key", true)]
    public class ConfigurationGetValueTask : ITask
    {
        public object ID
        {
            get
            {
                return CommonTasks.ConfigurationGetValue;
            }
        }

        public string DisplayName
        {
            get
            {
                return "Get Configuration Value";
            }
        }

        public string Description
        {
            get
            {
                return "Retrieve the specified configuration value";
            }
        }

        /// <summary>
        /// Takes the task itself and its parameter dictionary, and returns a string result.
        /// </summary>
        public Func<ITask, Dictionary<string, string>, string> Execute { get; set; }
    }

    [TaskParameter("Key", true), TaskParameter("Value", true), TaskParameter("Name", true)]
    public class ConfigurationSetValueTask : ITask
    {
        public object ID
        {
            get
            {
                return CommonTasks.ConfigurationSetValue;
            }
        }

        public string DisplayName
        {
            get
            {
                return "Set Configuration Value";
            }
        }

        public string Description
        {
            get
            {
                return "Apply the specified configuration value";
            }
        }

        public Func<ITask, Dictionary<string, string>, string> Execute { get; set; }
    }
}
