/*
 * Each frame, waits until the network, game and play singletons all exist, then calls
 * RefreshContentQuota once every RefreshTime seconds; while any singleton is missing, the timer
 * stays frozen.
 */
using DG.Tweening;
using FreeNet;
using FreeNetUnity;
using GameStruct;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class NetworkLoop : MonoBehaviour
    {
        private float timer;
        private float RefreshTime = 5f;


        void Update()
        {
            if (SingletonObject<NetworkManager>.Instance == null || SingletonObject<DataGame>.Instance == null || SingletonObject<DataPlay>.Instance == null)
            {
                return;
            }
            
            
            // The refresh runs on the first frame after timer reaches RefreshTime; resetting to
            // zero drops any overshoot, so each interval is slightly over five seconds.
            if (timer < RefreshTime)
            {
                timer += Time.deltaTime;
            }
            else
            {
                RefreshContentQuota();
                timer = 0f;
            }
        }
        
        

        private void RefreshContentQuota()
        {
            
        }
    }
}
