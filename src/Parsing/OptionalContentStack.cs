/*
 * Tracks nested optional content. BeginScope pushes a scope and makes it current, PushEmpty pushes
 * a null placeholder, and PopScope removes the top entry. Removing a placeholder leaves
 * CurrentScope unchanged. Removing a scope resets CurrentScope to the nearest scope still below,
 * or null if none, and popping an empty stack does nothing.
 */
using GrapeCity.Documents.Pdf.Layers;
using System;
using System.Collections.Generic;

namespace GrapeCity.Documents.Parsing
{
	internal class OptionalContentStack : System.Collections.Generic.List<OptionalContentItem>
	{
		public OptionalContentScope BeginScope(OptionalContentIdentifier identifier, bool isVisible)
		{
			OptionalContentScope scope = new OptionalContentScope(identifier, isVisible);
			this.CurrentScope = scope;
			base.Add(scope);
			return scope;
		}

		public void PushEmpty()
		{
			base.Add(null);
		}

		public void PopScope()
		{
			if (base.Count <= 0)
			{
				return;
			}
			OptionalContentItem item = base[base.Count - 1];
			base.RemoveAt(base.Count - 1);
			if (!(item is OptionalContentScope))
			{
				return;
			}
			this.CurrentScope = null;
			for (int i = base.Count - 1; i >= 0; i--)
			{
				OptionalContentScope scope = base[i] as OptionalContentScope;
				if (scope != null)
				{
					this.CurrentScope = scope;
					return;
				}
			}
		}

		public OptionalContentScope CurrentScope;
	}
}
