/*
 * Asks the server for advice on the current stage and shows it as localized text in a scrollable
 * popup. Show fills in loading text, checks online mode and authentication, and starts Load on the
 * ApiClient, so the request keeps running even while this popup is hidden. Load discards the reply
 * when the popup was closed or reopened in the meantime, or when the client session changed.
 * Otherwise it sets the title and hands the reply to BuildBody, which picks lines by the advice
 * kind using AddTip, AddResistance, DifficultyName and ElementName.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public sealed class StageAdvicePopup : MonoBehaviour
    {
        public TextMeshProUGUI title;
        public TextMeshProUGUI body;
        public Button closeButton;
        public ScrollRect scroll;

        /// <summary>
        /// Incremented by each Show and each disable; a Load whose captured value no longer matches
        /// has been superseded and leaves the text alone.
        /// </summary>
        private int _requestEpoch;

        private void Awake()
        {
            closeButton.onClick.AddListener(() => gameObject.SetActive(false));
        }

        private void OnDisable()
        {
            _requestEpoch += 1;
        }

        public void Show()
        {
            gameObject.SetActive(true);
            _requestEpoch += 1;
            var epoch = _requestEpoch;
            var font = GameLogUI.ResolveFont();
            body.font = font;
            title.font = font;
            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_AI_ADVICE_BUTTON");
            body.text = SingletonObject<DataText>.Instance.GetText("TEXT_AI_ADVICE_LOADING");
            // Layout is refreshed before the scroll is reset so the position applies to the new
            // text height.
            Canvas.ForceUpdateCanvases();
            scroll.verticalNormalizedPosition = 1f;
            var client = ApiClient.Instance;
            // When offline or unauthenticated, the popup shows the failure text and makes no
            // request.
            if (!OnlineMode.Enabled || client == null || !client.IsAuthenticated)
            {
                body.text = SingletonObject<DataText>.Instance.GetText("TEXT_AI_ADVICE_FAILED");
                return;
            }
            var session = client.SessionGeneration;
            client.StartCoroutine(Load(epoch, session));
        }

        private IEnumerator Load(int epoch, long session)
        {
            ApiResult<StageAdviceResponseDto> result = null;
            var language = SingletonObject<DataGame>.Instance != null && SingletonObject<DataGame>.Instance.clientStoredData != null
                ? (int)SingletonObject<DataGame>.Instance.clientStoredData.Language
                : 1;
            yield return ApiClient.Instance.GetStageAdvice(language, r => result = r, session);
            // The coroutine runs on ApiClient, so this popup may be inactive or reopened by now;
            // each check drops a reply that no longer belongs to what is on screen.
            if (epoch != _requestEpoch || !gameObject.activeInHierarchy
                || ApiClient.Instance == null || !ApiClient.Instance.IsCurrentSession(session))
            {
                yield break;
            }
            if (result == null || !result.Ok || result.Data == null)
            {
                body.text = SingletonObject<DataText>.Instance.GetText("TEXT_AI_ADVICE_FAILED");
                yield break;
            }
            var advice = result.Data;
            var difficultyName = DifficultyName(advice.difficulty);
            title.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_AI_ADVICE_TITLE", difficultyName, LeagueStage.GetDisplay(advice.stage));
            body.text = BuildBody(advice);
            // 콘텐츠 크기가 바뀐 직후 스크롤을 맨 위로
            Canvas.ForceUpdateCanvases();
            scroll.verticalNormalizedPosition = 1f;
        }

        internal static string BuildBody(StageAdviceResponseDto advice)
        {
            var lines = new List<string>();
            // Each kind yields one lead line, and unknown kinds get the unresolved text. Tips with
            // a zero or negative percent add nothing, so offense with 0 leaves the body empty
            // apart from a possible completion line.
            switch (advice.kind)
            {
                case "complete":
                    lines.Add(SingletonObject<DataText>.Instance.GetText("TEXT_AI_ADVICE_COMPLETE"));
                    break;
                case "no_party":
                    lines.Add(SingletonObject<DataText>.Instance.GetText("TEXT_AI_ADVICE_NO_PARTY"));
                    break;
                case "need_act_boss_ticket":
                    lines.Add(SingletonObject<DataText>.Instance.GetText("TEXT_AI_ADVICE_NEED_TICKET"));
                    break;
                case "clearable":
                    lines.Add(SingletonObject<DataText>.Instance.GetText("TEXT_AI_ADVICE_CLEARABLE"));
                    break;
                case "offense":
                    AddTip(lines, "TEXT_AI_ADVICE_OFFENSE", advice.offensePercent);
                    break;
                case "survival":
                    AddTip(lines, "TEXT_AI_ADVICE_SURVIVAL", advice.survivalPercent);
                    AddResistance(lines, advice);
                    break;
                case "resistance":
                    AddResistance(lines, advice);
                    if (advice.survivalPercent > 0)
                    {
                        AddTip(lines, "TEXT_AI_ADVICE_SURVIVAL", advice.survivalPercent);
                    }
                    break;
                case "mixed":
                    AddTip(lines, "TEXT_AI_ADVICE_MIXED", advice.mixedPercent);
                    break;
                default:
                    lines.Add(SingletonObject<DataText>.Instance.GetText("TEXT_AI_ADVICE_UNRESOLVED"));
                    break;
            }
            // Completion is shown only when the party cannot clear at baseline and the kind is
            // neither complete nor no_party. The value is rounded and clamped to 1..99, so 0.4
            // becomes 1 and 99.7 becomes 99.
            if (!advice.baselineClearable && advice.completionPercent > 0
                && advice.kind != "complete" && advice.kind != "no_party")
            {
                lines.Add(SingletonObject<DataText>.Instance.GetTextValue("TEXT_AI_ADVICE_COMPLETION", Mathf.Clamp(Mathf.RoundToInt((float)advice.completionPercent), 1, 99)));
            }
            // Lines are separated by a blank line.
            return string.Join("\n\n", lines);
        }

        private static void AddTip(List<string> lines, string alias, int percent)
        {
            if (percent > 0)
            {
                lines.Add("• " + SingletonObject<DataText>.Instance.GetTextValue(alias, percent));
            }
        }

        private static void AddResistance(List<string> lines, StageAdviceResponseDto advice)
        {
            // No resistance line is added unless the points are positive.
            if (advice.resistancePoints <= 0)
            {
                return;
            }
            lines.Add("• " + SingletonObject<DataText>.Instance.GetTextValue("TEXT_AI_ADVICE_RESISTANCE", ElementName(advice.dominantElement), advice.resistancePoints));
        }

        private static string DifficultyName(int difficulty)
        {
            var aliases = new[]
            {
                "TEXT_DIFFICULTY_NORMAL",
                "TEXT_DIFFICULTY_HARD",
                "TEXT_DIFFICULTY_NIGHTMARE",
                "TEXT_DIFFICULTY_HELL",
                "TEXT_DIFFICULTY_INFERNO",
            };
            // Difficulty is clamped to 1..5 and shifted to an index, so 1 gives normal, 0 or less
            // also gives normal, and 7 gives inferno.
            return SingletonObject<DataText>.Instance.GetText(aliases[Mathf.Clamp(difficulty, 1, aliases.Length) - 1]);
        }

        private static string ElementName(string element)
        {
            // Matching ignores case and treats null as empty; any other value falls back to the
            // all-element text.
            switch ((element ?? "").ToUpperInvariant())
            {
                case "FIRE": return SingletonObject<DataText>.Instance.GetText("TEXT_SKILL_ELEMENT_FIRE");
                case "COLD": return SingletonObject<DataText>.Instance.GetText("TEXT_SKILL_ELEMENT_COLD");
                case "LIGHTNING": return SingletonObject<DataText>.Instance.GetText("TEXT_SKILL_ELEMENT_LIGHTNING");
                case "CHAOS": return SingletonObject<DataText>.Instance.GetText("TEXT_SKILL_ELEMENT_CHAOS");
            }
            return SingletonObject<DataText>.Instance.GetText("TEXT_AI_ADVICE_ALL_ELEMENT");
        }

    }
}
