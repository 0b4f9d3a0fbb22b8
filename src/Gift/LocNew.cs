/*
 * Feeds Korean-to-English pairs into the shared Loc registry and keeps no state of its own beyond
 * two static arrays. T holds exact text pairs and P holds templates whose Korean side contains
 * placeholders. Apply is the single entry point. It walks T row by row through Loc.Add, then walks
 * P through Loc.AddPattern. None of these entries reach Loc until Apply is called. Adding or
 * changing a translation only means editing a row, since Apply reads both arrays by their current
 * length.
 */

namespace RENLELIO.Gift;

/// <summary>
/// A static class cannot be instantiated, and Apply is its only public member, so callers interact
/// with it solely by invoking LocNew.Apply(). The arrays are private, so other code can reach these
/// translations only through Loc once they are registered.
/// </summary>
public static class LocNew
{
	/// <summary>
	/// Each row is one pair: column 0 is the Korean text used as the key, and column 1 is its
	/// English text. The rectangular initializer forces every row to hold exactly two strings, so a
	/// row with one or three strings fails to compile instead of shifting later pairs. Most entries
	/// come in name-then-description order, but Apply does not depend on that, because every row is
	/// handled alone. A few rows, such as the talent and curse summary line, keep {0}, {1} and {2}
	/// in both columns. They are registered as plain keys, so the key is the template text itself,
	/// and the English side must carry the same placeholders for whatever fills them to still have
	/// a slot. readonly only stops the field from being reassigned; its elements can still be
	/// changed, and Apply always reads whatever the array holds when it runs.
	/// </summary>
	private static readonly string[,] T = new string[,]
	{
		// 약점
		{ "광란의 제식",            "Frenzied Drill" },
		{ "호두까기 인형이 아무 때나 샷건을 발사", "Nutcrackers fire their shotgun at random" },
		{ "죽음에서 피어난 광란",   "Frenzy Born of Death" },
		{ "호두까기 인형이 죽을 피해를 받으면 20% 확률로 버티고 광란에 빠짐", "Nutcrackers have a 20% chance to survive a lethal hit and go berserk" },
		{ "매복 본능",              "Ambush Instinct" },
		{ "올가미 벼룩이 더 멀리서 천장에서 떨어짐", "Snare Fleas drop from the ceiling from farther away" },
		{ "기생 번식",              "Parasitic Brood" },
		{ "올가미 벼룩이 머리에 붙어 있는 동안 새 올가미 벼룩이 생겨남", "New Snare Fleas appear while one is on someone's head" },
		{ "점성 거미줄",            "Sticky Webs" },
		{ "거미줄에 걸리면 훨씬 느려짐", "Webs slow you much more" },
		{ "산란의 악몽",            "Spawning Nightmare" },
		{ "벙커 거미가 죽으면 거미 2마리가 나타남", "A dying Bunker Spider releases 2 more spiders" },
		{ "탐욕의 눈",              "Greedy Eyes" },
		{ "물건을 들고 다가가면 비축 벌레가 바로 화냄", "Hoarding Bugs get angry if you approach holding anything" },
		{ "적대적 군집",            "Hostile Swarm" },
		{ "비축 벌레가 한 번 화나면 모든 비축 벌레가 분노를 가라앉히지 않음", "Once a Hoarding Bug gets angry, every Hoarding Bug stays angry" },
		{ "뒤돌아보지 마",          "Don't Look Back" },
		{ "브래컨이 쳐다봐도 물러나지 않음", "The Bracken doesn't back off when seen" },
		{ "시선의 파괴자",          "Gaze Breaker" },
		{ "브래컨을 2초 넘게 쳐다보면 정면으로 돌진", "Staring at the Bracken for over 2s makes it charge" },
		{ "벽면 도약",              "Wall Bounce" },
		{ "썸퍼가 벽에 부딪혀도 금방 다시 달림", "Thumpers recover quickly after hitting walls" },
		{ "분쇄 기관",              "Crusher Engine" },
		{ "썸퍼가 벽에 부딪혀도 전혀 느려지지 않음", "Thumpers don't slow down when hitting walls" },
		{ "끈적이는 추격자",        "Sticky Stalker" },
		{ "하이그로디어가 가장 가까운 직원을 향해 기어옴", "Hygroderes creep toward the nearest employee" },
		{ "점액 분열",              "Slime Split" },
		{ "하이그로디어가 맞을 때 50% 확률로 분열", "Hygroderes have a 50% chance to split when hit" },
		{ "불길한 기척",            "Ominous Presence" },
		{ "유령 소녀가 다른 직원에게도 가끔 보임", "Others sometimes see the Ghost Girl too" },
		{ "죽음의 초대",            "Death's Invitation" },
		{ "유령 소녀의 표적이 죽으면 다른 생존자를 노림", "When the Ghost Girl's target dies, she picks another survivor" },
		{ "겁쟁이의 반격",          "Coward's Counter" },
		{ "포자 도마뱀이 가까이 오면 도망 대신 위협", "Spore Lizards threaten instead of fleeing up close" },
		{ "포자 구름",              "Spore Cloud" },
		{ "포자 도마뱀 주변이 항상 포자 구름으로 가득함", "Spore Lizards are always surrounded by spores" },
		{ "잔상",                   "Afterimage" },
		{ "코일헤드가 쳐다본 뒤에도 잠깐 더 미끄러져 옴", "Coil-Heads slide a little further after being seen" },
		{ "시선 마비",              "Gaze Paralysis" },
		{ "코일헤드를 2초 넘게 쳐다보면 1초간 눈이 감기고 그사이 움직임", "Staring at a Coil-Head for over 2s makes you blink for 1s while it moves" },
		{ "조급한 태엽",            "Impatient Crank" },
		{ "광대의 태엽 감는 시간이 절반", "Jesters wind up in half the time" },
		{ "끝없는 앙코르",          "Endless Encore" },
		{ "튀어나온 광대가 상자로 돌아가지 않음", "Popped Jesters never go back in the box" },
		{ "완벽한 위장",            "Perfect Disguise" },
		{ "가면 쓴 사람의 가면이 보이지 않음", "The Masked's mask is invisible" },
		{ "가면의 전염",            "Mask Contagion" },
		{ "가면 쓴 사람에게 죽은 자리에 가면 쓴 사람이 하나 더 나타남", "Another Masked appears where the Masked killed someone" },
		{ "강화된 칼날",            "Sharpened Blade" },
		{ "집사의 공격력 2배",      "Butler damage x2" },
		{ "말벌 군단",              "Hornet Legion" },
		{ "집사가 죽을 때 위장 말벌 3배", "Dying Butlers release 3x Mask Hornets" },
		{ "조숙한 성장",            "Early Growth" },
		{ "맨이터가 5초 넘게 울면 바로 성체가 됨", "A Maneater that cries for over 5s becomes an adult" },
		{ "포식의 악순환",          "Cycle of Feeding" },
		{ "성체 맨이터가 직원을 죽이면 맨이터가 하나 더 나타남", "When an adult Maneater kills, another Maneater appears" },
		{ "엇박자 행진",            "Offbeat March" },
		{ "이발사의 걸음 박자가 불규칙해짐", "The Barber's beat becomes irregular" },
		{ "거대 가위질",            "Giant Snip" },
		{ "이발사의 가위 범위 2배", "Barber scissor reach x2" },
		{ "예민한 고막",            "Keen Ears" },
		{ "눈 없는 개가 소리를 1.5배 멀리서 들음", "Eyeless Dogs hear 1.5x farther" },
		{ "눈 뜬 개",               "Eyes Open" },
		{ "눈 없는 개에게 시야가 생김", "Eyeless Dogs can see" },
		{ "매의 눈",                "Hawk Eye" },
		{ "숲지기가 직원을 2배 빨리 알아챔", "Forest Keepers notice you twice as fast" },
		{ "대지 울림",              "Earth Tremor" },
		{ "숲지기가 달릴 때 근처 직원이 양손 물건을 떨어뜨림", "Running Forest Keepers make nearby employees drop two-handed items" },
		{ "전조 은폐",              "Hidden Omen" },
		{ "육지 레비아탄이 더 일찍 솟구쳐 경고가 짧음", "Earth Leviathans emerge sooner with less warning" },
		{ "연속 포식",              "Chain Feeding" },
		{ "육지 레비아탄이 솟구칠 때 다른 레비아탄이 나타남", "Another Leviathan appears when one emerges" },
		{ "겁 없는 무리",           "Fearless Flock" },
		{ "개코 매가 인원 수와 상관없이 겁먹지 않음", "Baboon Hawks aren't scared no matter how many of you there are" },
		{ "무리 사냥",              "Pack Hunt" },
		{ "개코 매 하나가 덤비면 주변 개코 매가 전부 몰려옴", "When one Baboon Hawk attacks, nearby ones join in" },
		{ "열화상 조준",            "Thermal Sight" },
		{ "올드 버드의 시야 1.5배, 미사일 간격 -30%", "Old Bird vision x1.5, missile interval -30%" },
		{ "종말의 포격",            "Doomsday Barrage" },
		{ "올드 버드의 미사일이 터질 때 주변에 추가 폭발", "Old Bird missiles cause extra explosions nearby" },
		{ "신속한 납치",            "Swift Abduction" },
		{ "납치범 여우가 더 세게 끌고, 혀가 2배 단단함", "Kidnapper Foxes pull harder and their tongue is twice as tough" },
		{ "정글에 오신 것을 환영합니다", "Welcome to the Jungle" },
		{ "납치범 여우가 덤불 속에 숨으면 보이지 않음", "Kidnapper Foxes are invisible while hiding in weeds" },
		{ "하늘의 납치범",          "Sky Snatcher" },
		{ "튤립 뱀이 더 멀리, 더 빨리 날아들어 달라붙음", "Tulip Snakes leap farther and faster" },
		{ "하늘의 군집",            "Sky Swarm" },
		{ "튤립 뱀 하나가 달라붙으면 주변 튤립 뱀이 전부 몰려옴", "When one Tulip Snake latches on, nearby ones swarm in" },
		{ "과전압",                 "Overvoltage" },
		{ "회로 벌이 더 오래 쫓아오고 더 자주 감전시킴", "Circuit Bees chase longer and zap more often" },
		{ "전자기 펄스",            "EMP" },
		{ "회로 벌이 쫓아오는 동안 근처 장비 배터리가 빠르게 방전", "Batteries near chasing Circuit Bees drain fast" },

		// 보상
		{ "함선에 삽 1~3개 지급",   "1-3 Shovels delivered" },
		{ "함선에 정지 표지판 1~3개 지급", "1-3 Stop Signs delivered" },
		{ "역병의 대가",            "Plague's Price" },
		{ "지난번에 고른 역병 덕분에 이번 저주 선택은 건너뜁니다", "The plague you took last time skips this curse page" },
		{ "잠수부 폐활량",          "Diver's Lungs" },
		{ "물속에서 숨이 2배 오래 감", "Hold your breath twice as long underwater" },
		{ "증기 밸브 숙련",         "Valve Expert" },
		{ "터진 증기 밸브를 3배 빨리 잠금", "Close burst steam valves 3x faster" },
		{ "신속 배송",              "Express Delivery" },
		{ "드랍쉽 도착 대기 -70%",  "Dropship wait -70%" },
		{ "광각 스캐너",            "Wide Scanner" },
		{ "스캔 사거리 +35%",       "Scan range +35%" },
		{ "유해 회수 보상",         "Recovery Bonus" },
		{ "회수하지 못한 시체가 있어도 벌금 없음", "No fine for unrecovered bodies" },
		{ "비상 식량",              "Emergency Rations" },
		{ "함선에 들어오면 체력 15 회복", "Heal 15 when entering the ship" },

		// 가호
		{ "텔레포터 정비",          "Teleporter Tune-up" },
		{ "텔레포터 재사용 대기 3초", "Teleporter cooldown 3s" },
		{ "함선 유압문 강화",       "Reinforced Ship Door" },
		{ "함선 문이 2배 오래 버팀", "Ship door holds twice as long" },
		{ "비상 전원",              "Emergency Power" },
		{ "동력 장치를 뽑아도 10초간 정전되지 않음", "Power stays on 10s after the apparatus is pulled" },

		// IV 저주들
		{ "10초 뒤 정전됩니다",     "Power goes out in 10 seconds" },
		{ "블랙리스트",             "Blacklist" },
		{ "금지 +1",                "Bans +1" },
		{ "금지 +2",                "Bans +2" },
		{ "금지 +3",                "Bans +3" },
		{ "분기별 숙청",            "Quarterly Purge" },
		{ "할당량 갱신마다 금지 +1", "Bans +1 every new quota" },
		{ "분기별 재검토",          "Quarterly Review" },
		{ "할당량 갱신마다 리롤 +1", "Rerolls +1 every new quota" },

		// 고장 나지 않는 보상들
		{ "정지 비콘",              "Stasis Beacon" },
		{ "터미널에 stasis: 하루 1회 몬스터·함정 20초 정지", "Terminal 'stasis': freeze monsters and traps for 20s" },
		{ "시간 정지",              "Time Stop" },
		{ "액티브: 3초간 플레이어 외 모든 것이 멈춤", "Active: everything but players stops for 3s" },

		// 고장 나지 않는 저주들
		{ "고장 난 유압문",         "Faulty Ship Door" },
		{ "함선 문이 절반만 버팀",  "Ship door holds only half as long" },
		{ "배터리 누전",            "Battery Leak" },
		{ "꺼둔 장비도 배터리가 닳음", "Batteries drain even when off" },
		{ "고장 난 나침반",         "Broken Compass" },
		{ "출입구를 지나면 바라보는 방향이 무작위로 바뀜", "Your facing is randomized when passing an entrance" },

		// 보상
		{ "기름칠된 경첩",          "Oiled Hinges" },
		{ "문 여닫는 소리가 몬스터에게 들리지 않음", "Monsters can't hear doors you open or close" },
		{ "무소음 밑창",            "Silent Soles" },
		{ "발소리가 들리는 범위 -60%", "Footstep noise range -60%" },
		{ "빠른 손",                "Quick Hands" },
		{ "물건을 즉시 주움",       "Pick items up instantly" },
		{ "늪 탈출",                "Swamp Escape" },
		{ "늪에 절반 속도로 빠짐",  "Sink into quicksand at half speed" },
		{ "방독 필터",              "Gas Filter" },
		{ "어지러움 면역",          "Immune to dizziness" },
		{ "비상 열쇠고리",          "Spare Keyring" },
		{ "착륙마다 드랍쉽으로 열쇠 1개 배송", "A key arrives by dropship each landing" },
		{ "절연 장갑",              "Insulated Gloves" },
		{ "번개가 금속에 떨어지기까지 +3초", "+3s before lightning strikes metal" },
		{ "단단한 두개골",          "Thick Skull" },
		{ "올가미 벼룩이 붙으면 2초 뒤 떼어냄", "Shake off a Snare Flea after 2s" },
		{ "고철 감별사",            "Appraiser" },
		{ "바라보는 고철의 가치 표시", "Shows the value of scrap you look at" },

		// 저주들 (IV)
		{ "녹슨 경첩",              "Rusty Hinges" },
		{ "문 여닫는 소리가 2배 멀리 퍼짐", "Door noise carries twice as far" },
		{ "무거운 발걸음",          "Heavy Steps" },
		{ "발소리가 2배 멀리 퍼짐", "Footstep noise carries twice as far" },
		{ "시야 협착",              "Tunnel Vision" },
		{ "헬멧 가장자리가 가려짐", "Helmet edges are blacked out" },
		{ "피의 냄새",              "Scent of Blood" },
		{ "체력 50 이하면 기침해서 위치가 드러남", "Below 50 HP you cough and give away your position" },
		{ "환청",                   "Hallucinations" },
		{ "시설 안에서 가짜 발소리가 들림", "Fake footsteps inside the facility" },
		{ "산탄 불발",              "Misfire" },
		{ "산탄총이 25% 확률로 불발", "Shotgun misfires 25% of the time" },
		{ "연료 누출",              "Fuel Leak" },
		{ "오후 9시에 함선이 떠남", "The ship leaves at 9 PM" },
		{ "공포 전염",              "Contagious Fear" },
		{ "누가 죽으면 5초간 공포에 질려 달릴 수 없음", "When someone dies, nobody can sprint for 5s" },
		{ "수전증",                 "Shaky Hands" },
		{ "양손 고철을 가끔 떨어뜨림", "Sometimes drop two-handed scrap" },
		{ "도난 경보 고철",         "Alarmed Scrap" },
		{ "고철 4개 중 1개는 집는 순간 경보가 울림", "1 in 4 scrap sets off an alarm when picked up" },
		{ "도난 경보",              "Theft Alarm" },
		{ "이 고철에서 경보가 울립니다!", "This scrap is sounding an alarm!" },

		// 고장 나지 않는 보상들 II
		{ "강화 손목",              "Strong Wrists" },
		{ "양손 고철을 들고 달릴 때 스태미나 소모 절반", "Half stamina drain sprinting with two-handed scrap" },
		{ "백스텝",                 "Backstep" },
		{ "뒤로 걸을 때 이동 속도 +25%", "+25% speed walking backwards" },
		{ "함선 경보음",            "Ship Siren" },
		{ "함선 15m 안에 몬스터가 오면 경보", "Alert when a monster comes within 15m of the ship" },
		{ "함선 경보",              "Ship Alert" },
		{ "함선 근처에 몬스터가 있습니다!", "A monster is near the ship!" },
		{ "확장 벨트",              "Utility Belt" },
		{ "손전등·무전기는 무게가 없음", "Flashlights and walkie-talkies weigh nothing" },
		{ "양손의 자유",            "Free Hands" },
		{ "양손 고철을 든 채 문을 여닫을 수 있음", "Open doors while carrying two-handed scrap" },
		{ "자물쇠공",               "Locksmith" },
		{ "잠긴 문을 보고 E를 4초 누르면 열림", "Hold E on a locked door for 4s to open it" },
		{ "충격 흡수 패드",         "Shock Pads" },
		{ "지뢰가 1.5초 늦게 터짐", "Landmines explode 1.5s later" },
		{ "미끼 소음",              "Decoy Noise" },
		{ "내려놓은 물건이 3초간 소리를 내 몬스터를 끌어감", "Dropped items make noise for 3s and lure monsters" },
		{ "생체 신호",              "Vital Signs" },
		{ "동료 머리 위에 체력 표시", "Shows teammates' health above their heads" },
		{ "동료애",                 "Camaraderie" },
		{ "8m 안에 동료가 있으면 스태미나 회복 +30%", "+30% stamina regen with a teammate within 8m" },
		{ "전술적 후퇴",            "Tactical Retreat" },
		{ "몬스터에게 쫓기는 동안 이동 속도 +15%", "+15% speed while chased" },
		{ "응급 처치",              "First Aid" },
		{ "중상일 때 체력이 30까지 천천히 회복", "Slowly heal up to 30 while critically injured" },
		{ "정밀 조준",              "Steady Aim" },
		{ "산탄총에 맞은 아군 피해 절반", "Half friendly shotgun damage" },
		{ "몬스터 도감",            "Bestiary" },
		{ "스캔한 적 있는 몬스터는 12m 안에서 벽 너머로 표시", "Scanned monster types show through walls within 12m" },
		{ "스텔스",                 "Stealth" },
		{ "웅크리고 3초 가만히 있으면 몬스터가 못 봄", "Crouch still for 3s and monsters can't target you" },
		{ "과충전 플래시",          "Overcharged Flash" },
		{ "손전등을 켜면 앞의 몬스터 기절", "Turning on a flashlight stuns monsters ahead" },
		{ "중력 장갑",              "Gravity Gloves" },
		{ "양손 고철 무게 절반",    "Two-handed scrap weighs half" },
		{ "출구 안전지대",          "Safe Exit" },
		{ "출입구를 지난 뒤 3초간 피해 없음", "No damage for 3s after passing an entrance" },
		{ "위기 탈출",              "Close Call" },
		{ "체력이 10 이하가 되면 2초 무적", "2s invulnerable when dropping to 10 HP" },

		// 액티브 아이템들
		{ "사후 보험",              "Life Insurance" },
		{ "죽으면 소지품이 함선으로 전송", "Your items are sent to the ship when you die" },
		{ "황금 손길",              "Golden Touch" },
		{ "하루에 처음 줍는 고철 3개의 가치 2배", "The first 3 scrap picked up each day are worth double" },
		{ "함선 방어 포탑",         "Ship Defense Turret" },
		{ "함선 20m 안의 몬스터를 사격", "Shoots monsters within 20m of the ship" },
		{ "만능 마스터키",          "Master Key" },
		{ "잠긴 문에 다가가면 자동으로 열림", "Locked doors open as you approach" },
		{ "원격 전송기",            "Remote Transmitter" },
		{ "액티브: 10초 안에 바라본 고철 중 가장 비싼 하나를 함선으로 전송, 재사용 대기는 인원 1명당 1분", "Active: sends the most valuable scrap you looked at in the last 10s to the ship, cooldown is 1 min per player in the lobby" },
		{ "함선으로 전송",          "Sent to the ship" },
		{ "저주 받은 종이",         "Cursed Paper" },
		{ "저주 받은 종이가 간혹 나타납니다.", "Cursed paper sometimes appears." },
		{ "예비 클론",              "Backup Clone" },
		{ "하루 1번, 죽는 대신 함선에서 깨어남", "Once a day, wake up on the ship instead of dying" },
		{ "클론이 대신 쓰러졌습니다. 함선에서 깨어났습니다.", "Your clone fell instead. You woke up on the ship." },
		{ "양자 백팩",              "Quantum Backpack" },
		{ "액티브: 들고 있는 고철을 함선으로 전송", "Active: send held scrap to the ship" },
		{ "자동 수거 드론",         "Collector Drone" },
		{ "60초마다 시설 안 고철 1개가 함선으로 옴", "Every 60s one scrap from the facility comes to the ship" },

		// 고장 나지 않는 저주들 II
		{ "미끄러운 바닥",          "Slippery Floor" },
		{ "멈출 때 미끄러짐",       "You slide when stopping" },
		{ "좁은 주머니",            "Tight Pockets" },
		{ "인벤토리 마지막 칸 사용 불가", "The last inventory slot is unusable" },
		{ "마지막 칸은 쓸 수 없습니다", "The last slot can't be used" },
		{ "잠금 증식",              "Lockdown" },
		{ "문의 40%가 잠긴 채 시작", "40% of doors start locked" },
		{ "증기 누출",              "Steam Leak" },
		{ "증기 밸브 5곳이 처음부터 터져 있음", "5 steam valves start burst" },
		{ "비상구 봉쇄",            "Sealed Fire Exits" },
		{ "비상구는 안에서만 열림", "Fire exits only open from inside" },
		{ "비상구는 안에서만 열립니다", "Fire exits only open from inside" },
		{ "불안정한 텔레포터",      "Unstable Teleporter" },
		{ "텔레포터가 함선 밖 아무 곳에 떨어뜨림", "The teleporter drops you somewhere outside" },
		{ "단선된 터미널",          "Faulty Terminal" },
		{ "터미널 입력이 가끔 씹힘", "Terminal input sometimes fails" },
		{ "오작동 스캐너",          "Glitchy Scanner" },
		{ "스캔에 가짜 표시가 섞임", "Scans show fake markers" },
		{ "고철 부식",              "Scrap Corrosion" },
		{ "바닥에 60초 넘게 둔 고철은 가치 -30%", "Scrap left on the floor over 60s loses 30% value" },
		{ "약한 손아귀",            "Weak Grip" },
		{ "사다리에서 맞으면 떨어짐", "Getting hit on a ladder knocks you off" },
		{ "겁쟁이 배송선",          "Timid Dropship" },
		{ "드랍쉽이 2배 늦게 옴",   "The dropship takes twice as long" },
		{ "탐욕의 무게",            "Weight of Greed" },
		{ "든 고철의 가치가 클수록 무거움", "More valuable scrap is heavier" },
		{ "혼선의 통로",            "Crossed Passages" },
		{ "출입구를 지나면 30% 확률로 다른 출입구로 나옴", "30% chance an entrance leads to a different one" },

		// 저주들 (IV)
		{ "제스터의 행진",          "Jester's March" },
		{ "매일 시설 깊은 곳에 제스터 1마리, 태엽 시간 1.5배", "A Jester deep in the facility every day, 1.5x wind-up" },
		{ "외톨이 사냥꾼",          "Hunter of the Lonely" },
		{ "시설 안에서 60초 넘게 혼자 있으면 유령 소녀가 나타날 수 있음", "Alone inside for 60s+ and the Ghost Girl may appear" },
		{ "침묵의 규율",            "Rule of Silence" },
		{ "밖에서 큰 소리를 내면 경고 5초 뒤 그 자리에 대지 벌레", "Loud noise outside summons a worm there 5s after a warning" },
		{ "땅이 울립니다... 5초 안에 그 자리를 벗어나세요!", "The ground rumbles... leave the spot within 5 seconds!" },
		{ "포지션 청산",            "Forced Liquidation" },
		{ "희귀 이하 무작위 재능 2개를 잃습니다", "Lose 2 random talents of Rare or lower" },
		{ "상장 폐지",              "Delisted" },
		{ "전설 이하 무작위 재능 3개를 잃습니다", "Lose 3 random talents of Legendary or lower" },
		{ "손실",                   "Loss" },
		{ "잃은 재능",              "Talents lost" },
		{ "재능 {0} · 저주 {1} ({2} 펼치기)", "Talents {0} · Curses {1} ({2} to expand)" },
		{ "외 {0}개 ({1} 펼치기)",  "+{0} more ({1} to expand)" },
		{ "시한부 산소",            "Limited Oxygen" },
		{ "시설 안 산소 5분, 밖으로 나가면 다시 참. 다 떨어지면 초당 체력 2 감소", "5 min of oxygen inside, refills outside. When empty, lose 2 HP per second" },
		{ "산소가 30초 남았습니다! 밖으로 나가세요", "30 seconds of oxygen left! Get outside" },
		{ "산소",                   "O2" },
		{ "저주받은 우상",          "Cursed Idol" },
		{ "동력 장치를 함선에 싣기 전엔 이륙 레버가 안 움직임", "The lever won't move until the apparatus is on the ship" },
		{ "동력 장치를 함선에 실어야 이륙할 수 있습니다", "Load the apparatus onto the ship to take off" },
		{ "가면의 역병",            "Plague of Masks" },
		{ "회수하지 않은 시체는 10초 뒤 가면 쓴 사람이 됨", "Unrecovered bodies become Masked after 10s" },
		{ "암흑 속에서",            "Into the Dark" },
		{ "손전등 배터리 3배 소모, 함선 조명 꺼짐", "Flashlights drain 3x, ship lights off" },
		{ "배신자의 포탑",          "Traitor Turret" },
		{ "함선 문 앞을 지키는 꺼지지 않는 포탑", "An unstoppable turret guards the ship door" },
		{ "핏빛 일식",              "Blood Eclipse" },
		{ "오후에 착륙하지만 시간이 느리게 흐름", "Land in the afternoon, but time runs slower" },
		{ "군체 의식",              "Hive Mind" },
		{ "몬스터 하나가 추격하면 근처 몬스터도 그 위치로 모임", "When one monster hunts, nearby ones converge" },
		{ "영혼 수확",              "Soul Harvest" },
		{ "직원이 죽을 때마다 몬스터 체력 +1", "Each death gives monsters +1 HP" },
		{ "불사의 군단",            "Undying Legion" },
		{ "처치한 몬스터가 60초 뒤 한 번 되살아남", "Killed monsters revive once after 60s" },
		{ "사냥꾼의 왕",            "King of Hunters" },
		{ "강화된 바깥 몬스터 1마리가 밖의 직원을 계속 추적", "An empowered outdoor monster hunts anyone outside" },
		{ "반딧불",                 "Fireflies" },
		{ "리롤",                   "a reroll" },
		{ "스캔하면 반딧불 무리가 출구로 가는 길과 근처 위험을 비춤", "On scan: fireflies light the way to the nearest exit and mark nearby dangers" },
		{ "꾸미기",                 "Decor" },

		{ "정지 비콘 작동",         "Stasis beacon on" },
		{ "금지",                   "Ban" },
		{ "금지 부결",              "Ban rejected" },
		{ "함선 업그레이드",        "Ship upgrade" },
		{ "액티브",                 "Active" },
		{ "은신",                   "Stealth" },
		{ "함선",                   "Ship" },
		{ "시설",                   "Facility" },
		{ "정신",                   "Mind" },
		{ "소음",                   "Noise" },
		{ "구매 완료",              "Sold" },
		{ "다음 갱신 때 새 상품이 들어옴", "Restocks at the next refresh" },
		{ "첫날 특전: 무료",        "Day-one perk: FREE" },
		{ "무료",                   "FREE" },
		{ "함선에 삽만큼 길게 닿는 특수 식칼 1개 지급", "1 special Kitchen Knife with shovel reach delivered" },
		{ "차량",                   "Vehicle" },
		{ "크루저",                 "Cruiser" },
		{ "회사 크루저",            "Company Cruiser" },
	};

