/*
 * Returns the given material only when it has all six stencil and colour-mask properties listed;
 * it returns null otherwise, and also for a null input.
 */
using UnityEngine;

namespace Horse.Floppy
{
	internal static class FloppyUiMaterial
	{
		static readonly string[] MaskProperties =
		{
			"_Stencil", "_StencilOp", "_StencilComp", "_StencilReadMask", "_StencilWriteMask", "_ColorMask"
		};

		internal static Material Resolve(Material material)
		{
			if (material == null) return null;
			foreach (var property in MaskProperties)
				if (!material.HasProperty(property)) return null;
			return material;
		}
	}
}
