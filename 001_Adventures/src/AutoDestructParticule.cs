using UnityEngine;

/// <summary>
/// Destroys its object once none of its particle systems is alive any more.
/// </summary>
public class AutoDestructParticule : MonoBehaviour
{
	private void Update()
	{
		ParticleSystem[] particleSystems = this.GetComponentsInChildren<ParticleSystem>();
		for (int index = 0; index < particleSystems.Length; index++)
		{
			if (particleSystems[index].IsAlive())
			{
				return;
			}
		}
		_GameObject.Destroy(this.gameObject);
	}
}
