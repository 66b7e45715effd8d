/*
 * Exposes UpdateInfo, which receives one ranking entry's rank, name and weapon, skin, costume,
 * cloud and pet ids.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec
{
	public class RankerWidget : MonoBehaviour {

        public void UpdateInfo(int rank, string userName, int weaponId, int weaponSkinId, int costumeId, int cloudId, int petId)
        {
            
        }
    }
}
