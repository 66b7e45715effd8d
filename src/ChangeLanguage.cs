/*
 * Lets the player pick the app language with a row of toggles, then saves the choice and restarts
 * the app. Start wires the confirm and exit buttons and turns on the toggle for the stored
 * language. On confirm, updateSelectedLanguage reads the first toggle that is on back into a
 * Language. That value is written to clientStoredData and saved before AppRelaunch restarts the
 * app.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using FreeNet;
using SimpleJson;


#nullable enable
namespace TordeTec
{
  public class ChangeLanguage : PopupBase
  {
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI descText;
    public Button confirmBtn;
    public Button exitBtn;
    public Toggle[] languages;
    private GameStruct.Language languageToChange;

    private void Start()
    {
      this.confirmBtn.onClick.AddListener((UnityEngine.Events.UnityAction) (() =>
      {
        this.confirmAction();
        SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
      }));
      this.exitBtn.onClick.AddListener((UnityEngine.Events.UnityAction) (() =>
      {
        this.Hide();
        SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
      }));
      this.languageToChange = SingletonObject<DataGame>.Instance.clientStoredData.Language;

      // Toggle 0 is English and toggle 1 is Korean; any other language uses its enum value as the
      // toggle index, so the toggles must follow enum order.
      switch (SingletonObject<DataGame>.Instance.clientStoredData.Language)
      {
        case GameStruct.Language.ENGLISH:
          this.languages[0].isOn = true;
          break;
        case GameStruct.Language.KOREAN:
          this.languages[1].isOn = true;
          break;
        default:
          this.languages[(int)SingletonObject<DataGame>.Instance.clientStoredData.Language].isOn = true;
          break;
      }
    }

    private void updateSelectedLanguage()
    {
      // Starts at -1, which is the value kept if no toggle is on.
      GameStruct.Language language = unchecked ((GameStruct.Language)(-1));
      int num = 0;
      foreach (Toggle language1 in this.languages)
      {
        if (language1.isOn)
        {
          switch (num)
          {
            case 0:
              language = GameStruct.Language.ENGLISH;
              break;
            case 1:
              language = GameStruct.Language.KOREAN;
              break;
            default:
              language = (GameStruct.Language) num;
              break;
          }
          // Stops at the first toggle that is on, so only the lowest-indexed selected toggle
          // counts.
          break;
        }
        ++num;
      }
      this.languageToChange = language;
    }

    private void confirmAction()
    {
      // The button is disabled below before the restart, so a second press during relaunch does
      // nothing.
      if (!this.confirmBtn.interactable)
        return;
      this.updateSelectedLanguage();
      SingletonObject<DataGame>.Instance.clientStoredData.Language = this.languageToChange;
      SingletonObject<DataGame>.Instance.SaveClientStoredData();
      this.confirmBtn.interactable = false;
      AppRelaunch.RestartApplication();
    }
  }
}
