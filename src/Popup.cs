/*
 * Static helpers that show transient messages and simple dialogs on two scene canvases. SetCanvas
 * must run before the other methods, because they all read canvasTop or canvasNearest.
 * Notification queues a message, and Process, which must be called every frame because it uses
 * Time.deltaTime, sends one queued message at a time to ShowNotification and then waits for it to
 * finish. The floating-text methods take objects from the ObjectPool, convert a world position to
 * canvas space, animate with DOTween, and hand each object back to the pool after a delay.
 * ShowOKCancel is the only method that instantiates a prefab instead of pooling.
 */
using DG.Tweening;
using GameStruct;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;


namespace TordeTec
{
	public class Popup : MonoBehaviour
	{
        #region Member Variable
        /// <summary>
        /// Must stay declared above ExpandedSize, because static field initializers run in textual
        /// order and ExpandedSize reads this value.
        /// </summary>
        public static Vector2 DefaultSize = new Vector2(730f, 540f);

        /// <summary>
        /// This is 15% larger on both axes: 730 x 540 becomes 839.5 x 621.
        /// </summary>
        public static Vector2 ExpandedSize = new Vector2(DefaultSize.x * 1.15f, DefaultSize.y * 1.15f);


        static StringBuilder damageSB = new StringBuilder();

        /// <summary>
        /// This is a struct, so reading it out of notificationList gives a copy; Process can
        /// shorten the copy's duration without touching the list entry.
        /// </summary>
        struct NotificationInfo
        {
            public string content;
            public float duration;
            public bool showEffect;
        }

        /// <summary>
        /// First-in, first-out queue filled by Notification and drained one entry at a time by
        /// Process; identical content is never queued twice.
        /// </summary>
        static List<NotificationInfo> notificationList = new List<NotificationInfo>();

        /// <summary>
        /// Seconds left before Process may show the next queued message; it is set to the duration
        /// of the message just shown.
        /// </summary>
        static float notificationInterval = 0f;

        /// <summary>
        /// Parent for notifications and dialogs; it stays null until SetCanvas runs.
        /// </summary>
        static Transform canvasTop = null;

        /// <summary>
        /// Parent for world-anchored floating texts and sprites.
        /// </summary>
        public static Transform canvasNearest = null;
        #endregion Member Variable

        /// <summary>
        /// Prefers objects named exactly "Canvas Top" and "Canvas Nearest". Without them, both fall
        /// back to the same query, the root object whose Canvas has the highest sortingOrder, so
        /// both fields can end up as the same transform. If no root object carries a Canvas, Last()
        /// throws.
        /// </summary>
        public static void SetCanvas()
        {
            var canvasTopObj = GameObject.Find("Canvas Top");
            if (null == canvasTopObj)
            {
                Scene currentScene = SceneManager.GetActiveScene();
                canvasTop = currentScene.GetRootGameObjects()
                    .Where(o => null != o.GetComponent<Canvas>())
                    .OrderBy(o => o.GetComponent<Canvas>().sortingOrder)
                    .Last().transform;
            }
            else
            {
                canvasTop = canvasTopObj.transform;
            }

            var canvasNearestObj = GameObject.Find("Canvas Nearest");
            if (null == canvasNearestObj)
            {
                canvasNearest = SceneManager.GetActiveScene().GetRootGameObjects()
                    .Where(o => null != o.GetComponent<Canvas>())
                    .OrderBy(o => o.GetComponent<Canvas>().sortingOrder)
                    .Last().transform;
            }
            else
            {
                canvasNearest = canvasNearestObj.transform;
            }
        }

