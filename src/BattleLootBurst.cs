/*
 * Spawns short-lived loot icons on the UI that fan out from a world point, fall under gravity,
 * spin and fade, with size, glow tint and lifetime set by an item grade. The static Spawn lazily
 * creates one full-stretch host under the "Canvas Main" object. spawnBurst then resolves each
 * entry's sprite and grade, and spawnOne builds a glow-plus-icon hierarchy and registers a
 * Particle. Update advances every registered particle each frame and destroys its GameObject when
 * its lifetime runs out. The _particles list is the state shared between spawning and the
 * per-frame simulation, and the glow sprite is generated once in Awake.
 */
namespace TordeTec {
	using System.Collections.Generic;
	using UnityEngine;
	using UnityEngine.UI;
	using GameStruct;

	/// <summary>
	/// 전투에서 획득한 아이템 아이콘이 부채꼴로 솟구치는 버스트 이펙트.
	/// 등급 높을수록 크고 오래 머묾 — wide 버스트는 가로로 분산된다.
	/// "Canvas Main" 아래 최상단에 독립으로 뜬다.
	/// </summary>
	public class BattleLootBurst : MonoBehaviour {
		/// <summary>
		/// Set in Awake and cleared in OnDestroy only while it still points at this component, so
		/// if the host is destroyed the next Spawn builds a new one.
		/// </summary>
		static BattleLootBurst _instance;

		const float BASE_ICON = 60f;
		/// <summary>
		/// The icon edge grows linearly with grade: grade 0 gives 60 units, and grade 7 gives 60 +
		/// 7 * 3.9 = 87.3.
		/// </summary>
		const float ICON_PER_GRADE = 3.9f;
		const float GLOW_SCALE = 1.75f; // 뒤 후광 배율
		const float GRAVITY = 1800f;
		/// <summary>
		/// Lifetime in seconds is 0.5 + grade * 0.03 plus a random 0 to 0.1, so a grade 7 icon
		/// lives about 0.71 to 0.81 s.
		/// </summary>
		const float LIFE_BASE = 0.5f;
		const float LIFE_PER_GRADE = 0.03f;
		const int PER_BURST_CAP = 10; // 한 번에 뿜는 개수 상한
		/// <summary>
		/// This cap is checked only when spawning, so icons past it are dropped rather than
		/// replacing live ones.
		/// </summary>
		const int MAX_LIVE = 60; // 화면상 동시 상한

		/// <summary>
		/// Indexed by a grade from 0 to 7, and its length is the upper bound for every grade clamp
		/// in this class.
		/// </summary>
		static readonly Color[] GRADE_COLOR = {
			new Color(0.384f, 0.431f, 0.545f),   // 1 회색
			new Color(0.204f, 0.694f, 0.325f),   // 2 초록
			new Color(0.235f, 0.533f, 0.965f),   // 3 파랑
			new Color(0.992f, 0.722f, 0.227f),   // 4 주황
			new Color(0.945f, 0.259f, 0.294f),   // 5 빨강
			new Color(0.451f, 0.302f, 0.933f),   // 6 보라
			new Color(1f, 0.788f, 0f),           // 7 황금
			new Color(1f, 1f, 1f),               // 8 백금
		};

		/// <summary>
		/// A class rather than a struct, so Update can change pos and vel through the list entry
		/// without writing it back; pos is the anchored position relative to the host's center,
		/// life counts up to max seconds, and rot and rotVel are degrees and degrees per second.
		/// </summary>
		class Particle {
			public RectTransform rt;
			public CanvasGroup cg;
			public Vector2 pos;
			public Vector2 vel;
			public float life, max;
			public float rot, rotVel, scale;
		}

		readonly List<Particle> _particles = new List<Particle>();
		RectTransform _rt;
		Sprite _glowSprite;

		/// <summary>
		/// Does nothing for a null or empty list, or when no "Canvas Main" can be found to host the
		/// effect.
		/// </summary>
		public static void Spawn(Vector3 worldOrigin, List<BattleRandomBoxHud.LootIconInfo> icons, bool wide) {
			if (null == icons || 0 == icons.Count) return;
			var burst = ensureInstance();
			if (null == burst) return;
			burst.spawnBurst(worldOrigin, icons, wide);
		}

