using Selmevex.Core.Framework.Documents;
using System;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public enum ComponentType
	{
		/// <summary>
		/// Values 90 and 91 are fixed codes; keep them stable if they are matched elsewhere.
		/// </summary>
		Part = 90,
		Assembly = 91
	}

	public class ValbezaComponentInfo
	{
		public Int32 featId;
		public ICadDagComponent component;
		public String oldStepName;
		public ComponentType componentType;
		public String componentName;

		public ValbezaComponentInfo(Int32 id, ICadDagComponent comp, String stepName)
		{
			featId = id;
			component = comp;
			oldStepName = stepName;

			// Anything that is not an ICadAssembly, including a null component, is classed as a
			// Part.
			componentType = (this.component is ICadAssembly) ? ComponentType.Assembly : ComponentType.Part;
				
			// need to a copy of component name, because a string in this thread would get disposed if original document closed
			componentName = String.Copy(component.Name); 
		}
	}
}