        #region Notify
        /// <summary>
        /// Duplicates are checked only against messages still queued; messages already on screen
        /// are filtered later by ShowNotification.
        /// </summary>
        public static void Notification(string content, float duration = 0f, bool showEffect = false)
        {
            foreach (var noti in notificationList)
            {
                if (noti.content.Equals(content))
                    return;
            }

            // A duration of zero or less becomes 0.9 + 0.045 per character, clamped to 1.2–2
            // seconds. A 10-character message gets 1.35, a 4-character one is raised to 1.2, and a
            // 30-character one (2.25) is capped at 2.
            if (0f >= duration)
                duration = Mathf.Clamp(0.9f + 0.045f * (content?.Length ?? 0), 1.2f, 2f);

            NotificationInfo info = new NotificationInfo();
            info.content = content;
            info.duration = duration;
            info.showEffect = showEffect;

            notificationList.Add(info);
        }
        /// <summary>
        /// The countdown runs even when the queue is empty, so a message added after a quiet period
        /// shows at once.
        /// </summary>
        public static void Process()
        {
            if (0f < Popup.notificationInterval)
                Popup.notificationInterval -= Time.deltaTime;

            if (0 < Popup.notificationList.Count)
            {
                if (0f < notificationInterval)
                    return;

                NotificationInfo first = Popup.notificationList.ElementAt(0);

                // The backlog shortens display time, and the count includes the message being
                // shown. With 3 queued, the factor is 0.7, so 2 seconds becomes 1.4. With 10 or
                // more queued, the factor falls below 0.1 and is set to 0.05.
                if (2 <= notificationList.Count)
                {
                    float decrease = 1f - notificationList.Count * 0.1f;

                    if (0.1 > decrease)
                        decrease = 0.05f;

                    first.duration = first.duration * decrease;
                }
                ShowNotification(first.content, first.duration, first.showEffect);
                // The shortened duration sets both how long this message stays and how long the
                // next one waits.
                notificationInterval = first.duration;
                notificationList.RemoveAt(0);
            }
        }
        /// <summary>
        /// Returns without showing anything when a direct child of canvasTop is named exactly like
        /// the content. ShowOKCancel, for example, names each dialog after its title.
        /// </summary>
        public static void ShowNotification(string content, float duration = 1f, bool showEffect = false)
        {
            foreach (var obj in canvasTop.transform)
            {
                if (((Transform)obj).name.Equals(content))
                    return;
            }

            var clone = SingletonObject<ObjectPool>.Instance.GetObject("Notify", canvasTop);
            if (null != clone)
            {
                var rt = (RectTransform)clone.transform;
                var txt = rt.Find("Text").GetComponent<TextMeshProUGUI>();
                var img = clone.GetComponent<Image>();

                // Pooled objects keep their old state, so position, scale and colour are reset on
                // every use.
                rt.anchoredPosition3D = new Vector3(0f, 280f, 0f);

                rt.localScale = Vector3.one;
                img.color = Color.white;

                txt.text = content;

                if (showEffect)
                {
                    SingletonObject<DataGame>.Instance.CreateEffectFromObjectPool(clone, "UIEffect/MagicCircleBlastYellow", 2.1f);
                }

                // The pool takes the object back after duration seconds, which ends the message's
                // time on screen.
                SingletonObject<ObjectPool>.Instance.ReleaseObject(clone, duration);
            }
        }

        /// <summary>
        /// Uses the same "TextNotify" pool key as KillRewardNotify, which leaves a larger gold
        /// font, a left margin, 3.5x scale, running tweens and an active RewardIcon on the object.
        /// Every one of those is reset here before reuse.
        /// </summary>
        public static void TextNotify(string content, Vector3 position)
        {
            foreach (var obj in canvasNearest.transform)
            {
                if (((Transform)obj).name.Equals(content))
                    return;
            }

            var clone = SingletonObject<ObjectPool>.Instance.GetObject("TextNotify", canvasNearest);
            if (null != clone)
            {
                var rt = (RectTransform)clone.transform;
                var txt = rt.GetComponent<TextMeshProUGUI>();

                txt.richText = true;

                rt.DOKill();
                txt.DOKill();

                txt.fontSize = 80f;
                txt.alpha = 1f;
                txt.color = new Color(0f, 0.8925f, 0.9717f, 1f);
                txt.margin = Vector4.zero;

                Transform iconTf = rt.Find("RewardIcon");
                if (iconTf != null)
                {
                    Image icon = iconTf.GetComponent<Image>();
                    if (icon != null)
                    {
                        icon.DOKill();
                        icon.color = Color.white;
                    }

                    iconTf.gameObject.SetActive(false);
                }

                // WorldToUI converts the world position into canvasNearest's local space, using
                // that canvas's camera.
                rt.anchoredPosition3D = SingletonObject<DataGame>.Instance.WorldToUI
                (
                    canvasNearest.GetComponent<Canvas>().worldCamera,
                    (RectTransform)canvasNearest,
                    position
                );
                rt.localScale = Vector3.one;

                txt.text = content;

                SingletonObject<ObjectPool>.Instance.ReleaseObject(clone, 0.7f);
            }
        }

