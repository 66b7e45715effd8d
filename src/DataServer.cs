/*
 * Estimates server time from a server timestamp paired with the local clock reading taken when it
 * arrived. It also quits the app when successive CheckClientTimeManipulated calls are 295 or more
 * seconds apart.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GameStruct;
using System;

namespace TordeTec
{
    public class DataServer : SingletonObject<DataServer>
    {
        DateTime serverTime;
        DateTime clientTime;
        DateTime prevClientTime;
        bool initOk;

        public void SetServerTime(DateTime server)
        {
            serverTime = server;
            clientTime = DateTime.Now;
            prevClientTime = clientTime;

            initOk = true;
        }

        public DateTime GetServerTime()
        {
            // Adds the local time elapsed since SetServerTime; 90 seconds later, this returns the
            // stored server time plus 90 seconds.
            var currTimeDiff = DateTime.Now - clientTime;
            return serverTime + currTimeDiff;
        }

        protected override void Init()
        {
            IsInitialized = true;
        }

        protected override void Release()
        {
        }

        protected override void PreInit()
        {

        }

        public void CheckClientTimeManipulated()
        {
            // Does nothing until SetServerTime has run.
            if (!initOk)
            {
                return;
            }
            var timeDiff = DateTime.Now - prevClientTime;
            if (timeDiff.TotalSeconds >= 295)
            {
                Application.Quit();
            }
            prevClientTime = DateTime.Now;
        }
    }
}
