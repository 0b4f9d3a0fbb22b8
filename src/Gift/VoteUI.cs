/*
 * Draws the mod's overlay each frame with Unity's immediate-mode GUI and takes over the local
 * player's cursor while a vote is running. Update runs first: it switches the ship map camera off
 * while an owned card sets MapOff, and while Vote.Offer is non-null it unlocks the cursor and sets
 * inTerminalMenu on the local player, restoring both when the offer clears. OnGUI always draws the
 * owned-card strip, then either the full-screen vote screen (cards, timer, done, skip, reroll and
 * ban panels) or, with no vote, the pause-menu codex. Clicks become votes and ballots sent through
 * Net, and only the host can trigger timeouts, rerolls and ban proposals. Static fields keep the
 * codex state, scroll positions and cached Terminal across frames.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RENLELIO.Gift
{
    /// <summary>
    /// Must sit on an active GameObject so Unity calls Update and OnGUI. Apart from the three
    /// cursor flags, all state is static, so a second instance would share it.
    /// </summary>
    public class VoteUI : MonoBehaviour
    {
        /// <summary>
        /// Indexed by (int)Rarity, so rarity values must map to 0..4; a larger value would throw
        /// when a card title is drawn.
        /// </summary>
        public static readonly Color[] RarityColor = { new Color32(0xCC, 0xCC, 0xCC, 255), new Color32(0x33, 0xFF, 0x33, 255), new Color32(0x33, 0xAA, 0xFF, 255), new Color32(0xFF, 0x33, 0xFF, 255), new Color32(0xFF, 0xDD, 0x00, 255) };
        /// <summary>
        /// Plague is tested before curse everywhere below, so a card flagged both ways is drawn in
        /// the plague colour.
        /// </summary>
        public static readonly Color CurseColor = new Color32(0xFF, 0x33, 0x33, 255);
        public static readonly Color PlagueColor = new Color32(0xC9, 0x9B, 0xFF, 255);
        /// <summary>
        /// Accents colour each card's border and separator. The separator multiplies the accent by
        /// 0.6, and Unity's Color multiply also scales alpha, so the line is fainter as well as
        /// darker.
        /// </summary>
        private static readonly Color AccentBoon = new Color(0.47f, 0.86f, 0.6f);
        private static readonly Color AccentCurse = new Color(1f, 0.54f, 0.54f);
        private static readonly Color AccentPlague = new Color(0.79f, 0.61f, 1f);

        /// <summary>
        /// cursorTaken is true while the vote screen owns the cursor. wasInTerminal is captured
        /// only on the first frame of an offer, before this code forces inTerminalMenu on.
        /// mapWasOff lets the camera be re-enabled once, on the frame the effect ends, and
        /// otherwise leaves it alone.
        /// </summary>
        private bool cursorTaken, mapWasOff, wasInTerminal;
        /// <summary>
        /// Cached because FindObjectOfType scans the scene. Unity's == null is also true for
        /// destroyed objects, so a lost terminal is looked up again on a later pass.
        /// </summary>
        private static Terminal termCache;

        /// <summary>
        /// A single 1x1 white texture, created on first use and tinted through GUI.color, serves
        /// every solid fill.
        /// </summary>
        private static Texture2D px;
        private static void Fill(Rect r, Color c)
        {
            if (px == null) { px = new Texture2D(1, 1); px.SetPixel(0, 0, Color.white); px.Apply(); }
            // GUI.color is restored so that labels drawn later are not tinted.
            Color old = GUI.color; GUI.color = c; GUI.DrawTexture(r, px); GUI.color = old;
        }
        /// <summary>
        /// Each of the four bars lies inside r, so with t = 2 the border keeps r's outer edge and
        /// takes 2 px inward on every side.
        /// </summary>
        private static void Frame(Rect r, Color c, float t)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c); Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c); Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        // 효과 합산 표 — 이름, 값, 백분율 여부, 유리한 부호
        private static readonly (string name, Func<Card, float> value, bool pct, int signWanted)[] Totals = {
            ("이동 속도", c => c.Speed, true, 1),
            ("점프력", c => c.Jump, true, 1),
            ("사다리 속도", c => c.Climb, true, 1),
            ("스태미나 회복", c => c.StaminaRegen, true, 1),
            ("받는 피해", c => c.DamageTaken, true, -1),
            ("낙하 피해", c => c.FallDamage, true, -1),
            ("배터리 소모", c => c.BatteryDrain, true, -1),
            ("회사 매입가", c => c.Sell, true, 1),
            ("고철 가치", c => c.ScrapValue, true, 1),
            ("시설 안 고철 수", c => c.ScrapAmount, true, 1),
            ("하루 흐르는 속도", c => c.TimeSpeed, true, -1),
            ("할당량", c => c.Quota, true, -1),
            ("실내 몬스터 한도", c => c.InsidePower, false, -1),
            ("실외 몬스터 한도", c => c.OutsidePower, false, -1),
            ("삽·표지판 피해", c => c.ShovelForce, false, 1),
            ("식칼 피해", c => c.KnifeForce, false, 1),
            ("적 체력", c => c.EnemyHp, false, -1),
            ("적 피해량", c => c.EnemyDamage, true, -1),
            ("적 이동 속도", c => c.EnemySpeed, true, -1),
            ("적 감지 범위", c => c.EnemySight, true, -1),
            ("맑은 날씨 확률", c => c.ClearChance, true, 1),
            ("선택지 수", c => c.ExtraChoice, false, 1),
        };

        /// <summary>
        /// Static, so the codex stays open or closed across passes and instances until the pause
        /// menu closes.
        /// </summary>
        private static bool codexOpen;
        private static Vector2 codexScroll;
        /// <summary>
        /// The CanvasGroup on the pause menu's main button panel, cached between calls by
        /// BlockMenu.
        /// </summary>
        private static CanvasGroup blockGroup;

        private void Update()
        {
            // 맵 화면 끄기 — 효과가 사라지면 다시 켠다
            var mapRef = StartOfRound.Instance?.mapScreen;
            if (mapRef != null && mapRef.cam != null)
            {
                // Re-evaluated every frame against the owned cards, so losing the card turns the
                // map back on without any other hook.
                bool off = Plugin.Has(c => c.MapOff);
                // While the effect lasts the camera is forced off every frame, overriding anything
                // that re-enables it; otherwise the camera is touched only on the frame the effect
                // ends.
                if (off) mapRef.cam.enabled = false;
                else if (mapWasOff) mapRef.cam.enabled = true;
                mapWasOff = off;
            }

            var p = GameNetworkManager.Instance?.localPlayerController;
            if (Vote.Offer != null && p != null)
            {
                // Snapshotted only on the first frame of an offer. Later frames would read the
                // true value this block itself writes.
                if (!cursorTaken) wasInTerminal = p.inTerminalMenu;
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                p.inTerminalMenu = true;
                cursorTaken = true;
            }
            else if (cursorTaken && p != null)
            {
                // Runs once when the offer disappears. inTerminalMenu is kept only if the player
                // was in a terminal menu before the vote and the terminal is still in use;
                // otherwise it is cleared and the cursor is relocked and hidden.
                cursorTaken = false;
                var term = UnityEngine.Object.FindObjectOfType<Terminal>();
                bool keep = wasInTerminal && term != null && term.terminalInUse;
                p.inTerminalMenu = keep;
                if (!keep) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
            }
        }

        /// <summary>
        /// IMGUI calls this several times per frame (layout, repaint and input events), so the
        /// whole screen is rebuilt on each pass and button checks fire on the input pass.
        /// </summary>
        private void OnGUI()
        {
            if (StartOfRound.Instance == null) return;
            DrawOwned();
            // With no offer only the codex can appear, so the vote screen and codex never overlap.
            if (Vote.Offer == null) { DrawCodex(); return; }

            Fill(new Rect(0, 0, Screen.width, Screen.height), new Color32(8, 13, 19, 220));
            var sdk = TimeOfDay.Instance;
            if (termCache == null) termCache = UnityEngine.Object.FindObjectOfType<Terminal>();

            // 상단 자원 — 모두가 같이 쓰는 공통 자원이라 공유한다
            var quota = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperRight };
            quota.normal.textColor = new Color(0.41f, 0.85f, 0.8f);
            // Quota progress comes from TimeOfDay and credits from the cached terminal. Either
            // line is skipped while its source is missing.
            if (sdk != null) GUI.Label(new Rect(Screen.width - 420, 36, 400, 30),
                (Loc.En ? "Quota " : "할당량 ") + $"{sdk.quotaFulfilled} / {sdk.profitQuota}", quota);
            quota.normal.textColor = new Color(1f, 0.85f, 0.4f);
            if (termCache != null) GUI.Label(new Rect(Screen.width - 420, 68, 400, 30),
                (Loc.En ? "Credits " : "보유 크레딧 ") + $"{termCache.groupCredits}", quota);

            var title = new GUIStyle(GUI.skin.label) { fontSize = 26, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // Any page other than Bailout, Moon, Shop or Boon gets the curse heading; the boon
            // heading also depends on Plugin.HighTier.
            string head = Vote.Page == Phase.Bailout ? "할당량 미달 — 구제 요청 투표"
                        : Vote.Page == Phase.Moon ? "행성 해금 — 회사 납품 보상"
                        : Vote.Page == Phase.Shop ? "재능 상점 — 구매 투표"
                        : Vote.Page == Phase.Boon ? (Plugin.HighTier ? "상급 재능 선택 (1/2)" : "하급 재능 선택 (1/2)")
                        : "저주 선택 (2/2)";
            LG.Label(new Rect(0, Screen.height * 0.12f, Screen.width, 40), head, title);
            var by = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.UpperRight };
            by.normal.textColor = new Color(0.6f, 0.64f, 0.68f);
            LG.Label(new Rect(0, 8, Screen.width - 16, 20), "RENLELIO's Lethal Goes Rogue(Like)! V1.0", by);

            // 최대 5장이 한 줄에 들어가도록 폭을 줄인다
            // 상점 투표면 '구매 안 함' 카드를 표 밖으로 뺀다 — 표는 상품만 채운다
            int fi = Vote.Page == Phase.Shop ? Vote.Offer.FindIndex(o => o.Id == "x_noshop") : -1;
            // Grid sizing: up to 5 cards fit one row (4 on the shop page when the skip card is
            // pulled out), otherwise two rows with cols = ceil(n / rows). For 7 cards on
            // 1920x1080: rows 2, cols 4, cw = min(300, (1920-120-72)/4) = 300, ch = min(320,
            // (669.6-16)/2) = 320, gap 24, totalW = 1272, startX = 324. Three cards give one row
            // of 300x400 cards with a 30 px gap.
            int n = Vote.Offer.Count - (fi >= 0 ? 1 : 0);
            int rows = n <= (fi >= 0 ? 4 : 5) ? 1 : 2;
            int cols = (n + rows - 1) / rows;
            float cw = cols > 3 ? Mathf.Min(300f, (Screen.width - 120 - (cols - 1) * 24) / (float)cols) : 300f;
            float ch = rows > 1 ? Mathf.Min(320f, (Screen.height * 0.62f - 16f) / rows) : 400f;
            int gap = cols > 3 ? 24 : 30;
            float totalW = cols * cw + (cols - 1) * gap;

            float startX = (Screen.width - totalW) / 2;
            float startY = Screen.height * (rows > 1 ? 0.14f : 0.22f);

            var cardName = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = true };
            var cardDesc = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.UpperCenter, wordWrap = true };
            var rarityS = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.UpperCenter };
            var kindS = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.UpperCenter };
            kindS.normal.textColor = new Color32(154, 164, 174, 255);
            cardDesc.normal.textColor = new Color32(241, 244, 245, 255);
            for (int i = 0; i < Vote.Offer.Count; i++)
            {
                var o = Vote.Offer[i];
                if (i == fi) continue;
                // Compacts the slot index past the skip card: with fi = 2, offer 3 draws in slot
                // 2. Votes still use the original index i.
                int di = fi >= 0 && i > fi ? i - 1 : i;
                int row = di / cols, col = di % cols;
                // In a two-row grid the last row is centred on its own width. With 7 cards it
                // holds 3: 3*300 + 2*24 = 948, so cx = (1920-948)/2 = 486 rather than 324.
                float cx = row == rows - 1 && rows > 1 ? (Screen.width - ((n - row * cols) * cw + (n - row * cols - 1) * gap)) / 2f : startX;
                Rect cr = new Rect(cx + col * (cw + gap), startY + row * (ch + 16), cw, ch);
                // Sold shop slots become greyed placeholders with no click area, ban button or
                // voter list.
                if (o.Id == "x_sold")
                {
                    Fill(cr, new Color(0.03f, 0.04f, 0.05f, 0.9f));
                    Frame(cr, new Color(0.3f, 0.3f, 0.3f), 2f);
                    var g = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                    g.normal.textColor = new Color(0.5f, 0.5f, 0.5f);
                    LG.Label(cr, "구매 완료", g);
                    continue;
                }
                // Your own pick gets a teal border, 4 px thick rather than 2.
                bool mine = Vote.MyChoice == i;
                Color bg = o.Plague ? PlagueColor : o.Curse ? CurseColor : RarityColor[(int)o.Rarity];
                Color accent = o.Plague ? AccentPlague : o.Curse ? AccentCurse : AccentBoon;
                Fill(cr, new Color(0.03f, 0.06f, 0.1f, 0.97f));
                Frame(cr, mine ? (Color)new Color32(105, 216, 205, 255) : accent, mine ? 4 : 2);
                string desc = o.Desc;
                // 상점 가격 표시 — 무료, 첫 칸 특가, 그 밖에는 가격
                if (Vote.Page == Phase.Shop && o.Id != "x_noshop")
                {
                    // Free when the price is 0. Slot 0 shows a deal price next to the list price
                    // from TalentShop.Price(o, -1) when any owned card has ShopDeal above 0. Any
                    // other slot shows the plain price.
                    string badge = Vote.ShopPrice(i, o) == 0 ? "\n\n무료"
                        : i == 0 && Plugin.Owned.Any(x => x.ShopDeal > 0) ? $"\n\n특가 {Vote.ShopPrice(i, o)} (정가 {TalentShop.Price(o, -1)})"
                        : $"\n\n가격 {Vote.ShopPrice(i, o)}";
                    desc = desc + badge;
                }
                // The bailout card also shows the plague held in Vote.BailPlague, so voters see
                // what accepting costs.
                if (o.Id == "x_bail" && Vote.BailPlague != null)
                    desc += "\n\n역병: " + Vote.BailPlague.Name + "\n" + Vote.BailPlague.Desc;
                string rt = o.Plague ? "역병" : o.Curse ? "저주" : o.Rarity.ToString();
                cardName.normal.textColor = bg; rarityS.normal.textColor = bg;
                // Fixed offsets down to 186 leave a description box of ch - 198 px: 122 px for a
                // 320 px card, 202 px for a 400 px card.
                LG.Label(new Rect(cr.x + 10, cr.y + 36, cw - 20, 60), o.Name, cardName);
                LG.Label(new Rect(cr.x, cr.y + 100, cw, 22), rt, rarityS);
                LG.Label(new Rect(cr.x, cr.y + 124, cw, 20), o.Kind, kindS);
                LG.Label(new Rect(cr.x, cr.y + 144, cw, 20), o.Category, kindS);
                Fill(new Rect(cr.x + 24, cr.y + 172, cw - 48, 1), accent * 0.6f);
                LG.Label(new Rect(cr.x + 18, cr.y + 186, cw - 36, ch - 198), desc, cardDesc);
                // 이 선택지를 고른 사람들 — 카드 안 하단에
                if (Vote.Voters.TryGetValue(i, out var voters))
                {
                    // Names stack upward from the bottom: the last voter sits at yMax-28 and each
                    // earlier one 22 px higher, so three voters take yMax-72, -50 and -28.
                    var vs = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    vs.normal.textColor = new Color(0.41f, 0.85f, 0.8f);
                    for (int v = 0; v < voters.Count; v++)
                        LG.Label(new Rect(cr.x + 10, cr.yMax - 28 - (voters.Count - 1 - v) * 22, cw - 20, 22), voters[v], vs);
                }
                // 호스트 금지 제안 — 이 카드를 금지할지 투표에 올린다
                if (Plugin.IsHost && Vote.CanBan(o))
                {
                    // Greyed while a reroll or ban proposal is open, so only one proposal runs at
                    // a time. The proposal carries the original offer index i.
                    GUI.enabled = !RerollVote.Open;
                    // Drawn before the full-card button below, so an enabled ban button takes the
                    // click first.
                    if (LG.Button(new Rect(cr.xMax - 64, cr.y + 6, 58, 24), "금지"))
                    { RerollVote.HostProposeBan(i); Sfx.Play(() => Sfx.Click); }
                    GUI.enabled = true;
                }
                // An invisible button covering the card. It exists only until this player presses
                // done, which freezes the choice.
                if (!Vote.MyDone && GUI.Button(new Rect(cr.x, cr.y, cr.width, cr.height), GUIContent.none, GUIStyle.none))
                {
                    Vote.MyChoice = i;          // 다른 카드를 바로 고르면 표가 옮겨간다
                    // Sent as a non-final vote; clicking another card moves it, and the final vote
                    // is sent by the done button.
                    Net.SendVote(i, false);
                    Sfx.Play(() => Sfx.Click);
                }
            }

            // 완료
            var done = new Rect(Screen.width / 2 - 120, startY + rows * ch + (rows - 1) * 16 + 30, 240, 48);
            // Done is enabled only after a choice is made and before it is confirmed.
            GUI.enabled = Vote.MyChoice >= 0 && !Vote.MyDone;
            var doneStyle = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold };
            // 제한 시간 — 넘기면 호스트가 급히 거둬 결과를 만든다
            float left = Mathf.Max(0, Vote.Deadline - Time.realtimeSinceStartup);
            if (left < 3600)
            {
                var cd = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                cd.normal.textColor = left <= 10 ? new Color(1f, 0.33f, 0.33f) : new Color(0.85f, 0.88f, 0.92f);
                LG.Label(new Rect(done.x, done.y - 34, done.width, 30), $"남은 시간 {Mathf.CeilToInt(left)}초", cd);
                // Only the host acts at zero, and an open reroll or ban proposal postpones the
                // timeout until it closes.
                if (Plugin.IsHost && left <= 0 && !RerollVote.Open) Vote.HostTimeout();
            }
            if (LG.Button(done, Vote.MyDone ? "투표 완료됨" : "투표 완료", doneStyle))
            {
                // Marking done here also locks the card buttons, the skip button and this button
                // on later passes.
                Vote.MyDone = true;
                Net.SendVote(Vote.MyChoice, true);
                Sfx.Play(() => Sfx.Confirm);
            }
            // 구매 안 함 — 살 게 없을 때 넘기는 자리.
            // 완료 버튼과 같은 줄 왼쪽에
            if (fi >= 0)
            {
                // Sits 20 px left of the done button and 6 px lower, matching the 36 px reroll
                // button on the right.
                var skipBtn = new Rect(done.x - 20 - 200, done.y + 6, 200, 36);
                bool mineSkip = Vote.MyChoice == fi;
                // Shows only a count of skip voters, not their names as the cards do.
                int skipN = Vote.Voters.TryGetValue(fi, out var sv) ? sv.Count : 0;
                // The selection frame is drawn 3 px outside the button so it doesn't cover the
                // label.
                if (mineSkip) Frame(new Rect(skipBtn.x - 3, skipBtn.y - 3, skipBtn.width + 6, skipBtn.height + 6), new Color32(105, 216, 205, 255), 3);
                GUI.enabled = !Vote.MyDone;
                string skipLabel = Loc.T("구매 안 함") + (skipN > 0 ? $" ({skipN})" : "");
                if (GUI.Button(skipBtn, skipLabel, new GUIStyle(GUI.skin.button) { fontSize = 18, fontStyle = FontStyle.Bold }))
                { Vote.MyChoice = fi; Net.SendVote(fi, false); Sfx.Play(() => Sfx.Click); }
                GUI.enabled = true;
            }
            GUI.enabled = true;

            // 호스트 전용 리롤 — 구제 요청과 상점은 리롤하지 않는다.
            if (Plugin.IsHost && Vote.Page != Phase.Bailout && Vote.Page != Phase.Shop)
            {
                GUI.enabled = Plugin.Rerolls > 0;
                GUI.enabled = Plugin.Rerolls > 0 && !RerollVote.Open;
                // Enabled only with rerolls left and no proposal open. It starts a public vote
                // through RerollVote and doesn't reroll directly.
                if (LG.Button(new Rect(done.xMax + 20, done.y + 6, 160, 36), $"리롤 제안 ({Plugin.Rerolls})", doneStyle))
                {
                    RerollVote.HostPropose();
                    Sfx.Play(() => Sfx.Click);
                }
                GUI.enabled = true;
            }
            else if (Vote.Page != Phase.Bailout && Vote.Page != Phase.Shop) LG.Label(new Rect(done.xMax + 20, done.y + 12, 200, 30), $"리롤 {Plugin.Rerolls} (호스트)", rarityS);
            // 재능·저주 선택 화면에서만 남은 금지 횟수를 보여준다
            if (Vote.Page == Phase.Boon || Vote.Page == Phase.Curse)
                LG.Label(new Rect(done.xMax + 190, done.y + 12, 200, 30), $"금지 {Ban.Left}회 (호스트)", rarityS);

            // 리롤·금지 제안 공개 투표 — 중앙 패널
            if (RerollVote.Open)
            {
                // The proposal panel sits below the done button; names are listed under it one per
                // 20 px line.
                var box = new Rect(Screen.width / 2 - 200, done.yMax + 44, 400, 60);
                Fill(box, new Color(0.06f, 0.09f, 0.13f, 0.97f));
                Frame(box, new Color32(255, 209, 102, 255), 2);
                // Names is either a '|'-separated voter list for a reroll, or "#ban<index>|names"
                // for a ban. For "#ban2|A|B": bp = 5, "2" parses to index 2, ns becomes "A|B", and
                // the target is Offer[2]'s name. An index outside the offer falls back to the
                // generic ban wording.
                string ns = RerollVote.Names ?? "";
                string tgt = "리롤";
                if (ns.StartsWith("#ban"))
                {
                    int bp = ns.IndexOf('|');
                    int.TryParse(bp > 4 ? ns.Substring(4, bp - 4) : ns.Substring(4), out int bi);
                    ns = bp >= 0 ? ns.Substring(bp + 1) : "";
                    tgt = bi >= 0 && bi < Vote.Offer.Count ? "'" + Loc.T(Vote.Offer[bi].Name) + "' 금지" : "금지";
                }
                LG.Label(new Rect(box.x, box.y + 4, box.width, 20), $"호스트가 {tgt}를 제안했습니다 — 찬성 {RerollVote.Yes} / 반대 {RerollVote.No} / {RerollVote.Total}", rarityS);
                if (!string.IsNullOrEmpty(ns))
                {
                    var ns2 = new GUIStyle(rarityS) { alignment = TextAnchor.MiddleCenter };
                    string[] parts = ns.Split('|');
                    for (int i = 0; i < parts.Length; i++)
                        LG.Label(new Rect(box.x, box.yMax + 4 + i * 20, box.width, 20), parts[i], ns2);
                }
                // MyVoted locks both ballot buttons after one press, so each player sends a single
                // ballot from this screen.
                GUI.enabled = !RerollVote.MyVoted;
                if (LG.Button(new Rect(box.x + 60, box.y + 26, 120, 28), "찬성"))
                { RerollVote.MyVoted = true; Net.SendRrBallot(true); Sfx.Play(() => Sfx.Confirm); }
                if (LG.Button(new Rect(box.x + 220, box.y + 26, 120, 28), "반대"))
                { RerollVote.MyVoted = true; Net.SendRrBallot(false); Sfx.Play(() => Sfx.Click); }
                GUI.enabled = true;
            }

            // Shows confirmed voters against the total, plus the tie rule that the host's vote
            // decides.
            LG.Label(new Rect(0, done.yMax + 10, Screen.width, 30), $"완료 {Vote.Done} / {Vote.Total}  ·  동수면 호스트 표로 결정", rarityS);
        }

        // 재능/저주 모음 토글 — 게임 메뉴가 열렸을 때만
        // 정보 창을 (효과 합계 / 재능 / 저주) 세 구역으로
        private static void DrawCodex()
        {
            // The codex exists only while the local player's pause menu is open.
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null || p.quickMenuManager == null || !p.quickMenuManager.isMenuOpen)
            {
                // On close, the menu buttons are unblocked only if the codex had been open.
                if (codexOpen) BlockMenu(p?.quickMenuManager, false);
                codexOpen = false; return;
            }

            // 안에서 쓰는 화면(설정·게임 종료 확인 창)이 나오면 목록을 닫는다
            var qm = p.quickMenuManager;
            // Settings, leave-confirmation or a hidden main button panel mean another menu screen
            // is up, so the list closes.
            if ((qm.settingsPanel != null && qm.settingsPanel.activeInHierarchy) ||
                (qm.leaveGameConfirmPanel != null && qm.leaveGameConfirmPanel.activeInHierarchy) ||
                (qm.mainButtonsPanel != null && !qm.mainButtonsPanel.activeInHierarchy)) { codexOpen = false; return; }

            var hintS = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold };
            // A toggle in the bottom-left corner. It keeps its state until the menu closes.
            if (LG.Button(new Rect(30, Screen.height - 84, 270, 54), codexOpen ? "목록 닫기" : "재능 · 저주 목록", hintS))
            { codexOpen = !codexOpen; Sfx.Play(() => Sfx.Open); }

            // Called every pass so the pause menu's buttons stay inert exactly while the codex
            // covers them.
            BlockMenu(qm, codexOpen);
            if (!codexOpen) return;

            Rect panel = new Rect(60, 40, Screen.width - 120, Screen.height - 140);
            Fill(panel, new Color32(8, 13, 19, 240));

            var head = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold };
            var nameS = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, wordWrap = true };
            var kindS = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
            kindS.normal.textColor = new Color(0.6f, 0.6f, 0.6f);
            var descS = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
            descS.normal.textColor = new Color(0.9f, 0.9f, 0.9f);

            // 오른쪽 합계
            float rcw = 360;
            // A 360 px totals column against the panel's right edge; the card columns fill the
            // space to its left.
            float rcx = panel.xMax - rcw - 20, ry = panel.y + 20;
            head.normal.textColor = new Color(0.41f, 0.85f, 0.8f);
            LG.Label(new Rect(rcx, ry, rcw, 34), "효과 합산", head); ry += 44;
            var tot = new GUIStyle(GUI.skin.label) { fontSize = 17 };
            bool any = false;
            foreach (var (label, get, pct, want) in Totals)
            {
                // Summed over all owned cards, so duplicates add: two cards at Speed 0.1 give
                // +20%. Totals within 0.0001 of zero are skipped.
                float v = Plugin.Owned.Sum(get);
                if (Mathf.Abs(v) < 0.0001f) continue;
                any = true;
                // Percent rows show v*100 rounded (-0.15 becomes "-15%"); other rows show whole
                // numbers (2 becomes "+2").
                string txt = pct ? $"{(v > 0 ? "+" : "")}{Mathf.RoundToInt(v * 100)}%" : $"{(v > 0 ? "+" : "")}{v:0}";
                // Green when the sign matches the favoured sign: DamageTaken -0.2 with want -1
                // gives 0.2 > 0, green; a positive EnemyHp with want -1 is red.
                tot.normal.textColor = v * want > 0 ? new Color(0.45f, 0.9f, 0.45f) : new Color(1f, 0.45f, 0.45f);
                LG.Label(new Rect(rcx, ry, rcw - 110, 26), label, tot);
                LG.Label(new Rect(rcx + rcw - 110, ry, 110, 26), txt, tot);
                ry += 28;
            }
            tot.normal.textColor = Color.white;
            LG.Label(new Rect(rcx, ry, rcw, 26), $"리롤 {Plugin.Rerolls}회 남음", tot); ry += 28;
            if (!any) LG.Label(new Rect(rcx, ry, rcw, 26), "아직 수치 효과 없음", kindS);

            // 남은 금지 횟수와 금지된 계열
            ry += 34;
            tot.normal.textColor = Color.white;
            LG.Label(new Rect(rcx, ry, rcw, 26), $"금지 {Ban.Left}회 남음 (사용 {Ban.Used})", tot); ry += 28;
            // Lists at most 12 banned families. Each label comes from the first card in Plugin.All
            // of that family with a trailing Ⅰ–Ⅴ tier stripped, or the raw family key if none
            // matches.
            foreach (var f in Ban.Banned.Take(12))
            {
                var bc = Plugin.All.FirstOrDefault(c => Plugin.Fam(c) == f);
                kindS.normal.textColor = new Color(0.75f, 0.55f, 0.55f);
                LG.Label(new Rect(rcx + 10, ry, rcw - 10, 22), "✕ " + Loc.T(bc != null ? Regex.Replace(bc.Name, @"\s*[ⅠⅡⅢⅣⅤ]$", "") : f), kindS); ry += 22;
            }
            kindS.normal.textColor = new Color(0.6f, 0.6f, 0.6f);

            // 왼쪽은 재능·저주 두 열
            Rect col = new Rect(panel.x + 20, panel.y + 20, rcx - panel.x - 40, panel.height - 40);
            // Groups by exact Id, unlike DrawOwned's family grouping, so each tier gets its own
            // row with its copy count.
            var all = Plugin.Owned.GroupBy(c => c.Id).Select(g => (card: g.First(), n: g.Count())).ToList();
            var boons = all.Where(g => !g.card.Curse).ToList();
            // false sorts before true, so plain curses come before plagues.
            var curses = all.Where(g => g.card.Curse).OrderBy(g => g.card.Plague).ToList();
            var lists = new[] { boons, curses };
            float cw2 = (col.width - 20) / 2f;
            const float rowH = 96f;
            for (int side = 0; side < 2; side++)
            {
                float x = col.x + side * (cw2 + 20);
                head.normal.textColor = side == 0 ? new Color(1f, 0.85f, 0.4f) : CurseColor;
                LG.Label(new Rect(x, col.y, cw2, 34), side == 0 ? $"재능 ({boons.Sum(g => g.n)})" : $"저주 · 역병 ({curses.Sum(g => g.n)})", head);
                Rect view = new Rect(x, col.y + 44, cw2, col.height - 44);
                // Content height is rows × 96 + 10, never less than the view: 10 rows give 970 px.
                float vw = cw2 - 22, total = Mathf.Max(view.height, lists[side].Count * rowH + 10);
                var ev = Event.current;
                // The wheel is handled by hand at 40 px per delta, clamped to 0..total - view
                // height. The event is consumed so the other column does not also scroll.
                if (ev.type == EventType.ScrollWheel && view.Contains(ev.mousePosition))
                { colScroll[side].y = Mathf.Clamp(colScroll[side].y + ev.delta.y * 40f, 0, Mathf.Max(0f, total - view.height)); ev.Use(); }
                // The vertical bar is always shown; the inner width vw leaves it 22 px.
                colScroll[side] = GUI.BeginScrollView(view, colScroll[side], new Rect(0, 0, vw, total), false, true);
                float y = 0;
                if (lists[side].Count == 0) LG.Label(new Rect(0, y, vw, 24), "없음", kindS);
                foreach (var g in lists[side])
                {
                    Fill(new Rect(0, y, vw, rowH - 8), new Color32(20, 28, 38, 255));
                    nameS.normal.textColor = g.card.Plague ? PlagueColor : g.card.Curse ? CurseColor : RarityColor[(int)g.card.Rarity];
                    LG.Label(new Rect(10, y + 4, vw - 20, 26), Loc.T(g.card.Name) + (g.n > 1 ? $"  x{g.n}" : ""), nameS);
                    LG.Label(new Rect(10, y + 30, vw - 20, 20), $"{Loc.T(g.card.Plague ? "역병" : g.card.Curse ? "저주" : g.card.Rarity.ToString())}   {Loc.T(g.card.Kind)}   {Loc.T(g.card.Category)}", kindS);
                    LG.Label(new Rect(10, y + 50, vw - 20, 40), Loc.T(g.card.Desc).Replace("\n", "  "), descS);
                    y += rowH;
                }
                GUI.EndScrollView();
            }

        }

        // 정보 창이 열린 동안 게임 메뉴 패널을 막는다(버튼 클릭·레이캐스트).
        private static void BlockMenu(QuickMenuManager qm, bool block)
        {
            // No-op without a menu panel, which is also how a null player from DrawCodex is
            // handled.
            if (qm == null || qm.mainButtonsPanel == null) return;
            // The cached group is reused unless the panel object has changed. A CanvasGroup is
            // added when the panel has none.
            if (blockGroup == null || blockGroup.gameObject != qm.mainButtonsPanel)
                blockGroup = qm.mainButtonsPanel.GetComponent<CanvasGroup>() ?? qm.mainButtonsPanel.AddComponent<CanvasGroup>();
            // Turning off both interactable and raycast blocking stops clicks reaching the menu
            // buttons under the codex.
            blockGroup.interactable = !block;
            blockGroup.blocksRaycasts = !block;
        }

        /// <summary>
        /// Expanded state of the owned-card strip, toggled by the CardList input action.
        /// </summary>
        private static bool listOpen;
        /// <summary>
        /// OnGUI runs several times per frame, so the frame number stops one key press from
        /// toggling twice.
        /// </summary>
        private static int toggleFrame = -1;
        /// <summary>
        /// One scroll position per codex column, kept between passes.
        /// </summary>
        private static Vector2[] colScroll = new Vector2[2];  // [0]=재능, [1]=저주

        // 보유한 재능·저주 목록 — 같은 계열은 한 줄로 합치고, 개수는 이름 옆에 붙인다.
        private static void DrawOwned()
        {
            // Nothing is drawn, and the toggle key is ignored, until at least one card is owned.
            if (Plugin.Owned.Count == 0) return;
            var lp = GameNetworkManager.Instance?.localPlayerController;
            var toggleAction = ActiveKeys.I?.CardList;
            if (toggleAction != null && Time.frameCount != toggleFrame && toggleAction.WasPressedThisFrame())
            {
                toggleFrame = Time.frameCount;
                // The toggle is ignored while chatting, in a terminal menu (which includes the
                // vote screen, since Update sets that flag) or in the pause menu. Frame 0 is
                // skipped.
                if (toggleFrame > 0 && lp != null && !lp.isTypingChat && !lp.inTerminalMenu && (lp.quickMenuManager == null || !lp.quickMenuManager.isMenuOpen)) listOpen = !listOpen;
            }
            // Drawing happens only on the repaint pass, while the key check above runs on every
            // pass.
            if (Event.current.type != EventType.Repaint) return;

            var boldStyle = new GUIStyle(GUI.skin.label) { fontSize = 12 };
            string keyName = "J";
            // The label comes from the first binding without the device, so "<Keyboard>/j" reads
            // "J". Any failure keeps the default.
            try { if (toggleAction != null && toggleAction.bindings.Count > 0) keyName = InputControlPath.ToHumanReadableString(toggleAction.bindings[0].effectivePath, InputControlPath.HumanReadableStringOptions.OmitDevice); } catch { }
            int idx = 0;
            // idx records each card's position in Owned. A family row shows its highest-rarity
            // card. The count is 1 when that card has Requires or the family holds several Ids,
            // otherwise the copy count. first is the family's latest position: owned [A Ⅰ, B, A Ⅱ]
            // gives B (first 1) then A Ⅱ (first 2).
            var rows = Plugin.Owned.Select(c => (c, idx++)).GroupBy(t => Plugin.Fam(t.c))
                .Select(g => { var head = g.OrderByDescending(t => t.c.Rarity).First().c; bool stack = head.Requires != null || g.Select(t => t.c.Id).Distinct().Count() > 1; return (head, n: stack ? 1 : g.Count(), first: g.Max(t => t.Item2)); }).ToList();
            var boons = rows.Where(l => !l.head.Curse).OrderBy(l => l.first).ToList();
            // Plain curses come before plagues, each group in acquisition order.
            var curses = rows.Where(l => l.head.Curse).OrderBy(l => l.head.Plague).ThenBy(l => l.first).ToList();
            // 시설 안에서는 접힌 상태면 요약 한 줄만 보여준다
            if (lp != null && !lp.isPlayerDead && lp.isInsideFactory && !listOpen)
            {
                // Inside the facility a collapsed strip becomes one line of family counts, which
                // are not card counts.
                boldStyle.normal.textColor = new Color(0.8f, 0.8f, 0.8f, 0.8f);
                LG.Label(new Rect(10, Screen.height - 32, 420, 16), string.Format(Loc.T("재능 {0} · 저주 {1} ({2} 펼치기)"), boons.Count, curses.Count, keyName), boldStyle);
                return;
            }
            // Collapsed shows 8 rows; expanded shows at least 8, or 60% of the screen in 16 px
            // rows (40 at 1080 px).
            int shown = listOpen ? Mathf.Max(8, (int)(Screen.height * 0.6f / 16)) : 8;
            foreach (var col3 in new[] { boons, curses })
            {
                // Rows are in ascending order, so Skip drops the oldest and keeps the newest; the
                // header counts the hidden ones.
                int extra = Mathf.Max(0, col3.Count - shown);
                var view = col3.Skip(extra).ToList();
                // Boons at x 10 and curses at x 230, each 215 px wide.
                float x = col3 == boons ? 10 : 230;
                // Built upward so the last row ends 16 px above the screen bottom, with one extra
                // line for the overflow header.
                float y = Screen.height - 16 - (view.Count + (extra > 0 ? 1 : 0)) * 16;
                if (extra > 0) { boldStyle.normal.textColor = new Color(0.75f, 0.75f, 0.75f, 0.85f); LG.Label(new Rect(x, y, 215, 16), string.Format(Loc.T("외 {0}개 ({1} 펼치기)"), extra, keyName), boldStyle); y += 16; }
                foreach (var (c, n, _) in view)
                {
                    boldStyle.normal.textColor = c.Plague ? PlagueColor : c.Curse ? CurseColor : RarityColor[(int)c.Rarity];
                    LG.Label(new Rect(x, y, 215, 16), $"{Loc.T(c.Name)}{(n > 1 ? $" x{n}" : "")}", boldStyle); y += 16;
                }
            }
        }
    }
}