        /// <summary>
        /// Passes ItemType.NONE, so no icon is shown and the text has no margin.
        /// </summary>
        public static void KillRewardNotify(string content, Vector3 position)
        {
            KillRewardNotify(ItemType.NONE, 0, content, position);
        }

        /// <summary>
        /// Shows a gold floating reward text, with an optional item icon on its left, that rises
        /// and fades before returning to the pool.
        /// </summary>
        public static void KillRewardNotify(ItemType itemType, int dataId, string content, Vector3 position)
        {
            if (null == canvasNearest)
                return;

            var clone = SingletonObject<ObjectPool>.Instance.GetObject("TextNotify", canvasNearest);
            if (null == clone)
                return;

            var rt = (RectTransform)clone.transform;
            var txt = rt.GetComponent<TextMeshProUGUI>();

            rt.DOKill();
            txt.DOKill();

            txt.richText = true;
            txt.fontSize = 112f;
            txt.alpha = 1f;
            txt.text = content;
            txt.color = new Color(1f, 0.84f, 0.12f, 1f);
            txt.margin = (itemType == ItemType.NONE) ? Vector4.zero : new Vector4(80f, 0f, 0f, 0f);

            Transform iconTf = rt.Find("RewardIcon");
            Image icon;
            // The icon child is created the first time a pooled object is used and reused after
            // that, so later calls (TextNotify included) find it under the name "RewardIcon".
            if (null == iconTf)
            {
                GameObject iconObj = new GameObject("RewardIcon", typeof(RectTransform), typeof(Image));
                iconTf = iconObj.GetComponent<RectTransform>();
                iconTf.SetParent(rt, false);

                icon = iconObj.GetComponent<Image>();
                icon.raycastTarget = false;
                icon.preserveAspect = true;
            }
            else
            {
                icon = iconTf.GetComponent<Image>();
            }

            RectTransform iconRT = (RectTransform)iconTf;
            icon.DOKill();

            iconRT.pivot = iconRT.pivot = new Vector2(0.5f, 0.5f);
            iconRT.anchorMin = iconRT.anchorMax = new Vector2(0.5f, 0.5f);
            iconRT.anchoredPosition = new Vector2(-65f, 0f);
            iconRT.sizeDelta = new Vector2(88f, 88f);

            // When there is no item type, or no sprite comes back, the icon is hidden.
            icon.sprite = (itemType != ItemType.NONE && SingletonObject<DataGame>.Instance != null)
                ? SingletonObject<DataGame>.Instance.GetItemIconSprite(itemType, dataId)
                : null;
            icon.color = Color.white;
            icon.gameObject.SetActive(icon.sprite != null);

            // This overrides the margin set earlier, so the 80-unit left margin that makes room
            // for the icon at x = -65 applies only when a sprite is shown.
            txt.margin = (icon.sprite != null) ? new Vector4(80f, 0f, 0f, 0f) : Vector4.zero;

            rt.localScale = Vector3.one * 3.5f;
            rt.anchoredPosition3D = SingletonObject<DataGame>.Instance.WorldToUI
            (
                canvasNearest.GetComponent<Canvas>().worldCamera,
                (RectTransform)canvasNearest,
                position
            );
            // SetTarget ties each tween to rt, txt or icon, so the DOKill calls on a later reuse
            // stop these tweens.
            rt.DOAnchorPosY(rt.anchoredPosition.y + 220f, 1.05f).SetEase(Ease.OutCubic).SetTarget(rt);
            // The fade starts at 0.6 s and lasts 0.45 s, ending at 1.05 s together with the rise,
            // just before the release at 1.1 s.
            DOTween.To(() => txt.alpha, a => txt.alpha = a, 0f, 0.45f).SetDelay(0.6f).SetTarget(txt);
            if (icon.gameObject.activeSelf)
            {
                icon.DOFade(0f, 0.45f).SetDelay(0.6f).SetTarget(icon);
            }

            SingletonObject<ObjectPool>.Instance.ReleaseObject(clone, 1.1f);
        }

