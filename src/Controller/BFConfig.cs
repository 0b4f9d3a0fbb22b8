/*
 * Registers every per-fix toggle with BF through a one-time BindAll, and binds the film-grain mode
 * directly through Ctl. Each registration passes the name that BF.F is later queried with, its
 * default value and the description shown in the config file. BF.Ready calls BindAll only after
 * the master switch passes, so with the bundle off none of these entries exist and every F lookup
 * falls back to true. The done flag makes a second BindAll a no-op, and BF.Register also ignores
 * names it already holds.
 */
using BepInEx.Configuration;

namespace RENLELIO.Controller
{
	internal static class BFConfig
	{
		/// <summary>
		/// Set before any registration runs, so a later BindAll returns at once whatever happened
		/// during the first run.
		/// </summary>
		private static bool done;

		/// <summary>
		/// Not part of BF's toggle dictionary, so F never sees it. Patches read this entry's Value
		/// directly to choose among the three modes.
		/// </summary>
		public static ConfigEntry<BFFilmGrainMode> FilmGrain;

		public static void BindAll()
		{
			// Shorthand so each entry below fits on one line. It only forwards to BF.Register,
			// which adds the key prefix and drops duplicates.
			void B(string name, bool def, string desc)
			{
				BF.Register(name, def, desc);
			}

			if (done) return;
			done = true;

			// Each name must match, character for character, the string passed to BF.F. A mismatch
			// is not an error here: F just warns once and reports the fix as on, whatever the
			// default below says.
			B("PatchLadders", true, "사다리에서 달리기 키를 눌러도 스태미나가 안 닳고 오르는 속도가 일정함 (사다리 달리기 모드와 같이 켜지 말 것)");
			B("BodiesCollectSelf", true, "함선 안에서 죽거나 함선으로 순간이동된 시체를 저절로 회수 처리");
			// Descriptions that start with the host marker label fixes that the description says
			// take effect on the host. The flag is descriptive only; this code does not check
			// whether the player is the host.
			B("MakeConductive", true, "(호스트) 쓰레받기·황금컵·자물쇠따개·산탄총·스프레이를 벼락 맞는 금속으로, 컨트롤 패드는 비금속으로");
			B("FixJumpCheese", true, "(호스트) 밖에서 이동하며 점프·착지하면 개가 발소리처럼 들음 (점프로 개 옆을 지나가는 꼼수 차단)");
			B("FixSurfacePrices", true, "(호스트) 벌집 가격을 벌집마다 따로, 사프서커 알 가격을 시드에 맞춰 고정");
			// Entries with default false, such as this one, the scan and terminal extras, the item
			// renames and CadaverHUD, stay off until the user enables them. Everything else
			// defaults to on.
			B("ShowApparatusValue", false, "장치(아파라투스) 스캔에 ??? 대신 실제 가격 표시");
			B("PlayermodelPatches", true, "시체·찢긴 시체·여우가 문 머리에 슈트·코스튬·배지 표시, 칼·가시에 죽으면 피 묻은 시체 (모델 교체 모드와 문제 생기면 끌 것)");
			B("ScanImprovements", false, "궤도·회사에서 scan이 함선 고철을 셈, 집사 칼을 레이더·scan에 표시, 카다버 감염 때 레이더에 내 점 표시");
			B("LockInTerminal", false, "터미널·충전기·레버·소파 사용 중 시점 고정 (터미널 입력도 바로 받음)");
			B("FilterDecor", false, "이미 산 함선 꾸미기는 터미널 상점 목록에서 숨김");
			B("TypeGordion", false, "터미널 route/info 명령에 company 대신 gordion 입력 가능");
			B("AdjustCooldowns", true, "금전등록기·광대 나팔·헤어드라이어·호박 등 사용 간격을 늘려 소리 겹침 방지");
			B("NoBodyNoSignal", false, "시체가 사라진 플레이어(먹힘 등)를 레이더로 보면 '신호 없음' 표시");
			B("TheGoldenGoblet", false, "'Golden cup' 이름을 'Golden goblet'으로");
			B("ChemistryFlasks", false, "'Flask' 이름을 'Chemistry flask'로");
			// The description says this depends on PlayermodelPatches, but the two are bound
			// independently. Nothing here turns this off when PlayermodelPatches is off.
			B("CharredBodies", true, "폭발·제트팩 추락·전기의자로 죽은 시체를 그을린 모습으로 (PlayermodelPatches 필요)");
			B("CadaverHUD", false, "멀티에서도 카다버 감염 필터 품질·개화 직전 경고 표시");
			// The two dropship entries and the cruiser, warranty and drunk entries after them are
			// separate toggles for what the descriptions say happens at firing or challenge
			// restart. Each can be disabled on its own.
			B("DropshipPersist", true, "(호스트) 드랍쉽 주문·차량·RENLELIO 보급 대기열을 세이브에 저장해 재접속 뒤에도 유지");
			B("DropshipResetOnFire", true, "(호스트) 해고·챌린지 재시작 때 드랍쉽 주문과 RENLELIO 보급 대기열을 비움");
			B("CruiserResetOnFire", true, "(호스트) 해고 때 자석에 붙은 크루저와 그 안 물건을 지움");
			B("WarrantyResetOnFire", true, "해고·재시작 때 크루저 보증서를 없앰");
			B("DrunkResetOnFire", true, "해고 화면·챌린지 재시작 때 TZP 취기 초기화");
			B("DeathCauses", true, "함선 문·드랍쉽·사다리·개코원숭이·칼·거인 등 사망 원인을 올바르게 표시");
			B("ShipNotesWorthless", true, "함선에 붙은 메모·설명서는 가치 0, 메모는 유틸 칸 불가");
			B("OrbitParticles", true, "궤도 이동 파티클이 두 번째부터 안 나오던 문제");
			B("BeltBagNavigation", true, "벨트 가방 화면에서 이동 키가 버튼을 누르던 문제");
			B("MapFlashPosition", true, "레이더 화면 전환 플래시 위치 보정");
			B("CctvTerminal", true, "함선 CCTV에 터미널 화면이 보이게");
			B("CctvHideArms", true, "함선 CCTV에 내 1인칭 팔이 찍히지 않게");
			B("ProfitStatReset", true, "'수익' 통계가 다음 날로 이어지던 문제");
			B("PocketLights", true, "주머니 손전등 헬멧 조명이 맞게 켜지고 꺼짐 (부활 때 꺼짐)");
			B("EchoReset", true, "부활·관전 때 광산 메아리 효과를 끔");
			B("ReviveBleeding", true, "부활 뒤 출혈·치명상 상태 제거");
			B("LateJoinShipScrap", true, "늦게 들어온 사람에게 함선 고철이 '새로 주운 것'으로 세지지 않게");
			B("ShipScanNode", true, "함선 스캔 표식이 착륙 중 함선을 따라감");
			B("EndStatsTotal", true, "종료 화면 고철 총액에 벌집·알·호두까기 총·선물 내용물·집사 칼 포함");
			B("EndStatsGrade", true, "종료 화면 등급이 비던 경우 D로 표시");
			B("MapScreenAfterFire", true, "해고 뒤 레이더 행성 정보 갱신");
			B("SuitRackTip", true, "기본 슈트 걸이 안내문에 이름 표시");
			B("MagnetShakeAll", true, "자석을 켜면 근처 모두 화면 흔들림·끌림");
			B("MagnetOffNoPull", true, "자석을 끌 때 플레이어를 끌어당기지 않음");
			B("MoldLuck", true, "곰팡이 퍼짐 운을 할당량 시작 때 가구 기준으로 계산");
			B("DropshipMissedTip", true, "클라이언트에도 '물건을 놓쳤다' 안내 표시");
			B("CompanyDeskSync", true, "회사 책상 난수를 모든 사람이 같게 맞춤");
			B("PenaltyText", true, "사망 벌금 화면에 실제 깎인 비율 표시");
			B("DataChipSync", true, "다른 사람이 주운 데이터 칩을 내 화면에서도 없앰");
			B("XpBarClamp", true, "XP가 크게 깎일 때 레벨 막대가 튀지 않게");
			B("HelmetRain", true, "비 오는 날 하늘을 보면 헬멧에 물방울");
			B("OpenedGiftDisplay", true, "이미 연 선물상자를 수집 목록에 표시하지 않음");
			B("CadaverFilterText", true, "카다버 감염 상태창에 필터 품질 표시 (혼자일 때)");
			B("StorageTipHost", true, "호스트에게도 가구 보관 안내 표시");
			B("BestiaryFixes", true, "도감 이름 첫 글자·잘못 붙은 영상 수정");
			B("FridgePrice", true, "냉장고 구매 확인 화면 가격 표시");
			B("TerminalTexts", true, "업그레이드 목록·행성 정보·경로 확인 문구 오타·누락 수정");
			B("NewSaveCredits", true, "(호스트) 새 세이브의 크레딧을 바로 저장 (첫 저장 전 재접속 대비)");
			B("VehicleOnRoute", true, "차량 배송 중 터미널에 '차량 1대 배송 중' 표시");
			// The description says the per-order cap goes from 10 to 12. The number itself is not
			// set here; this entry only controls whether that behaviour is on.
			B("OrderCap12", true, "한 번에 주문 가능한 수를 10 → 12 (드랍쉽 용량)");
			B("SurvivalKit", true, "생존 키트 내용을 삽+손전등4+무전기4로");
			B("CreditsBox", true, "크레딧이 길면 터미널 크레딧 칸을 넓힘");
			B("TerminalSyncDedupe", true, "늦게 들어온 사람의 도감·데이터 기록 중복 제거");
			B("StoryLogSync", true, "(호스트) 스캔한 몬스터가 없어도 데이터 기록을 늦게 온 사람에게 보냄");
			B("CruiserDestroyed", true, "부서진 크루저 소리·계기 정리, 자석 재부착 금지");
			B("CruiserKeyAnim", true, "크루저 열쇠가 운전자 손에 붙어 움직임");
			B("CruiserCollect", true, "크루저 안 물건 회수 때 트리거 물건 포함, 주운 사람을 마지막 운전자로");
			B("CruiserNoiseOnce", true, "크루저 소음이 한 프레임에 겹쳐 나던 문제");
			B("CruiserPose", true, "크루저에서 내린 뒤 팔·몸 각도 복원");
			B("CozyLightsFiring", true, "해고 장면 동안 아늑한 조명 끔");
			// The description says this toggle covers caching of cruiser, mold and cadaver
			// lookups. The Cruiser and Cadaver fields in BF, which ResetSession sets back to null,
			// are where those references are kept.
			B("CacheLookups", true, "크루저·곰팡이·카다버 검색을 캐시로 (성능)");
			B("StuckInteractFix", true, "줍기·놓기 상태가 멈춰 아무것도 못 하던 문제를 시간이 지나면 풀어 줌");
			B("LocalModelShadows", true, "1인칭 가짜 헬멧 그림자 제거, 헬멧 조명 그림자 켬");
			B("MonitoringName", true, "레이더 'MONITORING: Player' 이름 수정");
			B("CostumeOnJoin", true, "접속 때 코스튬 슈트가 코스튬 없이 보이던 문제");
			B("LocalCostumeShadow", true, "내 코스튬은 그림자만 그려 화면을 가리지 않음");
			B("QEItemFix", true, "보조 사용 없는 아이템에서 Q/E 상태가 남던 문제");
			B("MagnetCarCollect", true, "자석에 붙은 크루저 안에 놓은 물건을 회수 처리");
			B("PlaceScale", true, "놓거나 든 물건 크기가 틀어지던 문제");
			B("ScanFollow", true, "스캔 파동이 내 위치를 따라감");
			B("BeltDropFlags", true, "모든 물건을 떨굴 때 벨트 칸 물건도 '함선 안' 표시");
			B("RagdollNoValue", true, "시체는 회사 밖에서 가치 0");
			B("DrownedBodyHeld", true, "익사 시체를 들면 물에 뜨지 않게");
			B("ItemDataFixes", true, "아이템 데이터 보정 (손전등 전구, 칼 스캔 가격, 병 상자 텍스처, 심장 박동, 살펴보기 등)");
			B("FurnitureFixes", true, "가구 충돌 레이어·안내문 보정 (물건이 가구를 뚫던 문제)");
			B("ScanTextFixes", true, "Apparatice 오타, 벌집·알 'VALUE' 대문자 수정");
			B("KiwiEggOrbit", true, "궤도로 가져간 키위 알이 계속 울던 문제");
			B("BreakerBoxHum", true, "정전 중 차단기 웅웅 소리 정리");
			B("BoomboxPitch", true, "충전하면 붐박스 음악 속도 복구");
			B("ItemPhysicsTrigger", true, "굴러가는 물건이 죽은 몬스터·함선 밖 몬스터에 튕기던 문제");
			B("PocketAnimation", true, "주머니에 넣을 때 다른 사람에게 자세가 바뀌어 보임");
			B("ItemDropNoise", true, "다른 사람이 떨군 물건 소리도 몬스터가 들음");
			B("MicrowaveFix", true, "전자레인지 작동 소리·회전 정리");
			B("FlyParticles", true, "썩은 고기 파리 파티클 크기 수정");
			B("GrenadeTip", true, "섬광탄 조작 안내 수정");
			B("LadderFixes", true, "사다리가 빨려 나갈 때 끼던 문제, 다시 들 때 접힘");
			B("LandmineFixes", true, "지뢰 스캔 표식 위치, 터진 지뢰의 스캔·터미널 코드·트리거 제거");
			B("RadarBoosterDot", true, "레이더 부스터 점이 바닥에 묻히지 않게");
			B("GiftInShip", true, "함선 안에서 연 선물은 내용물을 수집으로 계산");
			B("WalkieVoice", true, "무전기 두 대 중 하나를 꺼도 다른 쪽 음성 효과 유지");
			B("ShotgunShells", true, "산탄총·호두까기 장전 때 탄피 표시");
			B("SpikeTrapPitch", true, "가시 함정 소리 높이가 바뀌면 이전 소리를 끊음");
			B("TurretWalls", true, "포탑이 벽 너머를 쏘지 않음");
			B("VehicleTouchTrigger", true, "차 안에서 밟은 일회용 접촉 트리거가 효과 없이 소모되지 않게");
			B("GrenadeCatwalk", true, "섬광탄이 철망 통로 너머까지 기절시키지 않게");
			B("MoldAggroFix", true, "곰팡이 공격 위치가 이전 행성 값으로 남지 않게");
			B("SprayPaintFixes", true, "스프레이 선 간격·색 동기화·살펴보기 중 분사·빈 캔 표시 수정");
			B("EnemyDataFixes", true, "몬스터 데이터 보정 (슬라임 죽음 표시, 거인 이름, 지렁이, 그림자, 페이오파 콜라이더 등)");
			B("EnemyRadarDots", true, "코일헤드·서버 레이더 점 위치 보정");
			B("EnemyLodPop", true, "몬스터 LOD 페이드 깜빡임 제거");
			B("SpawnCountReset", true, "바깥 몬스터 예측 뒤 생성 수 초기화");
			B("BaboonThreat", true, "개코원숭이가 사라진 위협을 노리다 오류 나지 않게");
			B("BrackenAnger", true, "브래컨이 플레이어 아닌 것에 맞아 최대 분노가 되지 않게");
			B("WormFixes", true, "지렁이가 함선 안 플레이어를 먹지 않음, 지렁이끼리 충돌 무시");
			B("GhostGirlFixes", true, "유령 소녀 추격 효과·다른 사람에게 보이던 몸 수정");
			B("DoorEnemyFix", true, "플레이어에 붙은 몬스터·들린 동굴 아기가 문을 열지 않게");
			B("DogFixes", true, "개 의심 수치 상한, 기절·사망한 개가 다른 몬스터를 물지 않게");
			B("GiantFixes", true, "거인이 함선 안 플레이어를 못 먹음, 멀리·물속·안개 너머 공포 효과 없음");
			B("OldBirdFixes", true, "올드버드 발 구르기가 함선 안에 피해 없음, 전원 사망 뒤 정지");
			B("HalloweenTulip", true, "할로윈(10/31)에 튤립뱀 호박 장식");
			B("GunkfishDeath", true, "건크피시가 체력 0에서 죽음");
			B("NutcrackerFixes", true, "호두까기 순찰·때린 사람 즉시 조준·시야 트리거 무시");
			B("SpiderNullChase", true, "거미가 사라진 플레이어를 쫓다 오류 나지 않게");
			B("CadaverFixes", true, "카다버 시체 정리·말하기 기침·치료 포자·출발 중 개화 방지");
			B("MoonSceneFixes", true, "바닐라 행성 장면 보정 (소리 위치, 떠 있는 물체, 네온등, 철조망, 회사 노드)");
			B("InteriorTileFixes", true, "바닐라 실내 타일 보정 (환풍구 위치, 비상구 크기, 광산 조명, 파이프)");
			B("ClientScrapPersist", true, "클라이언트: 함선 고철이 다음 날 새로 주운 것으로 세지지 않게");
			B("ItemRngSync", true, "소리 나는 고철 난수를 모든 사람이 같게");
			B("RadarFixes", true, "레이더 화살표·동굴 신호·출구 안내 선 수정");
			B("StormyShipItems", true, "(호스트) 벼락이 함선 안 금속 물건을 노리지 않음");
			B("WeatherVisuals", true, "비가 함선 지붕을 뚫지 않음, 정전기 파티클 방향");
			B("FloodNavMesh", true, "홍수 날 몬스터 길찾기 영역 높이 보정");
			B("MeteorReset", true, "유성우가 시작 직후 지워지지 않게");
			B("MotionBlurOff", true, "움직임 흐림 끔 설정이 정신착란 흐림에도 적용");
			B("MoreCompanyMenuFix", true, "MoreCompany 메뉴 화면 효과 수정");
			B("SoundInit", true, "게임 시작 때 믹서·메아리 상태 초기화");
			B("FoliageColor", true, "먼 풀 색을 가까운 풀과 맞춤");
			// The description says this needs a restart, so changing the entry while the game runs
			// does not change the resolution option list until the next launch.
			B("HighResOption", true, "설정 픽셀 해상도에 'High' 추가 (재시작 필요)");

			// Uses the same "ButteryFixes " key prefix as the toggles but an enum type, with None
			// as the default. The description says that Full may cause a white screen on some
			// devices.
			FilmGrain = Ctl.Bind("ButteryFixes RestoreFilmGrain", BFFilmGrainMode.None,
				"옛 버전(v4~v30) 필름 그레인·스캔라인 복원: None(끔) / MenusOnly(메뉴만) / Full(전부). 일부 장치에서 흰 화면 가능");
		}
	}
}
