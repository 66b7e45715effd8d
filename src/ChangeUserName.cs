/*
 * Popup for changing the player's nickname. OnEnable fills the localized texts and preloads the
 * current name, then focuses the input a frame later. RefreshBusy runs every frame and keeps the
 * confirm button and input in step with the league UI lock and with ApiClient's save-in-flight
 * flag and session. Confirm normalizes the text, checks it against the insult list, and only then
 * asks ApiClient to save. The save callback either hides the popup or shows an error. sceneOwned
 * chooses between plain activation and PopupManager handling.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using FreeNet;
using SimpleJson;


#nullable enable
namespace TordeTec
{
  public class ChangeUserName : PopupBase
  {
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI descText;
    public TextMeshProUGUI placeholderText;
    public TextMeshProUGUI costText;
    public TextMeshProUGUI statusText;
    public TMP_InputField inputField;
    public Button confirmBtn;
    public Button exitBtn;

    /// <summary>
    /// When true, the popup skips PopupManager registration in OnEnable, and Hide just deactivates
    /// the GameObject.
    /// </summary>
    public bool sceneOwned;

    /// <summary>
    /// Nullable so the first RefreshBusy after each enable always applies both states; OnEnable
    /// resets them to null.
    /// </summary>
    private bool? lastLocked;
    private bool? lastSaving;

    private void Awake()
    {
      confirmBtn.onClick.AddListener(Confirm);
      exitBtn.onClick.AddListener(() => Hide());

      // Caps names at 10 characters on one line and turns off rich text, so tags are shown as
      // typed.
      inputField.characterLimit = 10;
      inputField.contentType = TMP_InputField.ContentType.Standard;
      inputField.lineType = TMP_InputField.LineType.SingleLine;
      inputField.richText = false;
      inputField.textComponent.richText = false;
    }

    public override void OnEnable()
    {
      // While the league UI is locked the popup closes itself as soon as it is enabled.
      if (PopupManager.IsLeagueUiLocked)
      {
        gameObject.SetActive(false);
        return;
      }

      if (!sceneOwned)
        base.OnEnable();

      titleText.text = GameLogUI.L("TEXT_CHANGE_NICKNAME");
      // The localized text holds literal backslash-n sequences, which are turned into real line
      // breaks.
      descText.text = GameLogUI.L("TEXT_CHANGE_NICKNAME_CAUTION")
                        .Replace("\\n", "\n");
      placeholderText.text = GameLogUI.L("TEXT_CHANGE_NICKNAME_LABEL");

      TextMeshProUGUI buttonText = confirmBtn.GetComponentInChildren<TextMeshProUGUI>(true);
      buttonText.text = GameLogUI.L("TEXT_OK");

      if (costText != null)
        costText.gameObject.SetActive(false);
      if (statusText != null)
        statusText.text = "";

      string currentNickname = SingletonObject<Player>.Instance != null
                    ? SingletonObject<Player>.Instance.UserProperty.UserName
                    : null;
      // An unset nickname leaves the field empty so the placeholder shows; the call does not fire
      // change events.
      inputField.SetTextWithoutNotify(
          GameStruct.NicknameRules.IsUnset(currentNickname)
              ? ""
              : currentNickname);

      lastLocked = null;
      lastSaving = null;
      RefreshBusy();
      StartCoroutine(FocusInputAfterOpen());
    }

    private void Update()
    {
      RefreshBusy();
    }

    private System.Collections.IEnumerator FocusInputAfterOpen()
    {
      // Waits one frame after opening, then gives up if the popup or input stopped being usable in
      // the meantime.
      yield return null;
      if (!isActiveAndEnabled || !inputField.IsInteractable() ||
          inputField.readOnly ||
          UnityEngine.EventSystems.EventSystem.current == null)
      {
        yield break;
      }

      var eventSystem = UnityEngine.EventSystems.EventSystem.current;
      // Clearing the selection first makes the event system treat the input as a new selection
      // even if it was already selected.
      eventSystem.SetSelectedGameObject(null);
      eventSystem.SetSelectedGameObject(inputField.gameObject);
      inputField.Select();
      inputField.ActivateInputField();
      inputField.MoveTextEnd(false);
    }

    private void RefreshBusy()
    {
      var client = ApiClient.Instance;
      bool locked = PopupManager.IsLeagueUiLocked;
      bool saving = client != null && client.NicknameSaveInFlight;
      // Confirm is allowed only with a client present, its current session valid, no save in
      // flight and no league lock.
      bool canConfirm = client != null &&
                        client.IsCurrentSession(client.SessionGeneration) &&
                        !saving &&
                        !locked;
      // Properties are written only when the value changes, since this runs every frame.
      if (confirmBtn.interactable != canConfirm)
        confirmBtn.interactable = canConfirm;

      if (lastLocked != locked)
      {
        inputField.interactable = !locked;
        lastLocked = locked;
      }

      if (lastSaving != saving)
      {
        inputField.readOnly = saving;
        lastSaving = saving;
      }
    }

    private void Confirm()
    {
      if (PopupManager.IsLeagueUiLocked)
        return;

      if (!GameStruct.NicknameRules.TryNormalize(inputField.text,
                                                 out var candidate))
      {
        ShowError("TEXT_CHANGE_NICKNAME_CAUTION");
        return;
      }

      var gameData = SingletonObject<DataGame>.Instance != null
                        ? SingletonObject<DataGame>.Instance.CommonData
                        : null;
      // If the insult list has not loaded, the save is refused instead of skipping the profanity
      // check.
      if (gameData == null || gameData.insultData == null ||
          gameData.insultData.Count == 0)
      {
        ShowError("TEXT_NOTIFICATION_ERROR");
        return;
      }
      if (gameData.IsInsultText(candidate))
      {
        ShowError("TEXT_PROFANITY_CANNOT_BE_USED");
        return;
      }

      var client = ApiClient.Instance;
      // A false return from SaveNickname means no save started; the callback ignores results that
      // arrive after the popup is destroyed or hidden.
      if (client == null || !client.SaveNickname(candidate, saved =>
      {
        if (this == null || !isActiveAndEnabled)
          return;
        if (saved)
          Hide();
        else
          ShowError("TEXT_NOTIFICATION_ERROR");
      }))
      {
        ShowError("TEXT_NOTIFICATION_ERROR");
      }

      // Refreshes at once so the button reflects a save that has just started.
      RefreshBusy();
    }

    private void ShowError(string alias)
    {
      // Errors show inline in statusText when one is assigned, otherwise as a notification.
      if (statusText != null)
        statusText.text = GameLogUI.L(alias).Replace("\\n", "\n");
      else
        Popup.Notification(GameLogUI.L(alias));
    }

    /// <summary>
    /// A scene-owned popup only deactivates here and bypasses the base Hide.
    /// </summary>
    public override void Hide(bool force = false)
    {
      if (sceneOwned)
      {
        gameObject.SetActive(false);
        return;
      }

      base.Hide(force);
    }
  }
}
