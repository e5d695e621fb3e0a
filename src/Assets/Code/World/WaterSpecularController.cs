/*
 * Each frame, even in the editor, copies the light's forward direction into the water material's
 * light-direction vector for specular highlights.
 */
namespace Assets.Code.World
{
	using Assets.Code.Game;
	using UnityEngine;

	[ExecuteInEditMode]
	public class WaterSpecularController : MonoBehaviour
	{
		[SerializeField]
		private Material waterMaterial;
		[SerializeField]
		private Light castingLight;

		private const string specularParameter = "_WorldLightDir";

		private void Update()
		{
			this.waterMaterial.SetVector(specularParameter, this.castingLight.transform.forward);
		}
	}
}
