/*
 * Names one parameter that a task class accepts and whether it must be supplied. Several can stack
 * on one class, and subclasses do not inherit them.
 */
using System;

namespace OpenSplash.Tasks
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class TaskParameterAttribute : Attribute
    {
        public string Name
        {
            get;
            private set;
        }

        public bool Required
        {
            get;
            private set;
        }

        public TaskParameterAttribute(string name, bool required)
        {
            this.Name = name;
            this.Required = required;
        }
    }
}
