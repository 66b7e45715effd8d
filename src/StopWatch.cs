/*
 * Keeps static timers keyed by label. Start records the current tick count, and Stop returns the
 * whole milliseconds elapsed and forgets the label.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TordeTec
{
    public class StopWatch
    {
        private static Dictionary<string, long> elapseds = new Dictionary<string, long>();

        public static void Start(string label)
        {
            // Calling Start again for a running label keeps its original start time.
            if (!elapseds.ContainsKey(label))
                elapseds.Add(label, System.DateTime.Now.Ticks);
        }

        public static long Stop(string label)
        {
            long returnResult = -1;

            if (elapseds.ContainsKey(label))
            {
                long lastTicks = elapseds[label];
                // One tick is 100 ns, so dividing by 10000 gives milliseconds. For example,
                // 25,000,000 ticks gives 2500, and the cast drops any fraction.
                returnResult = (long)((System.DateTime.Now.Ticks - lastTicks) / 10000D);
                elapseds.Remove(label);
            }
            else
            {
                // An unknown label yields 0, so the initial -1 is never returned.
                returnResult = 0;
            }

            return returnResult;
        }

        public static void Reset(string label)
        {
            if (elapseds.ContainsKey(label))
                elapseds[label] = 0;
        }

        //<summary>
        //代入された経過時間情報を消します。
        //</summary>
        public static void Remove(string label)
        {
            elapseds.Remove(label);
        }

        public static void StopPrint(string label)
        {
            // Stop removes the label, so printing also ends that timer.
            Debug.Log($"{label} ({Stop(label)}ms)");
        }


    }
}
