/*
 * Battle-camera component whose Inspector settings cover the followed character, a camera
 * position, four map boundary points, a move speed, a field-of-view range and zPos, and which also
 * holds a Camera reference. Its only per-tick work is FixedUpdate calling LimitCameraArea.
 */
using DG.Tweening;
using UnityEngine;//유니티 컴포넌트 사용을 위한 목적으로 using 부분을 선언.
namespace TordeTec
{
    public class BattleCameraController : MonoBehaviour
    {
        [SerializeField]
        Character character;
        Transform playerTransform;

        [SerializeField]
        Vector3 cameraPosition;
        [SerializeField]
        Vector2 mapBoundaryLeft;
        [SerializeField]
        Vector2 mapBoundaryRight;
        [SerializeField]
        Vector2 mapBoundaryTop;
        [SerializeField]
        Vector2 mapBoundaryBottom;
        [SerializeField]
        float cameraMoveSpeed;
        float height;
        float width;
        [SerializeField]
        float minFieldOfView;
        [SerializeField]
        float maxFieldOfView;

        [SerializeField]
        public float zPos;
        private Camera battleCamera;
        // Start is called before the first frame update
        void Start()
        {
        }

        /// <summary>
        /// Runs on the physics timestep, so LimitCameraArea is called at the fixed-update rate
        /// rather than once per rendered frame.
        /// </summary>
        void FixedUpdate()
        {
            LimitCameraArea();
        }

        void LimitCameraArea()
        {
        }
    }
}
