/*
 * Checks parameter validation of the configuration set and get tasks: complete parameter sets
 * pass, and a missing required parameter throws TaskException naming it.
 */
using System.Collections.Generic;
using OpenSplash.Tasks;
using Xunit;

namespace OpenSplash.Tests
{
	public class TaskTests
	{
		public TaskTests()
		{
			Host.Start();
		}

		[Fact]
		public void ConfigurationTaskParametersAreValidated()
		{
			var set = new ConfigurationSetValueTask();
			Task.ValidateTaskParameters(set, new Dictionary<string, string> { { "Name", "OpenSplash.Network" }, { "Key", "K" }, { "Value", "V" } });
			Task.ValidateTaskParameters(new ConfigurationGetValueTask(), new Dictionary<string, string> { { "Name", "OpenSplash.Network" }, { "Key", "K" } });

			// Value is missing too, yet the message must name Key.
			var ex = Assert.Throws<TaskException>(() => Task.ValidateTaskParameters(set, new Dictionary<string, string> { { "Name", "OpenSplash.Network" } }));
			Assert.Equal("Required parameter [Key] not found", ex.Message);
		}
	}
}
