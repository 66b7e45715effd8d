/*
 * Sets the region name label, doing nothing if no label is assigned.
 */
using UnityEngine;
using TMPro;

namespace TordeTec
{
	public class StageTitle : MonoBehaviour {

		public TextMeshProUGUI textRegionName;

        //---------------------------------------------------------------------
        public void SetRegionName(string regionName)
        {
			if (null != textRegionName)
			{
				textRegionName.text = regionName;
			}
		}
        //---------------------------------------------------------------------
	}
}
