// Stand-in for the host platform's process engine: it keeps the name and parameters of each run
// and runs nothing.
namespace BPMSoft.Core
{
	using System;
	using System.Collections.Generic;

	public interface IProcessEngine
	{
	}

	public class ProcessEngine : IProcessEngine
	{
		public ProcessExecutor ProcessExecutor { get; } = new ProcessExecutor();
	}

	public class ProcessExecutor
	{
		/// <summary>
		/// Every run so far, in order.
		/// </summary>
		public List<ProcessDescriptor> Runs { get; } = new List<ProcessDescriptor>();

		public ProcessDescriptor Execute(string processName, Dictionary<string, string> parameters)
		{
			var descriptor = new ProcessDescriptor {
				UId = Guid.NewGuid(),
				Name = processName,
				Parameters = new Dictionary<string, string>(parameters)
			};
			Runs.Add(descriptor);
			return descriptor;
		}
	}

	public class ProcessDescriptor
	{
		public Guid UId { get; set; }
		public string Name { get; set; }
		public Dictionary<string, string> Parameters { get; set; }
	}
}
