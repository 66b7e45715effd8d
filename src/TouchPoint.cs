/*
 * Holds a Spine touch animation and a camera list. activeCam returns the first listed camera whose
 * own GameObject is active, or null.
 */
using System.Collections.Generic;
using UnityEngine;
using Spine.Unity;

namespace TordeTec
{
    public class TouchPoint : MonoBehaviour
    {
        public SkeletonAnimation touchAnim;
        [SerializeField] List<Camera> cameraList = new List<Camera>();

        Camera activeCam { get => cameraList.Find(o => o.gameObject.activeSelf); }

        void Update()
        {

        }
    }
}
