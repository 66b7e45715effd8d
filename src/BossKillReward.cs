/*
 * Sets the localized boss-kill reward title once in Start and clears the reward value text each
 * time the object is enabled.
 */
using TMPro;
using UnityEngine;

#nullable enable
namespace TordeTec
{
  public class BossKillReward : MonoBehaviour
  {
    public TextMeshProUGUI title;
    public TextMeshProUGUI rewardValue;

    private void Start() => 
      this.title.text = SingletonObject<DataText>.Instance.GetText("TEXT_BOSS_KILL_REWARD");

    private void OnEnable() => 
      this.rewardValue.text = "";
  }
}
