/*
 * Shows the pre-battle "ready" popup. Start fills the localized ready text and both sides' names,
 * ratings and league icons from the Battle singleton, then starts a timed fade-out and schedules
 * the popup's destruction. The DOTween sequence keeps the popup fully visible for 1.8 seconds and
 * fades it over 0.5 seconds, so it is invisible at 2.3 seconds and destroyed at 2.8. Only
 * league-user battles start the delayed battle-start sound.
 */
namespace TordeTec {
using UnityEngine;
using TMPro;
using DG.Tweening;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using GameStruct;

public class DuelStart : MonoBehaviour
{
    public TextMeshProUGUI readyText;
    private Sequence _seq;

    /// 팝업 양측 프레임(Board)
    public GameObject heroPartyFrame;
    public GameObject enemyPartyFrame;

    /// Left(내 팀) 프레임
    public TextMeshProUGUI heroPartyName;
    public TextMeshProUGUI heroPartyScore;
    public UnityEngine.UI.Image heroPartyLeagueIcon;

    /// Right(상대 팀) 프레임
    public TextMeshProUGUI enemyPartyName;
    public TextMeshProUGUI enemyPartyScore;
    public UnityEngine.UI.Image enemyPartyLeagueIcon;

    private void Start()
    {
        readyText.text = SingletonObject<DataText>.Instance.GetText("TEXT_DUEL_READY");
        var cg = GetComponent<CanvasGroup>();
        cg.alpha = 1f;
        _seq = DOTween.Sequence();
        _seq.AppendInterval(1.8f);//1.8
        _seq.Append(cg.DOFade(0f, 0.5f));
        // The object outlives the fade by half a second; OnDisable runs before destruction and
        // kills the sequence then.
        Destroy(gameObject, 2.8f);

        updateUi();
    }
    
    private IEnumerator startSound()
    {
        yield return new WaitForSeconds(1f);
        SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BATTLE_START", SfxBus.BATTLE);
    }

    private void OnDisable()
    {
        if (DOTween.instance != null)
            _seq?.Kill();
    }

    /// <summary>
    /// 팝업 양 프레임(Left/Right)에 플레이어 이름, 점수, 리그 아이콘을 채운다.
    /// 양측 정보는 Battle 인스턴스에서 결정되므로 항상 최신 상태를 반영한다.
    /// </summary>
    private void updateUi()
    {
        var cBattle = SingletonObject<Battle>.Instance;

        // Left(hero)
        heroPartyName.text = SingletonObject<Player>.Instance.UserName;
        // In league playback the shown rating is the one from before the match, read from Battle;
        // otherwise it is the player's current stored rating.
        heroPartyScore.text = cBattle.HasLeaguePlayback ? cBattle.LeagueRatingBefore.ToString() + "pt" : SingletonObject<Player>.Instance.Storage.RankingProp.Rating + "pt";
            heroPartyLeagueIcon.sprite = LeagueArenaPresentation.Icon(cBattle.LeagueData);

        // Right(enemy): 리그전(상대 플레이어) vs PVE(몬스터 파티)
        if (BattleContentsType.LEAGUE_USER == SingletonObject<Battle>.Instance.BattleContentsType)
        {
            StartCoroutine(startSound());
            enemyPartyName.text = cBattle.LeagueOpponentStorage.UserName;
            enemyPartyScore.text = cBattle.LeagueOpponentStorage.RankingProp.Rating + "pt";

            // The opponent's icon comes from the league matching its rating, not from
            // Battle.LeagueData; if no league matches, the icon keeps whatever sprite it already
            // had.
            var league = SingletonObject<DataGame>.Instance.CommonData.GetLeague(cBattle.LeagueOpponentStorage.RankingProp.Rating);
            if (null != league)
            {
                enemyPartyLeagueIcon.sprite = LeagueArenaPresentation.Icon(league);
            }
        }
        else
        {
            // Non-league battles show the monster party named by EnemyPartyId; if it is not found,
            // all three enemy fields stay as authored. The icon reuses the hero side's league
            // data.
            var monsterParty = SingletonObject<DataGame>.Instance.CommonData.GetMonsterParty(cBattle.EnemyPartyId);

            if (null != monsterParty)
            {
                enemyPartyName.text = SingletonObject<DataText>.Instance.GetText(monsterParty.NameAlias);
                enemyPartyScore.text = cBattle.EnemyPartyRating + "pt";
                enemyPartyLeagueIcon.sprite = LeagueArenaPresentation.Icon(cBattle.LeagueData);
            }
        }
    }
    }
}