	// 형식이 있는 문구: 숫자/다른 단어가 들어가 정확한 키 매칭이 안 걸리는 것들.
	private static readonly (string ko, string en)[] P = new (string ko, string en)[]
	{
		("함선에 {n} 1~3개 지급",   "1-3 {n} delivered"),
		("차량: {n}",               "Vehicle: {n}"),
		("드랍쉽으로 {n} 배달",     "{n} delivered by dropship"),
		("금지: {n}",               "Banned: {n}"),
		("원격 전송기",             "Remote Transmitter"),
		("재사용 대기 {0}초",       "Cooldown {0}s"),
		("함선으로 전송 (남은 횟수 {0})", "Sent to the ship ({0} left)"),
		("금지 {0}회 (호스트)",     "Bans {0} (host)"),
		("금지 {0}회 남음 (사용 {1})", "{0} bans left ({1} used)"),
		("호스트가 {n}를 제안했습니다 — 찬성 {0} / 반대 {1} / {2}",
		 "Host proposed {n} — yes {0} / no {1} / {2}"),
		("'{n}' 금지",             "banning '{n}'"),
	};

	/// <summary>
	/// Registers every exact pair first and every pattern second, each in array order. No flag
	/// records a previous call, so calling Apply again passes every row to Loc a second time; how
	/// repeats are treated is left to Loc. The method does not catch exceptions, so a failure
	/// thrown by Loc stops the remaining rows from being registered.
	/// </summary>
	public static void Apply()
	{
		// GetLength(0) is the number of rows, not the total element count, because the array has
		// two columns. For example, i = 0 passes "광란의 제식" with "Frenzied Drill". The last
		// iteration uses GetLength(0) - 1 and passes the final row, the pair that maps to "Company
		// Cruiser". Rows that share an English value, such as the two that both map to "Stealth",
		// are still distinct keys and are each added.
		for (int i = 0; i < T.GetLength(0); i++) Loc.Add(T[i, 0], T[i, 1]);
		// The deconstruction reads the named tuple elements ko and en, then hands the Korean
		// template and its English template to Loc.AddPattern in array order. The templates mix
		// {n}, which stands for an inserted word such as an item or vehicle name, with numbered
		// slots such as {0}, {1} and {2}. One template, the vote message, uses {n} alongside three
		// numbered slots. The entry for "원격 전송기" has no placeholder and also appears in T, so that
		// text reaches Loc through both Add and AddPattern.
		foreach ((string ko, string en) in P) Loc.AddPattern(ko, en);
	}
}