        /// <summary>
        /// Does nothing while the damage-text option in the client's stored settings is off.
        /// </summary>
        public static void DamageNotify(double value, Vector3 position, DamageType damageType, int upperCriticalNo, ElementType element = ElementType.NONE)
        {
            if (!SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[(int)DataGame.ReservedBoolIndex.DAMAGETEXT])
            {
                return;
            }

            string poolKey = "DamageNotify";
            // Critical hits with a positive upperCriticalNo use the "DamageHurtNotify" pool and
            // are raised 0.12 world units per step. With upperCriticalNo = 3, the text moves up
            // 0.36, its font peaks at 89 and settles at 59.
            if ((int)DamageType.CRITICAL_DAMAGE == (int)damageType)
            {
                if (0 < upperCriticalNo)
                {
                    poolKey = "DamageHurtNotify";
                }
                else
                {
                    poolKey = "CriticalDamageNotify";
                }
                position.y += 0.12f * upperCriticalNo;
            }
            else if ((int)DamageType.HURT == (int)damageType)
            {
                poolKey = "DamageHurtNotify";
            }
            else if ((int)DamageType.SKILL == (int)damageType)
            {
                poolKey = "SkillDamageNotify";
                // Integer Random.Range excludes its upper bound, so skill damage is jittered by
                // -0.2 to 0.2 in x and -0.3 to 0.3 in y. This keeps rapid hits from stacking
                // exactly on top of each other.
                int padding1 = UnityEngine.Random.Range(-2, 3);
                int padding2 = UnityEngine.Random.Range(-3, 4);

                position.x += padding1 * 0.1f;
                position.y += padding2 * 0.1f;
            }
            else if ((int)DamageType.MISS == (int)damageType || (int)DamageType.BLOCK == (int)damageType)
            {
                poolKey = "DamageHurtNotify";
            }

            var clone = SingletonObject<ObjectPool>.Instance.GetObject(poolKey, canvasNearest);
            if (null != clone)
            {
                var rt = (RectTransform)clone.transform;
                var txt = rt.GetComponent<TextMeshProUGUI>();

                rt.anchoredPosition3D = SingletonObject<DataGame>.Instance.WorldToUI
                (
                    canvasNearest.GetComponent<Canvas>().worldCamera,
                    (RectTransform)canvasNearest,
                    position
                );

                rt.localScale = Vector3.one * 6f;
                // Setting white also restores alpha to 1 after a previous fade. Element colours
                // apply only to numeric damage, and any element not listed stays white.
                txt.color = Color.white;
                txt.fontStyle = FontStyles.Bold;

                if ((int)DamageType.MISS != (int)damageType && (int)DamageType.BLOCK != (int)damageType)
                {
                    switch (element)
                    {
                        case ElementType.FIRE:      txt.color = new Color(1f, 0.45f, 0.2f, 1f);  break;
                        case ElementType.WATER:     txt.color = new Color(0.4f, 0.8f, 1f, 1f);   break;
                        case ElementType.LIGHTNING: txt.color = new Color(1f, 0.9f, 0.3f, 1f);   break;
                        case ElementType.DARK:      txt.color = new Color(0.8f, 0.45f, 1f, 1f);  break;
                    }
                }

                if ((int)DamageType.MISS == (int)damageType)
                {
                    txt.text = "MISS";
                }
                else if ((int)DamageType.BLOCK == (int)damageType)
                {
                    txt.text = "BLOCK";
                }
                else
                {
                    txt.text = ExtentionMethods.ToDamageString(value);
                }

                float duration = 0.5f;
                txt.fontSize = 50f;

                // Timeline: the font grows to 80 in 0.1 s and shrinks back to 50 in 0.1 s (plus 3
                // per upperCriticalNo each time), then fades from 0.2 s over 0.5 s. It ends at 0.7
                // s, the same moment the object is released.
                var seq = DOTween.Sequence();
                seq.Append(txt.DOFontSize(80f + upperCriticalNo * 3, 0.1f).SetEase(Ease.InQuad));
                seq.Append(txt.DOFontSize(50f + upperCriticalNo * 3, 0.1f).SetEase(Ease.OutQuad));
                seq.Insert(0.2f, txt.DOFade(0f, duration).SetEase(Ease.InSine));

                SingletonObject<ObjectPool>.Instance.ReleaseObject(clone, 0.7f);
            }
        }

