using System;
using UnityEngine;

namespace Start
{
    /// <summary>
    /// The start: boots the engine stand-in, creates the first scene and runs frames until the game
    /// quits or the frame limit is reached. Options: --frames N, --offline, --data DIR.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = 0;
            bool offline = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
                else if (args[i] == "--offline") offline = true;
                else if (args[i] == "--data" && i + 1 < args.Length) Application.SetPersistentDataPath(args[++i]);
            }
            EngineHost.FirstSceneLoader = () => FirstScene.Create(offline);
            EngineHost.Boot(typeof(TordeTec.InitScene).Assembly);
            EngineHost.Run(frames);
            return 0;
        }
    }
}