		/// <summary>
		/// The host stretches over its whole parent with a centered pivot, so a point converted
		/// into its local space can be used directly as the anchoredPosition of a center-anchored
		/// child.
		/// </summary>
		static BattleLootBurst ensureInstance() {
			if (null != _instance) return _instance;
			var parent = FindCanvasMain();
			if (null == parent) return null;
			var go = new GameObject("BattleLootBurst", typeof(RectTransform));
			go.transform.SetParent(parent.transform, false);
			var rt = go.GetComponent<RectTransform>();
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			rt.pivot = new Vector2(0.5f, 0.5f);
			rt.offsetMin = Vector2.zero;
			rt.offsetMax = Vector2.zero;
			_instance = go.AddComponent<BattleLootBurst>();
			return _instance;
		}

		// "Canvas Main"만 찾기
		static GameObject FindCanvasMain() {
			var go = GameObject.Find("Canvas Main");
			if (null != go) return go;
			// GameObject.Find가 비활성 오브젝트를 놓치는 경우 대비
			var canvases = Resources.FindObjectsOfTypeAll<Canvas>();
			for (int i = 0; i < canvases.Length; ++i) {
				var c = canvases[i];
				var cgo = c.gameObject;
				if ("Canvas Main" != cgo.name) continue;
				if (cgo.scene.IsValid()) return cgo;
			}
			return null;
		}

		void Awake() {
			_instance = this;
			_rt = GetComponent<RectTransform>();
			_glowSprite = makeGlowSprite();
		}

		void OnDestroy() {
			if (_instance == this) _instance = null;
		}

		/// <summary>
		/// Sprite lookup and the per-burst cap run before any spawning, so index and total describe
		/// only icons that actually have a sprite, and the fan layout depends on them.
		/// </summary>
		void spawnBurst(Vector3 worldOrigin, List<BattleRandomBoxHud.LootIconInfo> icons, bool wide) {
			if (null == _rt) _rt = GetComponent<RectTransform>();
			// Moves the host to the end of its siblings so the burst draws above anything added
			// under the canvas after it was created.
			transform.SetAsLastSibling();
			var o = _rt.InverseTransformPoint(worldOrigin);
			var origin = new Vector2(o.x, o.y);
			// 스프라이트 조회 + PER_BURST_CAP 먼저 거른다
			var resolved = new List<ResolvedLootIcon>(Mathf.Min(icons.Count, PER_BURST_CAP));
			// Entries with no sprite are skipped and do not count toward the cap of 10.
			for (int i = 0; i < icons.Count && resolved.Count < PER_BURST_CAP; ++i) {
				var info = icons[i];
				var sp = null != SingletonObject<DataGame>.Instance ? SingletonObject<DataGame>.Instance.GetItemIconSprite(info.Type, info.Id) : null;
				if (null == sp) continue;
				int grade = info.Type == GameStruct.ItemType.GEAR
					? Mathf.Clamp(info.GearGradeIdx, 0, 7) // 장비: 지정된 등급
					: gradeIndexOf(info.Type, info.Id);
				resolved.Add(new ResolvedLootIcon { sprite = sp, grade = grade });
			}
			// With 55 particles live and 10 resolved, only the first 5 spawn, but total stays 10,
			// so in a wide burst those 5 take only the left half of the fan.
			for (int i = 0; i < resolved.Count; ++i) {
				if (_particles.Count >= MAX_LIVE) break;
				spawnOne(
					origin,
					resolved[i].sprite,
					resolved[i].grade,
					wide,
					i,
					resolved.Count);
			}
		}

