/*
 * Manages the client's link to the game server through the FreeNet service and the loading overlay
 * that covers the screen while requests are pending. Connect opens the link and starts a 15-second
 * check that can raise a no-connection popup. Send passes each outgoing packet through
 * NetworkLoading, which shows the overlay for listed request protocols and hides it for their ACK
 * or FAIL protocols, and then queues the packet. A counted blocking-loading path
 * (BeginBlockingLoading and EndBlockingLoading) shares the same overlay canvas; when the newest
 * request names a visible rect, the spinner moves to that rect's center and a mask covers only
 * that rect. ProcCircle spins the indicator every frame and keeps re-placing it while any blocking
 * load is open.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using FreeNetUnity;
using FreeNet;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using GameStruct;
using DG.Tweening;
using TMPro;

namespace TordeTec
{
	/// <summary>
	/// Singleton component: Init hooks the network log events, and Release disconnects, resets the
	/// flags and stops the spinner.
	/// </summary>
	public class NetworkManager : SingletonObject<NetworkManager>
	{
		public const string VERSION = "0.13";
		public Canvas loadingScreen;

		public NetworkManagerSetting netmgrSetting;
		/// <summary>
		/// Endpoint used by Connect; in this class it is assigned only by CheckInquiryConnection.
		/// </summary>
		string IP;
		int PORT;
		/// <summary>
		/// Read by CheckInquiryConnection; if it is still false after 5 seconds, the fixed fallback
		/// endpoint is used.
		/// </summary>
		bool inquiryConnected;

		public NetworkLoop netLoop;

		/// <summary>
		/// Packets queued by Send; nothing is queued while disconnected.
		/// </summary>
		ConcurrentQueue<CPacket> sending_queue;
		public TextMeshProUGUI dataDownloadingText;

		CFreeNetUnityService freenet = null;

		/// <summary>
		/// These three flags are cleared by Release; progressLock is also set by ForceProgressLock.
		/// </summary>
		bool connect = false;
		bool dummyMode = false;
		bool progressLock = false;

		/// <summary>
		/// Handle of the running spinner coroutine. Null means it is not running, which lets
		/// PlayCircle and StopCircle keep at most one instance alive.
		/// </summary>
		Coroutine procCircle;

		/// <summary>
		/// Number of open BeginBlockingLoading calls. The overlay turns on when this goes from 0 to
		/// 1 and off when it returns to 0.
		/// </summary>
		int blockingLoadingCount = 0;
		/// <summary>
		/// Newest visible target chosen by RefreshBlockingLoadingTarget; null means the spinner and
		/// mask use their full-screen defaults.
		/// </summary>
		RectTransform activeBlockingLoadingTarget;
		RectTransform loadingIndicator;
		RectTransform popupLoadingMask;
		Image fullscreenLoadingMask;
		/// <summary>
		/// The indicator's prefab layout is captured only once, the first time the indicator is
		/// found, so a restore always returns to it after the indicator has been moved over a
		/// target.
		/// </summary>
		bool loadingIndicatorDefaultCaptured = false;
		Vector2 loadingIndicatorDefaultAnchorMin;
		Vector2 loadingIndicatorDefaultAnchorMax;
		Vector2 loadingIndicatorDefaultPivot;
		Vector2 loadingIndicatorDefaultAnchoredPosition;
		/// <summary>
		/// Kept in step with blockingLoadingCount, one entry per open call. Null entries stand for
		/// full-screen requests.
		/// </summary>
		readonly List<RectTransform> blockingLoadingTargets = new List<RectTransform>();
		/// <summary>
		/// Reused buffer for the four world corners, so the per-frame refresh allocates nothing.
		/// </summary>
		readonly Vector3[] blockingMaskWorldCorners = new Vector3[4];

		/// <summary>
		/// The text is rewritten only when showing, so hiding keeps the last message; dataType 3
		/// gives "Downloading data (3)".
		/// </summary>
		public void SetDownloadText(bool visible, int dataType = 0) 
		{
			if(visible)
				dataDownloadingText.text = string.Format("Downloading data ({0})", dataType);

			dataDownloadingText.gameObject.SetActive(visible);
		}
		/// <summary>
		/// An existing connection is not reopened, but every call still starts a new 15-second
		/// check, so repeated calls stack those checks.
		/// </summary>
		public void Connect()
		{
			if (!freenet.is_connected())
			{
				freenet.connect(IP, PORT, new ProcessPacket());

			}

			StartCoroutine(CheckConnectSuccess());
		}

		public void Disconnect()
		{
			if (IsConnected())
			{
				freenet.disconnect();
			}
		}

		void on_status_changed(NETWORK_EVENT status)
		{
			// After connecting, the version request is sent first; a disconnect raises the
			// no-connection popup.
			switch (status)
			{
				case NETWORK_EVENT.connected:
					{
						SendPacket.Connect.VersionReq();
					}
					break;

				case NETWORK_EVENT.disconnected:
					{
						ConnectedStatePopup();
					}
					break;
			}

		}

		void Update()
		{
			
		}

		/// <summary>
		/// Starts true, so a connection check that fires before any listed response has arrived can
		/// still show the popup.
		/// </summary>
		bool noResoponse = true;

		public void ConnectedStatePopup(bool serverMaintenance = false)
		{
			string title = "";
			string body = "";

			if (serverMaintenance)
            {
				title = SingletonObject<DataText>.Instance.GetText("TEXT_SERVER_MAINTENANCE_TITLE");
				body = SingletonObject<DataText>.Instance.GetText("TEXT_SERVER_MAINTENANCE_POPUP_NOTICE");
			}
			else
            {
				title = SingletonObject<DataText>.Instance.GetText("TEXT_NONE_CONNECTED_SERVER_TITLE");
				body = SingletonObject<DataText>.Instance.GetText("TEXT_NONE_CONNECTED_SERVER_BODY");
			}

			// Looks for an object whose name equals the localized title. If none exists, the popup
			// is shown. If one exists and the link is back up, it is destroyed. If one exists and
			// the link is still down, nothing happens, which prevents duplicate popups.
			GameObject cp = GameObject.Find(title);

			if (cp == null)
			{
				StatePopup(title, body);
			}
			else
			{
				if (IsConnected() && cp != null)
				{
					Destroy(cp);
				}
			}
		}

		public void StatePopup(string title, string desc)
        {
			Loading(false);

			// Scaled time stops here, which also stalls any pending WaitForSeconds coroutine, such
			// as the connection checks, until timeScale is restored. Both buttons end with
			// Application.Quit, and the first button opens an external page before quitting.
			Time.timeScale = 0;

			Popup.ShowOKCancel(
				Popup.DefaultSize,
				title,
				desc,
				TextAlignmentOptions.Center,
				() =>
				{
					Application.OpenURL("https://community.example/invite");
					Application.Quit();
				},
				() =>
				{
					Application.Quit();
				},
				"TEXT_HOMEPAGE",
				"TEXT_CLOSE"
			);

		}

		public void Send(CPacket msg)
		{
			if (IsConnected())
			{
				// NetworkLoading runs before the packet is queued, so the overlay is already on
				// when a listed request goes out.
				PROTOCOL protocol = (PROTOCOL)msg.protocol_id;
				NetworkLoading(protocol);
				sending_queue.Enqueue(msg);
			}
		}

		/// <summary>
		/// Only toggles the canvas and spinner and leaves blockingLoadingCount alone. If no loading
		/// screen is assigned, the call does nothing.
		/// </summary>
		public void Loading(bool onoff)
		{
			if (loadingScreen == null)
				return;

			loadingScreen.enabled = onoff;

			if (onoff)
				PlayCircle();
			else
				StopCircle();
		}

		public void BeginBlockingLoading(RectTransform target = null)
		{
			// The target is pushed and the placement recomputed before the overlay is shown, so
			// the first visible frame already has the right layout. A null target requests
			// full-screen blocking.
			blockingLoadingCount++;
			blockingLoadingTargets.Add(target);
			RefreshBlockingLoadingTarget();

			if(blockingLoadingCount == 1)
				Loading(true);
		}

		public void EndBlockingLoading(RectTransform target = null)
		{
			// Extra End calls after the count reaches 0 are ignored.
			if(blockingLoadingCount <= 0)
				return;

			// Removes the newest entry that is the same reference as target, or the newest entry
			// if none matches. For example, with [A, null, B], End(C) removes B and End(null)
			// removes the null entry.
			int removeIndex = -1;
			for(int i = blockingLoadingTargets.Count - 1; i >= 0; i--)
			{
				if(ReferenceEquals(blockingLoadingTargets[i], target))
				{
					removeIndex = i;
					break;
				}
			}

			if(removeIndex < 0 && blockingLoadingTargets.Count > 0)
				removeIndex = blockingLoadingTargets.Count - 1;
			if(removeIndex >= 0)
				blockingLoadingTargets.RemoveAt(removeIndex);

			blockingLoadingCount--;

			// When the last request ends, the indicator and masks go back to their full-screen
			// defaults before the overlay is hidden, so the next Loading(true) starts clean.
			if(blockingLoadingCount == 0)
			{
				blockingLoadingTargets.Clear();
				activeBlockingLoadingTarget = null;
				RestoreLoadingIndicatorPlacement();
				RestoreBlockingMaskPresentation();
				Loading(false);
			}
			else
			{
				RefreshBlockingLoadingTarget();
			}
		}

		RectTransform GetLoadingIndicator()
		{
			// The child named "Image" is found lazily and cached; its default layout is recorded
			// the first time it is found.
			if(loadingIndicator == null && loadingScreen != null)
			{
				Transform indicator = loadingScreen.transform.Find("Image");
				loadingIndicator = indicator as RectTransform;

				if(loadingIndicator != null && !loadingIndicatorDefaultCaptured)
				{
					loadingIndicatorDefaultAnchorMin = loadingIndicator.anchorMin;
					loadingIndicatorDefaultAnchorMax = loadingIndicator.anchorMax;
					loadingIndicatorDefaultPivot = loadingIndicator.pivot;
					loadingIndicatorDefaultAnchoredPosition = loadingIndicator.anchoredPosition;
					loadingIndicatorDefaultCaptured = true;
				}
			}

			return loadingIndicator;
		}

		RectTransform GetPopupLoadingMask()
		{
			// Looked up lazily and cached; it stays null if the canvas has no "PopupMask" child.
			if(popupLoadingMask == null && loadingScreen != null)
			{
				popupLoadingMask = loadingScreen.transform.Find("PopupMask") as RectTransform;
			}

			return popupLoadingMask;
		}

		Image GetFullscreenLoadingMask()
		{
			if(fullscreenLoadingMask == null && loadingScreen != null)
			{
				// The Image on the loading canvas itself is the full-screen mask.
				fullscreenLoadingMask = loadingScreen.GetComponent<Image>();
			}

			return fullscreenLoadingMask;
		}

		void RefreshBlockingLoadingTarget()
		{
			activeBlockingLoadingTarget = null;
			// Scans from newest to oldest. A null entry found anywhere forces full-screen
			// placement, even after a newer target was picked. For example, [null, A] picks A
			// first and then resets to full screen. ReferenceEquals matches only true nulls;
			// destroyed Unity objects fail the overloaded != null test instead, so they are
			// skipped, as are inactive targets.
			for(int i = blockingLoadingTargets.Count - 1; i >= 0; i--)
			{
				RectTransform candidate = blockingLoadingTargets[i];
				if(ReferenceEquals(candidate, null))
				{
					activeBlockingLoadingTarget = null;
					ApplyLoadingIndicatorPlacement();
					return;
				}

				if(activeBlockingLoadingTarget == null &&
				   candidate != null &&
				   candidate.gameObject.activeInHierarchy)
				{
					activeBlockingLoadingTarget = candidate;
				}
			}

			ApplyLoadingIndicatorPlacement();
		}

		void RestoreLoadingIndicatorPlacement()
		{
			RectTransform indicator = GetLoadingIndicator();
			// Does nothing until the defaults have been captured, so an unseen indicator is never
			// reset to zero values.
			if(indicator == null || !loadingIndicatorDefaultCaptured)
				return;

			indicator.anchorMin = loadingIndicatorDefaultAnchorMin;
			indicator.anchorMax = loadingIndicatorDefaultAnchorMax;
			indicator.pivot = loadingIndicatorDefaultPivot;
			indicator.anchoredPosition = loadingIndicatorDefaultAnchoredPosition;
		}

		void RestoreBlockingMaskPresentation()
		{
			// Full-screen mode: the canvas image draws and catches every click, and the rect-sized
			// mask is hidden.
			Image fullscreenMask = GetFullscreenLoadingMask();
			if(fullscreenMask != null)
			{
				fullscreenMask.enabled = true;
				fullscreenMask.raycastTarget = true;
			}

			RectTransform blockingMask = GetPopupLoadingMask();
			if(blockingMask != null)
				blockingMask.gameObject.SetActive(false);
		}

		void ApplyLoadingIndicatorPlacement()
		{
			RectTransform indicator = GetLoadingIndicator();
			RectTransform target = activeBlockingLoadingTarget;
			// The mask is placed first, so it still follows the target even when there is no
			// indicator.
			ApplyBlockingMaskPlacement(target);

			if(indicator == null)
				return;

			if(target == null || !target.gameObject.activeInHierarchy)
			{
				RestoreLoadingIndicatorPlacement();
				return;
			}

			// The target's center is turned into a screen point using its canvas camera (null for
			// overlay canvases, as RectTransformUtility expects). That point is then projected
			// into the indicator parent's plane with the loading canvas camera. Any failed step
			// falls back to the default placement.
			Canvas targetCanvas = target.GetComponentInParent<Canvas>();
			Camera targetCamera = targetCanvas != null && targetCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? targetCanvas.worldCamera : null;
			Vector3 targetWorldCenter = target.TransformPoint(target.rect.center);
			Vector2 targetScreenCenter = RectTransformUtility.WorldToScreenPoint(targetCamera, targetWorldCenter);

			RectTransform indicatorParent = indicator.parent as RectTransform;
			Camera loadingCamera = loadingScreen != null && loadingScreen.renderMode != RenderMode.ScreenSpaceOverlay ? loadingScreen.worldCamera : null;
			Vector3 indicatorWorldPosition;
			if(indicatorParent != null &&
			   RectTransformUtility.ScreenPointToWorldPointInRectangle(indicatorParent, targetScreenCenter, loadingCamera, out indicatorWorldPosition))
			{
				indicator.position = indicatorWorldPosition;
				return;
			}

			RestoreLoadingIndicatorPlacement();
		}

		void ApplyBlockingMaskPlacement(RectTransform target)
		{
			Image fullscreenMask = GetFullscreenLoadingMask();
			RectTransform blockingMask = GetPopupLoadingMask();
			if(target == null || !target.gameObject.activeInHierarchy || blockingMask == null)
			{
				RestoreBlockingMaskPresentation();
				return;
			}

			Canvas targetCanvas = target.GetComponentInParent<Canvas>();
			Camera targetCamera = targetCanvas != null && targetCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? targetCanvas.worldCamera : null;
			RectTransform blockingMaskParent = blockingMask.parent as RectTransform;
			Camera loadingCamera = loadingScreen != null && loadingScreen.renderMode != RenderMode.ScreenSpaceOverlay ? loadingScreen.worldCamera : null;
			if(blockingMaskParent == null)
			{
				RestoreBlockingMaskPresentation();
				return;
			}

			// Each world corner is turned into a screen point and then into local space of the
			// mask's parent, and the min and max of these points give the bounding box. For
			// example, corners at (-100,-50) and (100,50) give center (0,0) and size (200,100).
			target.GetWorldCorners(blockingMaskWorldCorners);
			Vector2 minPoint = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
			Vector2 maxPoint = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
			for(int i = 0; i < blockingMaskWorldCorners.Length; i++)
			{
				Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(targetCamera, blockingMaskWorldCorners[i]);
				Vector2 localPoint;
				if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(blockingMaskParent, screenPoint, loadingCamera, out localPoint))
				{
					RestoreBlockingMaskPresentation();
					return;
				}

				minPoint = Vector2.Min(minPoint, localPoint);
				maxPoint = Vector2.Max(maxPoint, localPoint);
			}

			// With anchors and pivot at the center, anchorBase is the parent rect's center, for
			// example lerp(-540, 540, 0.5) = 0, so anchoredPosition is the box center's offset
			// from it.
			blockingMask.anchorMin = new Vector2(0.5f, 0.5f);
			blockingMask.anchorMax = new Vector2(0.5f, 0.5f);
			blockingMask.pivot = new Vector2(0.5f, 0.5f);
			Vector2 maskCenter = (minPoint + maxPoint) * 0.5f;
			Vector2 anchorBase = new Vector2(
				Mathf.Lerp(blockingMaskParent.rect.xMin, blockingMaskParent.rect.xMax, blockingMask.anchorMin.x),
				Mathf.Lerp(blockingMaskParent.rect.yMin, blockingMaskParent.rect.yMax, blockingMask.anchorMin.y));
			blockingMask.anchoredPosition = maskCenter - anchorBase;
			blockingMask.sizeDelta = maxPoint - minPoint;

			// The full-screen image stops drawing and catching input, so only the mask object over
			// the target stays shown.
			if(fullscreenMask != null)
			{
				fullscreenMask.enabled = false;
				fullscreenMask.raycastTarget = false;
			}
			blockingMask.gameObject.SetActive(true);
		}

		public void ForceProgressLock(bool onoff)
		{
			progressLock = onoff;
		}

		public void PlayCircle()
		{
			if (null == procCircle)
				procCircle = StartCoroutine(ProcCircle());
		}

		public void StopCircle()
		{
			if (null != procCircle)
			{
				StopCoroutine(procCircle);
				procCircle = null;
			}
		}

		/// <summary>
		/// Exits at once if there is no indicator, leaving procCircle set until StopCircle. Each
		/// loop waits one frame, re-places the spinner and mask while blocking loads are open so
		/// they follow moved or toggled targets, and turns by -360 times fixedUnscaledDeltaTime.
		/// That is a fixed step per frame, unaffected by timeScale 0; at a 0.02 step this is 7.2
		/// degrees per frame.
		/// </summary>
		IEnumerator ProcCircle()
		{
			RectTransform circle = GetLoadingIndicator();

			if(circle != null)
			{
				while(true)
				{
					yield return null;
					if(blockingLoadingCount > 0)
						RefreshBlockingLoadingTarget();
					circle.Rotate(0,0,Time.fixedUnscaledDeltaTime * -360);
				}
			}
		}

		IEnumerator CheckConnectSuccess()
        {
			// Waits in scaled time, then shows the popup only if no listed response has been seen
			// and the link is still down.
			yield return new WaitForSeconds(15f);

            if (noResoponse && !IsConnected())
            {
				ConnectedStatePopup();
			}
		}

		// 로딩창 제공을 위한 패킷 분류 함수 : 보내는 패킷, 받는 패킷
		public void NetworkLoading(PROTOCOL protocol)
		{
			// Send passes outgoing protocol ids here, and the ACK and FAIL cases act when received
			// protocols are passed in as well. Listed requests call Loading(true) and listed
			// responses call Loading(false), without going through blockingLoadingCount. Protocols
			// that are not listed leave the overlay unchanged.
			switch (protocol)
			{
				// 로딩 패킷
				case PROTOCOL.MODIFY_NICKNAME_REQ:					// 닉네임 변경
				case PROTOCOL.USER_KEYWORD_REQ:						// 유저 전당 세팅
				case PROTOCOL.SET_MESSAGECOND_RESPONSE_REQ:			// 유저 채팅 차단 세팅
				case PROTOCOL.RENTAL_SET_STAT_REQ:					// 대여 영웅 스탯 설정
				case PROTOCOL.GDPR_AGREED:
				case PROTOCOL.AD_COMPLETED:
				case PROTOCOL.HERO_AWAKEN_ENHANCE:
				case PROTOCOL.HERO_EXPEDITION_REQ:
				case PROTOCOL.HERO_EXPEDITION_GIVEUP_REQ:
				case PROTOCOL.HERO_EXPEDITION_IMMEDIATELY_REQ:
				case PROTOCOL.CHARACTER_REVIVAL_EXPEDITION_REQ:
				case PROTOCOL.HERO_EXPEDITION_EVENT_BOOST_REQ:
				case PROTOCOL.IGQUEST_BUY_REGISTRATION_REQ:
				case PROTOCOL.WORLDBOSS_NEXT_OPEN_REQ:
				case PROTOCOL.WORLDBOSS_TICKET_BUY_REQ:
				case PROTOCOL.GUIMISSION_CHEAT_REQ:
				case PROTOCOL.GUIMISSION_RESET_TICKET_BUY_REQ:
				case PROTOCOL.GUIMISSION_LACK_RESORUCE_REQ:
				case PROTOCOL.LABYRINTH_REQ:
				case PROTOCOL.LABYRINTH_ITEM_USE_REQ:
				case PROTOCOL.LABYRINTH_ENHANCE_REQ:
				case PROTOCOL.LABYRINTH_END_REQ:
				case PROTOCOL.DARKTEMPLE_NEXT_WAVE_REQ:
				case PROTOCOL.HANPIRA_BUY_REGISTRATION_REQ:
				case PROTOCOL.SOUL_INSTILLATION_OPTION_CHANGE_REQ:
				case PROTOCOL.DRAGON_HEART_AWAKEN_REQ:
				case PROTOCOL.DIMENSION_OPEN_REQ:
				case PROTOCOL.DIMENSION_TRY_REQ:
				case PROTOCOL.NIGHT_RAID_BOSS_LIST_REQ:
				case PROTOCOL.GUILD_POINT_PRODUCT_INFO_REQ:
				case PROTOCOL.GUILD_POINT_HERO_INFO_REQ:
				case PROTOCOL.GUILD_POINT_PRODUCT_BUY_REQ:
				case PROTOCOL.GUILD_POINT_HERO_BUY_REQ:
				case PROTOCOL.NIGHT_RAID_ENTER_REQ:
				case PROTOCOL.NIGHT_RAID_END_REQ:
				case PROTOCOL.DIMENSION_REWARD_REQ:
				case PROTOCOL.DRAGON_HEART_ENHANCE_REQ:
				case PROTOCOL.SOUL_INSTILLATION_REQ:
					Loading(true);
					break;
				// 응답 패킷
				case PROTOCOL.MODIFY_NICKNAME_ACK:
				case PROTOCOL.MODIFY_NICKNAME_FAIL:
				case PROTOCOL.USER_KEYWORD_ACK:
				case PROTOCOL.USER_KEYWORD_FAIL:
				case PROTOCOL.SET_MESSAGECOND_RESPONSE_ACK:
				case PROTOCOL.SET_MESSAGECOND_RESPONSE_FAIL:
				case PROTOCOL.RENTAL_SET_STAT_ACK:
				case PROTOCOL.RENTAL_SET_STAT_FAIL:
				case PROTOCOL.HERO_AWAKEN_ENHANCE_ACK:
				case PROTOCOL.HERO_AWAKEN_ENHANCE_FAIL:
				case PROTOCOL.HERO_EXPEDITION_ACK:
				case PROTOCOL.HERO_EXPEDITION_FAIL:
				case PROTOCOL.HERO_EXPEDITION_CLAER_ACK:
				case PROTOCOL.HERO_EXPEDITION_CLAER_FAIL:
				case PROTOCOL.HERO_EXPEDITION_GIVEUP_ACK:
				case PROTOCOL.HERO_EXPEDITION_GIVEUP_FAIL:
				case PROTOCOL.HERO_EXPEDITION_IMMEDIATELY_ACK:
				case PROTOCOL.HERO_EXPEDITION_IMMEDIATELY_FAIL:
				case PROTOCOL.CHARACTER_REVIVAL_EXPEDITION_ACK:
				case PROTOCOL.CHARACTER_REVIVAL_EXPEDITION_FAIL:
				case PROTOCOL.HERO_EXPEDITION_EVENT_BOOST_ACK:
				case PROTOCOL.HERO_EXPEDITION_EVENT_BOOST_FAIL:
				case PROTOCOL.IGQUEST_BUY_REGISTRATION_ACK:
				case PROTOCOL.IGQUEST_BUY_REGISTRATION_FAIL:
				case PROTOCOL.WORLDBOSS_NEXT_OPEN_ACK:
				case PROTOCOL.WORLDBOSS_NEXT_OPEN_FAIL:
				case PROTOCOL.WORLDBOSS_TICKET_BUY_ACK:
				case PROTOCOL.WORLDBOSS_TICKET_BUY_FAIL:
				case PROTOCOL.GUIMISSION_CHEAT_ACK:
				case PROTOCOL.GUIMISSION_CHEAT_FAIL:
				case PROTOCOL.GUIMISSION_RESET_TICKET_BUY_ACK:
				case PROTOCOL.GUIMISSION_RESET_TICKET_BUY_FAIL:
				case PROTOCOL.GUIMISSION_LACK_RESORUCE_ACK:
				case PROTOCOL.GUIMISSION_LACK_RESORUCE_FAIL:
				case PROTOCOL.LABYRINTH_ACK:
				case PROTOCOL.LABYRINTH_FAIL:
				case PROTOCOL.LABYRINTH_ITEM_USE_ACK:
				case PROTOCOL.LABYRINTH_ITEM_USE_FAIL:
				case PROTOCOL.LABYRINTH_ENHANCE_ACK:
				case PROTOCOL.LABYRINTH_ENHANCE_FAIL:
				case PROTOCOL.LABYRINTH_END_ACK:
				case PROTOCOL.LABYRINTH_END_FAIL:
				case PROTOCOL.DARKTEMPLE_NEXT_WAVE_ACK:
				case PROTOCOL.DARKTEMPLE_NEXT_WAVE_FAIL:
				case PROTOCOL.HANPIRA_BUY_REGISTRATION_ACK:
				case PROTOCOL.HANPIRA_BUY_REGISTRATION_FAIL:
				case PROTOCOL.SOUL_INSTILLATION_OPTION_CHANGE_ACK:
				case PROTOCOL.SOUL_INSTILLATION_OPTION_CHANGE_FAIL:
				case PROTOCOL.DRAGON_HEART_AWAKEN_ACK:
				case PROTOCOL.DRAGON_HEART_AWAKEN_FAIL:
				case PROTOCOL.DIMENSION_OPEN_ACK:
				case PROTOCOL.DIMENSION_OPEN_FAIL:
				case PROTOCOL.DIMENSION_TRY_ACK:
				case PROTOCOL.DIMENSION_TRY_FAIL:
				case PROTOCOL.NIGHT_RAID_BOSS_LIST_ACK:
				case PROTOCOL.NIGHT_RAID_BOSS_LIST_FAIL:
				case PROTOCOL.GUILD_POINT_PRODUCT_INFO_ACK:
				case PROTOCOL.GUILD_POINT_PRODUCT_INFO_FAIL:
				case PROTOCOL.GUILD_POINT_HERO_INFO_ACK:
				case PROTOCOL.GUILD_POINT_HERO_INFO_FAIL:
				case PROTOCOL.GUILD_POINT_PRODUCT_BUY_ACK:
				case PROTOCOL.GUILD_POINT_PRODUCT_BUY_FAIL:
				case PROTOCOL.GUILD_POINT_HERO_BUY_ACK:
				case PROTOCOL.GUILD_POINT_HERO_BUY_FAIL:
				case PROTOCOL.NIGHT_RAID_ENTER_ACK:
				case PROTOCOL.NIGHT_RAID_ENTER_FAIL:
				case PROTOCOL.NIGHT_RAID_END_ACK:
				case PROTOCOL.NIGHT_RAID_END_FAIL:
				case PROTOCOL.DIMENSION_REWARD_ACK:
				case PROTOCOL.DIMENSION_REWARD_FAIL:
				case PROTOCOL.DRAGON_HEART_ENHANCE_ACK:
				case PROTOCOL.DRAGON_HEART_ENHANCE_FAIL:
				case PROTOCOL.SOUL_INSTILLATION_ACK:
				case PROTOCOL.SOUL_INSTILLATION_FAIL:
					Loading(false);
					// This is the only place that clears the flag, so the 15 second check still
					// shows the popup when not connected unless one of these responses has arrived.
					noResoponse = false;
					break;
				default:
					break;
			}
		}

		public bool IsConnected()
		{
			// Reports disconnected when the service has not been created.
			if (freenet == null)
				return false;

			return freenet.is_connected();
		}

		public int GetFreeNetState()
		{
			// Returns 0 when the service is absent; otherwise returns the service's raw state
			// value.
			if (freenet == null)
				return 0;

			return freenet.current_state;
		}

		void AsyncConnect()
		{
			
		}

		IEnumerator CheckInquiryConnection()
		{
			// Waits 5 seconds in scaled time; if no inquiry connection was recorded, it sets the
			// fallback endpoint and calls Connect.
			yield return new WaitForSeconds(5);

			if (!inquiryConnected)
			{
				
				IP = "203.0.113.10";
				PORT = 24000;
				Connect();
			}
		}

		protected override void PreInit()
		{

		}

		protected override void Init()
		{
			// Both library log events are routed to the Unity console through NetworkLogging.
			CNetworkService.NetworkServerLogEvent += NetworkLogging;
			CUserToken.UserTokenLogEvent += NetworkLogging;

			IsInitialized = true;
		}

		public void ConnectToServer()
		{
			// Both branches do the same setup: buffer pool, player common data, then hiding the
			// overlay. They differ only in starting the online or the offline game. Both are
			// skipped once Player has received a connect success, so a repeat call does not redo
			// the setup.
			if (OnlineMode.Enabled)
			{
				if (!SingletonObject<Player>.Instance.ConnectSuccessReceived)
				{
					CPacketBufferManager.Init(100);

					SingletonObject<DataGame>.Instance.LoadCommonData(CommonDataType.Player);

					Loading(false);

					SingletonObject<Player>.Instance.StartOnlineGame();
				}
			}
			else
			{

				if (!SingletonObject<Player>.Instance.ConnectSuccessReceived)
				{
					CPacketBufferManager.Init(100);

					SingletonObject<DataGame>.Instance.LoadCommonData(CommonDataType.Player);

					Loading(false);

					SingletonObject<Player>.Instance.StartOfflineGame();
				}
			}
		}

		void NetworkLogging(string log)
		{
			Debug.Log("network logging, " + log);
		}

		protected override void Release()
		{
			// Disconnects only if the service exists, then clears the flags and stops the spinner
			// coroutine, so no orphaned rotation keeps running.
			if (null != freenet)
			{
				freenet.disconnect();
			}


			connect = false;
			dummyMode = false;
			progressLock = false;

			StopCircle();
		}
	}
}
