// Stand-in for the host platform's class factory.
namespace BPMSoft.Core.Factories
{
	using System;
	using System.Linq;

	public class ConstructorArgument
	{
		public ConstructorArgument(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }

		public object Value { get; }
	}

	public static class ClassFactory
	{
		/// <summary>
		/// Builds T through the constructor whose parameter names are the arguments' names.
		/// </summary>
		public static T Get<T>(params ConstructorArgument[] arguments)
		{
			foreach (var constructor in typeof(T).GetConstructors()) {
				var parameters = constructor.GetParameters();
				if (parameters.Length == arguments.Length && parameters.All(p => arguments.Any(a => a.Name == p.Name))) {
					return (T)constructor.Invoke(parameters.Select(p => arguments.First(a => a.Name == p.Name).Value).ToArray());
				}
			}
			throw new MissingMethodException(typeof(T).FullName, "constructor");
		}
	}
}