		/// <summary>
		/// Builds one particle: a center-anchored root with a CanvasGroup, a larger glow image
		/// behind it, and the icon image stretched over the root.
		/// </summary>
		void spawnOne(Vector2 origin, Sprite sprite, int grade, bool wide, int index, int total) {
			int g = Mathf.Clamp(grade, 0, GRADE_COLOR.Length - 1);
			var color = GRADE_COLOR[g];
			float icon = BASE_ICON + g * ICON_PER_GRADE;

			var go = new GameObject("Loot", typeof(RectTransform), typeof(CanvasGroup));
			var rt = go.GetComponent<RectTransform>();
			rt.SetParent(_rt, false);
			rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
			rt.pivot = new Vector2(0.5f, 0.5f);
			rt.anchoredPosition = origin;
			rt.sizeDelta = new Vector2(icon, icon);

			// 뒤 후광 — 아이템 아이콘보다 크고 반투명한 등급색 원형 그라디언트
			var glowGo = new GameObject("Glow", typeof(RectTransform), typeof(Image));
			var glowRt = glowGo.GetComponent<RectTransform>();
			glowRt.SetParent(rt, false);
			glowRt.anchorMin = Vector2.zero;
			glowRt.anchorMax = Vector2.one;
			// Each side grows by icon * 0.75 / 2, which makes the glow 1.75 times the icon: a
			// 60-unit icon gets 22.5 on each side, 105 across.
			glowRt.offsetMin = new Vector2(-icon * (GLOW_SCALE - 1f) * 0.5f, -icon * (GLOW_SCALE - 1f) * 0.5f);
			glowRt.offsetMax = new Vector2(icon * (GLOW_SCALE - 1f) * 0.5f, icon * (GLOW_SCALE - 1f) * 0.5f);
			var glowImg = glowGo.GetComponent<Image>();
			glowImg.sprite = _glowSprite;
			glowImg.raycastTarget = false;
			// Glow alpha rises with grade, from 0.3 at grade 0 to 0.3 + 7 * 0.045 = 0.615 at grade
			// 7.
			glowImg.color = new Color(color.r, color.g, color.b, 0.3f + g * 0.045f);

			var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
			var iconRt = iconGo.GetComponent<RectTransform>();
			iconRt.SetParent(rt, false);
			iconRt.anchorMin = Vector2.zero;
			iconRt.anchorMax = Vector2.one;
			iconRt.offsetMin = iconRt.offsetMax = Vector2.zero;
			var img = iconGo.GetComponent<Image>();
			img.sprite = sprite;
			img.preserveAspect = true;
			img.raycastTarget = false;

			var cg = go.GetComponent<CanvasGroup>();
			cg.alpha = 0f; // 첫 프레임 소스 위치 겹침 방지

			// 부채꼴 산개: wide=true(가로로 넓게) / false(위로만)
			float spreadX, spreadY;
			if (wide) {
				// Maps index to the range -0.5 to 0.5: with 5 icons, index 0 starts at -320 x
				// velocity and index 4 at +320, both before ±100 of jitter; a single icon gets 0.
				float t = total > 1 ? (index / (float)(total - 1)) - 0.5f : 0f; // -0.5..0.5
				spreadX = t * 640f + UnityEngine.Random.Range(-100f, 100f);
				spreadY = 350f + UnityEngine.Random.Range(0f, 150f);
			} else {
				spreadX = UnityEngine.Random.Range(-130f, 130f);
				spreadY = 450f + UnityEngine.Random.Range(0f, 120f);
			}

			_particles.Add(new Particle {
				rt = rt, cg = cg, pos = origin,
				vel = new Vector2(spreadX, spreadY),
				life = 0f, max = LIFE_BASE + g * LIFE_PER_GRADE + UnityEngine.Random.Range(0f, 0.1f),
				rot = UnityEngine.Random.Range(-18f, 18f),
				rotVel = UnityEngine.Random.Range(-60f, 60f),
				scale = 1f,
			});
		}

		/// <summary>
		/// Walks the list backward so RemoveAt does not skip the next particle; it also drops
		/// particles whose RectTransform was destroyed elsewhere.
		/// </summary>
		void Update() {
			if (0 == _particles.Count) return;
			float dt = Time.deltaTime;
			for (int i = _particles.Count - 1; i >= 0; --i) {
				var p = _particles[i];
				p.life += dt;
				if (p.life >= p.max || null == p.rt) {
					if (null != p.rt) Destroy(p.rt.gameObject);
					_particles.RemoveAt(i);
					continue;
				}
				// 중력 + 공기저항
				p.vel.y -= GRAVITY * dt;
				// Horizontal drag scales x velocity by 1 - 1.4 * dt each frame, about 0.977 per
				// frame at 60 fps.
				p.vel.x *= 1f - 1.4f * dt;
				p.pos += p.vel * dt;
				// Normalized age from 0 to 1, which drives both the fade and the scale curve.
				float t = p.life / p.max;
				// 알파: 첫 12% 페이드인, 40% 이후 페이드아웃
				float alpha = 1f;
				// Example: at t = 0.06 alpha is 0.5, and at t = 0.7 it is 1 - 0.3 / 0.6 = 0.5.
				if (t < 0.12f) alpha = t / 0.12f;
				else if (t > 0.4f) alpha = Mathf.Clamp01(1f - (t - 0.4f) / 0.6f);
				// 스케일: 처음에 0.6→1 팽창 → 끝 25%에서 수축
				float pop = t < 0.12f ? Mathf.Lerp(0.6f, 1f, t / 0.12f)
					: t > 0.75f ? Mathf.Lerp(1f, 0.85f, (t - 0.75f) / 0.25f)
					: 1f;
				p.rt.anchoredPosition = p.pos;
				// The angle is recomputed from the start angle plus rate times age instead of
				// being accumulated, so uneven frame times do not add up.
				p.rt.localRotation = Quaternion.Euler(0f, 0f, p.rot + p.rotVel * p.life);
				p.rt.localScale = new Vector3(pop, pop, 1f);
				p.cg.alpha = alpha;
			}
		}

