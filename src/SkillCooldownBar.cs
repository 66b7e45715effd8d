/*
 * Draws a 2×2 grid of skill cooldown gauges above a unit's HP slider. Attach creates the object
 * under the slider, sets the owning character and builds the cells and fills in code. Each
 * LateUpdate reads the owner's class skill deck, hides cells with no skill, fills the rest by
 * elapsed time over the adjusted cooldown, and fades the whole bar in or out.
 */
using UnityEngine;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec
{
	public class SkillCooldownBar : MonoBehaviour
    {
        /// <summary>
        /// The owner must be set before Build; LateUpdate does nothing while the owner or the
        /// canvas group is null.
        /// </summary>
        public static SkillCooldownBar Attach(HpSlider hpSlider, Character owner)
        {
            GameObject go = new GameObject("SkillCooldownBar", typeof(RectTransform));
            go.transform.SetParent(hpSlider.transform, false);

            var bar = go.AddComponent<SkillCooldownBar>();
            bar.owner = owner;
            bar.Build();
            return bar;
        }

        private const float CELL_W = 34f;
        private const float CELL_H = 20f;
        private const float GAP = 4f;

        private Character owner;
        private CanvasGroup group;

        private readonly GameObject[] cells = new GameObject[4];
        private readonly Image[] fills = new Image[4];
        private Sprite fillSprite;

        private static readonly Color CoolingColor = new Color(0.35f, 0.8f, 1f, 0.95f);
        private static readonly Color ReadyColor = new Color(0.45f, 1f, 0.5f, 0.95f);

        private void Build()
        {
            RectTransform rt = (RectTransform)transform;
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0f);
            // CELL_W * 2 + GAP = 72
            rt.anchoredPosition = new Vector2(0f, 2f);
            // The height is CELL_H × 2 + GAP = 44, so two rows fit; a bottom pivot at the top
            // anchor places the grid 2 units above the slider.
            rt.sizeDelta = new Vector2(72f, 44f);
            rt.localScale = Vector3.one;

            // The canvas group fades the whole bar and keeps it from catching clicks.
            group = gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            fillSprite = MakeWhiteSprite();

            for (int i = 0; i < 4; i++)
            {
                // Cells run left to right, then top to bottom: i = 3 is column 1, row 1, at (38,
                // −24).
                int col = i % 2;
                int row = i / 2;

                GameObject cellGo = new GameObject("Cell" + i, typeof(RectTransform), typeof(Image));
                RectTransform cellRt = (RectTransform)cellGo.transform;
                cellRt.SetParent(rt, false);
                cellRt.anchorMin = new Vector2(0f, 1f);
                cellRt.anchorMax = new Vector2(0f, 1f);
                cellRt.pivot = new Vector2(0f, 1f);
                cellRt.anchoredPosition = new Vector2(col * (CELL_W + GAP), -row * (CELL_H + GAP));
                cellRt.sizeDelta = new Vector2(CELL_W, CELL_H);

                Image bg = cellGo.GetComponent<Image>();
                bg.color = new Color(0f, 0f, 0f, 0.55f);
                bg.raycastTarget = false;

                GameObject fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                RectTransform fillRt = (RectTransform)fillGo.transform;
                fillRt.SetParent(cellRt, false);
                fillRt.anchorMin = Vector2.zero;
                fillRt.anchorMax = Vector2.one;
                fillRt.offsetMin = new Vector2(2f, 2f);
                fillRt.offsetMax = new Vector2(-2f, -2f);

                Image fillImg = fillGo.GetComponent<Image>();
                fillImg.sprite = fillSprite;
                // A Filled image with a bottom origin rises from empty to full as fillAmount goes
                // from 0 to 1.
                fillImg.type = Image.Type.Filled;
                fillImg.fillMethod = Image.FillMethod.Vertical;
                fillImg.fillOrigin = (int)Image.OriginVertical.Bottom;
                fillImg.color = CoolingColor;
                fillImg.raycastTarget = false;

                cells[i] = cellGo;
                fills[i] = fillImg;
            }
        }

        private void LateUpdate()
        {
            if (owner == null || group == null)
            {
                return;
            }

            // The deck is chosen by the owner's class; with no Player instance every slot reads as
            // empty.
            ActionSkillDeckProperty deck = (SingletonObject<Player>.Instance != null)
                ? SingletonObject<Player>.Instance.GetClassSkillDeck(owner.Type)
                : null;

            bool anySkill = false;
            bool anyCooling = false;

            for (int i = 0; i < 4; i++)
            {
                // Slot i falls back to 0, meaning no skill, when the deck is missing or shorter
                // than four entries.
                int skillId = (deck != null && deck.SkillIdList != null && i < deck.SkillIdList.Length)
                    ? deck.SkillIdList[i]
                    : 0;

                SkillInfo skillInfo = (skillId != 0) ? owner.GetSkillInfo(skillId) : null;
                if (skillInfo == null || skillInfo.skillData == null)
                {
                    if (cells[i] != null && cells[i].activeSelf)
                    {
                        cells[i].SetActive(false);
                    }
                    continue;
                }

                if (cells[i] != null && !cells[i].activeSelf)
                {
                    cells[i].SetActive(true);
                }

                anySkill = true;

                float cooldown = BrateBex.ModSettings.GetAdjustedCooltime(skillInfo.skillData.Cooltime, owner, skillInfo);
                // A non-positive cooldown counts as ready; otherwise, 3 s elapsed on a 12 s
                // cooldown gives a fill of 0.25.
                float fill = (cooldown <= 0f) ? 1f : Mathf.Clamp01((float)skillInfo.passedTime / cooldown);

                fills[i].fillAmount = fill;
                fills[i].color = (fill >= 1f) ? ReadyColor : CoolingColor;

                if (fill < 1f)
                {
                    anyCooling = true;
                }
            }

            bool alwaysVisible = SingletonObject<DataGame>.Instance != null
                && SingletonObject<DataGame>.Instance.clientStoredData.SkillBarAlwaysVisible;

            // The bar shows while any skill is cooling, or whenever a skill is present and the
            // always-visible setting is on; otherwise it is fully transparent.
            group.alpha = (anySkill && alwaysVisible) || anyCooling ? 1f : 0f;
        }

        /// <summary>
        /// Filled images only apply fillAmount when they have a sprite, so a small white sprite
        /// gives a solid fill tinted by the image color.
        /// </summary>
        private static Sprite MakeWhiteSprite()
        {
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[4] { Color.white, Color.white, Color.white, Color.white };
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
        }
	}
}
