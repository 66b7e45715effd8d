/*
 * Keeps one stopwatch that two sides restart. A thread-pool timer, ticking every second, restarts
 * it once more than 5000 ms have elapsed. Update, driven by Unity frame time, restarts it after
 * every 2 seconds of accumulated deltaTime. Init must run before Update or Release, because it
 * creates the stopwatch and timer they use.
 */
using System.Diagnostics;

namespace TordeTec
{
    public class BlockDetector : SingletonObject<BlockDetector>
    {
        #region Variable
        System.Threading.Timer _timer;
        float                  _interval;
        Stopwatch              _sw;
        #endregion

        #region WorkerThread
        protected override void Init()
        {
            _sw = new Stopwatch();
            _sw.Start();
            
            // The callback runs on a thread-pool thread, first immediately and then every 1000 ms.
            _timer = new System.Threading.Timer( state =>
                {
                    lock (_sw)
                    {
                        if (5000 < _sw.ElapsedMilliseconds)
                        {
                            _sw.Restart();
                        }
                    }
                }, null, System.TimeSpan.FromMilliseconds(0), System.TimeSpan.FromMilliseconds(1000));
        }

        protected override void Release()
        {
            _timer.Dispose();
            _sw.Stop();
        }
        #endregion
        
        #region Code
        protected override void PreInit()
        {
            
        }
        
        public void Update()
        {
            _interval += UnityEngine.Time.deltaTime;
            if (2.0f < _interval)
            {
                // Subtracting instead of zeroing keeps the overshoot: 1.9 plus a 0.3 frame gives
                // 2.2, which leaves 0.2 toward the next period.
                _interval -= 2.0f;
                _sw.Restart();
            }
        }
        #endregion
    } // class BlockDetector
}
