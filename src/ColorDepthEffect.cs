using UnityEngine;

namespace BRCVertexSnap
{
	/// <summary>
	/// Applies the color depth screen effect to the camera it sits on.
	/// </summary>
	public class ColorDepthEffect : MonoBehaviour
	{
		public Material EffectMaterial;

		private void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			// Without this pass-through copy the destination gets no image when no material is
			// assigned.
			if (EffectMaterial == null)
			{
				Graphics.Blit(source, destination);
				return;
			}

			// Each frame is drawn through the material's shader into the destination.
			Graphics.Blit(source, destination, EffectMaterial);
		}
	}
}