        /// <summary>
        /// Unlike the other floating methods, position is used directly as a canvas anchored
        /// position, with no world-to-UI conversion.
        /// </summary>
        public static void SpriteNotify(Sprite sprite, Vector3 position, Vector3 size, float duration = 1f)
        {
            var clone = SingletonObject<ObjectPool>.Instance.GetObject("SpriteNotify", canvasNearest);
            if (null != clone)
            {
                var rt = (RectTransform)clone.transform;
                var img = rt.GetComponent<Image>();

                rt.sizeDelta = size;
                rt.anchoredPosition3D = position;

                rt.localScale = Vector3.one;
                img.sprite = sprite;

                var colTween = img.DOColor(new Color(1f, 1f, 1f, 0f), duration);
                var rtTween = rt.DOAnchorPos3DY(rt.anchoredPosition.y + 2f, duration).SetEase(Ease.Linear);

                // On completion, both tweens are rewound and the colour is set back to opaque
                // white, so the pooled object returns in its starting state.
                colTween.onComplete += () =>
                {
                    img.color = Color.white;

                    colTween.Goto(0f);
                    rtTween.Goto(0f);
                };

                SingletonObject<ObjectPool>.Instance.ReleaseObject(clone, duration);
            }
        }
        #endregion //Notify

        #region Popup
        /// <summary>
        /// Returns null, creating nothing, when a child of canvasTop is already named like the
        /// content. Otherwise it returns the new dialog, named after its title.
        /// </summary>
        public static GameObject ShowOKCancel(Vector2 size, string title, string content, TextAlignmentOptions alignment = TextAlignmentOptions.Center,
            Action onClickOK = null, Action onClickCancel = null, string okAlias = "TEXT_OK", string cancelAlias = "TEXT_CANCEL", bool defaultCancelAction = false)
        {
            foreach (var obj in canvasTop.transform)
            {
                if (((Transform)obj).name.Equals(content))
                    return null;
            }

            var popup_Prefab = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("CommonPopup");
            // Instantiating with a parent and then calling SetParent(…, false) keeps the prefab's
            // local layout under canvasTop.
            var clone = GameObject.Instantiate(popup_Prefab, canvasTop);
            clone.transform.SetParent(canvasTop, false);

            var rt = (RectTransform)(clone.transform.Find("BG"));

            rt.sizeDelta = size;

            var txtTop = clone.transform.Find("BG/Top/Text").GetComponent<TextMeshProUGUI>();
            var txtContent = clone.transform.Find("BG/Content").GetComponent<TextMeshProUGUI>();
            txtTop.text = title;
            txtContent.text = content;
            txtContent.alignment = alignment;

            clone.name = title;

            var btnOK = clone.transform.Find("BG/OK").GetComponent<Button>();
            var btnCancel = clone.transform.Find("BG/Cancel").GetComponent<Button>();

            btnOK.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText(okAlias);
            btnCancel.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText(cancelAlias);

            // Listeners run in the order they were added, so the caller's callback runs before the
            // Hide added below.
            if (null != onClickOK)
                btnOK.onClick.AddListener(() => onClickOK());

            if (null != onClickCancel)
                btnCancel.onClick.AddListener(() => onClickCancel());

            btnOK.onClick.AddListener(() => clone.GetComponent<UICommonPopup>().Hide());
            btnCancel.onClick.AddListener(() => clone.GetComponent<UICommonPopup>().Hide());

            btnOK.gameObject.SetActive(true);

            // With defaultCancelAction, the Cancel button shows even without a callback, and
            // clicking it only hides the dialog.
            if (defaultCancelAction)
            {
                btnCancel.gameObject.SetActive(true);
            }
            else
            {
                btnCancel.gameObject.SetActive(null != onClickCancel); 
            }

            // A lone OK button is centred at x = 0; when Cancel is also visible, OK moves to x =
            // 110.
            if (null == onClickCancel && false == defaultCancelAction)
            {
                btnOK.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 72f);
            }
            else
            {
                btnOK.GetComponent<RectTransform>().anchoredPosition = new Vector2(110f, 72f);
            }

            return clone;
        }
        #endregion //Popup
    }
}
