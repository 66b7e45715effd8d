/*
 * Turns a Spine skeleton's animation events into sound effects, where each list entry maps an
 * event name to a sound alias. With no skeleton, the first entry's alias plays each time the
 * object is enabled.
 */
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;

namespace TordeTec
{
	public class SoundSFX : MonoBehaviour
	{
		[System.Serializable]
		public struct SFX
		{
			public string Event;
			public string Alias;
		}

		[SerializeField] private SkeletonAnimation skelAnim;
		public List<SFX> list;

		private void Start()
		{
			if (skelAnim != null)
			{
				foreach (SFX sfx in list)
				{
					skelAnim.state.Event += (t, e) =>
					{
						if (e.Data.Name.Equals(sfx.Event))
						{
							SingletonObject<SoundManager>.Instance.PlaySFX(sfx.Alias);
						}
					};
				}
			}
		}

		private void OnEnable()
		{
			if (skelAnim == null)
			{
				// This needs at least one entry in the list.
				SingletonObject<SoundManager>.Instance.PlaySFX(list[0].Alias);
			}
		}
	}
}
