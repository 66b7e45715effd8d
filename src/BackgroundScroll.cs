using UnityEngine;

namespace TordeTec
{
    public class BackgroundScroll : MonoBehaviour
    {
        public float speed; // This controls the speed of the background scroll.

        public GameObject[] backgrounds; // An array of the backgrounds this script needs to scroll.

        private RectTransform[] backgroundRects;

        private Vector3[] backroundOriginPosList;

        private float nextPosX;

        private bool scrolling;

        private float speedUp;

        public bool Scrolling
        {
            get
            {
                return this.scrolling;
            }

            set
            {
                this.scrolling = value;
            }
        }

        public float SpeedUp
        {
            set
            {
                this.speedUp = value;
            }
        }

        // Use this for initialization

        void Start()
        {
            // Each background needs a RectTransform; origins are captured once, here.
            this.backgroundRects = new RectTransform[this.backgrounds.Length];
            this.backroundOriginPosList = new Vector3[backgroundRects.Length];

            int _idx = 0;
            foreach (GameObject _bg in this.backgrounds)
            {
                this.backgroundRects[_idx] = _bg.GetComponent<RectTransform>();

                this.backroundOriginPosList[_idx] = this.backgroundRects[_idx].localPosition;

                _idx++;
            }

            this.UpdateBG();
        }

        /// <summary>
        /// Restores the saved origins, stops scrolling and resets speedUp to 1.
        /// </summary>
        public void UpdateBG()
        {
            int _idx = 0;
            foreach (GameObject _bg in this.backgrounds)
            {
                this.backgroundRects[_idx].localPosition = this.backroundOriginPosList[_idx];
                _idx++;
            }
            
            this.scrolling = false;
            this.speedUp = 1.0f;
            // With origins at x 0 and 1920, nextPosX is 1920, so a background wraps when it
            // reaches -1920.
            nextPosX = this.backgroundRects[this.backgrounds.Length - 1].localPosition.x;
        }

        // Update is called once per frame

        void Update()
        {
            if (!scrolling)
            {
                return;
            }

            // Loop through each background...

            for (var i = 0; i < this.backgroundRects.Length; i++)
            {
                // Obtain the current position of the background... update the position...

                RectTransform _current = this.backgroundRects[i];
                // With speed 100 and speedUp 2 at 60 fps, this moves about 3.3 units per frame.
                _current.localPosition += new Vector3(-this.speed, 0, 0) * Time.deltaTime * this.speedUp;
                // If this background is offscreen...
                if (this.backgroundRects[i].localPosition.x + nextPosX <= 0)
                {
                    // Set it's new position. This means it will be moved to the right hand edge of the screen...
                    Vector3 _pos = this.backgroundRects[i].localPosition;
                    _pos.x = nextPosX;
                    this.backgroundRects[i].localPosition = _pos;
                    // Assumes exactly two backgrounds. The other one snaps to x 0, so the pair
                    // stays exactly nextPosX apart.
                    if(i == 0)
                    {
                        _pos = this.backgroundRects[1].localPosition;
                        _pos.x = 0;
                        this.backgroundRects[1].localPosition = _pos;
                    }
                    else
                    {
                        _pos = this.backgroundRects[0].localPosition;
                        _pos.x = 0;
                        this.backgroundRects[0].localPosition = _pos;
                    }
                    // Only one wrap is handled per frame.
                    return;
                }
            }
        }
    }
}
