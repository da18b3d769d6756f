/*
 * Defines the enums for task outcomes and task identifiers, plus a static helper that checks a
 * task's declared parameters against a supplied dictionary. The helper reads the TaskParameter
 * attributes on the task's runtime type. It throws TaskException for a missing required name, and
 * otherwise logs every declared parameter at debug level.
 */
using System.Collections.Generic;

using OpenSplash.Utils;

using OpenSplash.Logging;
using System.Reflection;

namespace OpenSplash.Tasks
{
    public enum Status
    {
        Success,
        Failed,
        Cancelled,
        Expired
    }

    public enum CommonTasks
    {
        ConfigurationSetValue,
        ConfigurationGetValue
    }

    public class Task
    {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The private constructor stops outside code from creating instances, so callers use only
        /// the static helper.
        /// </summary>
        private Task() { }

        public static void ValidateTaskParameters(ITask task, Dictionary<string, string> parameters)
        {
            var taskParameters = OpenSplash.Utils.Reflection.GetCustomAttributes<TaskParameterAttribute>(task.GetType());

            if (taskParameters != null)
            {
                var str = string.Empty;

                taskParameters.ForEach(tpa =>
                {
                    // Throwing inside the ForEach lambda ends validation at the first missing
                    // required parameter, so the parameters after it are neither checked nor
                    // logged.
                    if (tpa.Required && !parameters.ContainsKey(tpa.Name))
                        throw new TaskException(string.Format("Required parameter [{0}] not found", tpa.Name));

                    string value;
                    // When an optional parameter is absent, value stays null, and string.Format
                    // writes it as empty text.
                    parameters.TryGetValue(tpa.Name, out value);

                    str += string.Format("Task Parameter: [{0}] - [{1}] ([{2}]) ", tpa.Name, value, tpa.Required);
                });

                logger.DebugFormat("Task [{0}] ([{1}])", task.DisplayName, str);
            }
        }
    }
}
