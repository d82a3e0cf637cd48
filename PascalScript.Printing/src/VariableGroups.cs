using System.Collections.Generic;

namespace PascalScript.Printing
{
	/// <summary>
	/// Variables grouped by their type, types in the order they are first seen.
	/// </summary>
	public class VariableGroups
	{
		public readonly OrderedDictionary<PSType, List<PascalVariable>> Map = new OrderedDictionary<PSType, List<PascalVariable>>();

		public VariableGroups(IList<PascalVariable> variables)
		{
			foreach (var variable in variables)
			{
				if (!Map.TryGetValue(variable.Type, out var group))
				{
					group = new List<PascalVariable>();
					Map.Add(variable.Type, group);
				}
				group.Add(variable);
			}
		}

		public int Count => Map.Count;
	}
}
