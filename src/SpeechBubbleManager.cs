/*
 * Declares a MonoBehaviour with two dictionaries mapping each BattleContentsType to a list of
 * strings, starting null, and a bool flag starting false, alongside private handlers taking battle
 * types, a bool and a string.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class SpeechBubbleManager : MonoBehaviour
    {
        Dictionary<BattleContentsType, List<string>> speechStartDatas = null;
        Dictionary<BattleContentsType, List<string>> speechFinishDatas = null;
        bool bossClear = false;

        private void Awake()
        {
        }

        void battleChanged(BattleContentsType type)
        {
        }

        void checkHeroSpeech(bool stageStart)
        {
        }

        void battleWin(BattleContentsType type, bool bossClear_)
        {
        }

        private void showBubble(string speechText)
        {
        }
    }
}
