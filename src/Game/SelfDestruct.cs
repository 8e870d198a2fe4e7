using UnityEngine;

namespace Elbevo.Game
{
	/// <summary>
	/// Destroys its GameObject automatically a set amount of time after spawning in.
	/// </summary>
	public class SelfDestruct : MonoBehaviour
	{
		[SerializeField] private float _timeToDestroy = 5;

		private void Awake()
		{
			// The delay is read once in Awake, so later changes to the field have no effect.
			Invoke(nameof(DoDestroy), _timeToDestroy);
		}

		private void DoDestroy()
		{
			if (gameObject)
			{
				Destroy(gameObject);
			}
		}
	}
}