		// Type + Id로 등급 인덱스(0~7) 도출.
		//   장비 = GearGradeIdx로 따로 처리 (여기선 0)
		//   젬 = Gem.Grade → CommonData.GetGearGradeIndex
		//   각인재료 = Grade → GetGearGradeIndex
		//   스크롤 = GetScrollGrade(id) - 1
		//   식료품 = (int)Grade/4 (UNKNOWN은 0)
		//   그 외 = 0
		static int gradeIndexOf(GameStruct.ItemType type, int id) {
			// Returns 0 when game data is unavailable or the item's data entry is missing, which
			// gives the grey color and the smallest size.
			var cd = null != SingletonObject<DataGame>.Instance ? SingletonObject<DataGame>.Instance.CommonData : null;
			if (null == cd) return 0;
			switch (type) {
			case GameStruct.ItemType.GEAR: return 0;
			case GameStruct.ItemType.GEM: {
				var gem = cd.GetGemData(id);
				return null != gem ? cd.GetGearGradeIndex(gem.Grade) : 0;
			}
			case GameStruct.ItemType.STAMP_MATERIAL: {
				var mat = cd.GetAwakenMaterialData(id);
				return null != mat ? cd.GetGearGradeIndex(mat.Grade) : 0;
			}
			case GameStruct.ItemType.SCROLL:
				return Mathf.Clamp(GameStruct.CommonData.GetScrollGrade(id) - 1, 0, GRADE_COLOR.Length - 1);
			case GameStruct.ItemType.GROCERY: {
				var g = cd.GetGroceryData(id);
				// Integer division groups grocery grades in steps of four: an underlying value of
				// 9 gives 9 / 4 = 2.
				return null != g && GameDefine.GROCERY_GRADE.UNKNOWN != g.Grade ? Mathf.Clamp((int)g.Grade / 4, 0, GRADE_COLOR.Length - 1) : 0;
			}
			default: return 0;
			}
		}

		// 부드러운 원형 그라디언트 후광 — 외곽으로 갈수록 투명
		Sprite makeGlowSprite() {
			// Builds a white 48x48 texture whose alpha is a squared falloff from the center, so
			// Image.color alone sets the glow's tint.
			const int size = 48;
			var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
			tex.filterMode = FilterMode.Bilinear;
			var pixels = new Color[size * size];
			float center = (size - 1) * 0.5f;
			float maxDist = size * 0.5f;
			for (int y = 0; y < size; ++y) {
				for (int x = 0; x < size; ++x) {
					float dist = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / maxDist;
					// The distance is normalized by half the width (24), so the corners fall
					// beyond 1 and clamp to alpha 0; a pixel halfway out gets (1 - 0.5)^2 = 0.25.
					float a = Mathf.Clamp01(1f - dist);
					a *= a; // 외곽 페이드 감속
					pixels[y * size + x] = new Color(1f, 1f, 1f, a);
				}
			}
			tex.SetPixels(pixels);
			tex.Apply();
			return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
		}

		/// <summary>
		/// A sprite and grade pair, kept after filtering so spawning never repeats the data
		/// lookups.
		/// </summary>
		struct ResolvedLootIcon {
			public Sprite sprite;
			public int grade;
		}
	}
}
