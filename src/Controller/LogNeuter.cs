/*
 * Reads a text file of per-method message rules and rewrites the IL of each listed method so that
 * its Debug.Log, LogWarning and LogError calls pass through wrappers that drop matching messages.
 * It can also make Quaternion.LookRotation(Vector3, Vector3) return identity for a zero forward
 * vector, and turn off spatialize on audio sources after every scene load.
 * LogNeuterInstall.Prepare drives the whole sequence once. It calls Init to bind the three
 * toggles, then LoadAndPatch, PatchLook and the sceneLoaded handler as each toggle allows.
 * LoadAndPatch registers a rule in Rules and RuleOf before patching its method, so the transpiler
 * can embed that rule's index and Drop can find it at runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RENLELIO.Gift;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RENLELIO.Controller
{
    // LogNeuter 대체. 바닐라 잡음 로그를 숨기고 경고 두 가지를 고침.
    //  Filter — 지정한 메서드 안의 Debug.Log/LogWarning/LogError 호출을 걸러 주는 호출로 바꿈
    //  FixSpatial — 장면이 불러와질 때 spatialize가 켜진 소리를 끔
    //  FixLook — Quaternion.LookRotation(빈 벡터)에서 에러 대신 기본 회전을 돌려줌
    // RENLELIO_LogFilter.txt 한 파일로 관리한다 (첫 실행에 자동 생성).
    //   [클래스.경로|메서드이름]   대상 (생략하면 Assembly-CSharp, 다른 dll은 [타입,어셈블리])
    //   일반 줄 : 로그 문자열 앞에 맞는 것    ^..$ : 정규식
    //   (# 으로 시작은 주석) 고친 뒤엔 게임을 다시 시작.
    // 세 기능은 따로 끌 수 있고, 원본 LogNeuter가 있으면 이 기능 전체가 자동으로 꺼짐.
    internal static class LogNeuterMod
    {
        public const string Name = "LogNeuter";
        public static ConfigEntry<bool> Filter, FixSpatial, FixLook;
        /// <summary>
        /// Guards Init so the three config entries are bound only on the first call.
        /// </summary>
        private static bool inited;

        public static bool On => Ctl.Use(Name, "켜면 RENLELIO_LogFilter.txt에 적은 바닐라 잡음 로그를 숨기고 경고 두 가지를 고침 (LogNeuter 대체, 원본이 있으면 자동으로 꺼짐)", "BlueAmulet.LogNeuter", Name);

        /// <summary>
        /// Indexed by the integer that FilterTranspiler writes into patched IL. This file only ever
        /// appends to it, so an index stays valid once it is embedded.
        /// </summary>
        public static readonly List<Rule> Rules = new List<Rule>();
        /// <summary>
        /// Maps each patched method to its index in Rules. FilterTranspiler reads it while Harmony
        /// patches, and Flush uses it to merge a repeated header's lines instead of patching the
        /// same method twice.
        /// </summary>
        private static readonly Dictionary<MethodBase, int> RuleOf = new Dictionary<MethodBase, int>();

        /// <summary>
        /// Prepare reads Filter, FixLook and FixSpatial right after calling this, so it must run
        /// before those reads.
        /// </summary>
        public static void Init()
        {
            if (inited) return;
            inited = true;
            Filter = Ctl.Bind("LogNeuter 로그 필터", true, "RENLELIO_LogFilter.txt에 적은 로그를 숨김");
            FixSpatial = Ctl.Bind("LogNeuter 공간 음향 경고 수정", true, "장면 로드 때 spatialize가 켜진 소리를 꺼서 '스페이셜라이저 초기화 실패' 경고를 없앰");
            FixLook = Ctl.Bind("LogNeuter LookRotation 경고 수정", true, "'Look rotation viewing vector is zero' 경고 대신 기본 회전을 돌려줌");
        }

        /// <summary>
        /// Written to the config folder when no filter file exists, and parsed directly if it still
        /// cannot be read from disk. For example, the Terminal section hides any message from
        /// InitializeItemSalesPercentages that begins with "Item sales percentages #".
        /// </summary>
        public const string DefaultFile =
@"# RENLELIO 로그 필터 (LogNeuter 대체)
# [네임스페이스.타입|메서드]  (Assembly-CSharp 밖이면 [타입, 어셈블리|메서드])
# 일반 줄 = 그 글자로 시작하는 로그를 숨김,  ^...$ = 정규식에 맞는 로그를 숨김,  # = 주석
# 고친 뒤 게임을 다시 켜야 적용됨

[GameNetcodeStuff.PlayerControllerB|DropAllHeldItems]
DropAllHeldItems
Item slot #
Setting DropHeldItem on item #

[Terminal|InitializeItemSalesPercentages]
Item sales percentages #

[GameNetworkManager|GetWeekNumber]
Returning week num:

[InteractTrigger|OnDestroy]
Interact trigger destroying!

[AutoParentToShip|Awake]
placedPosition:

[HighAndLowAltitudeAudio|OnEnable]
Subscribe to startedLandingShip
";

        // 같은 메서드를 파일 안에 또 적으면 그 아래 규칙이 앞의 규칙에 합쳐진다
        public class Rule
        {
            /// <summary>
            /// Prefix lines are compared with an ordinal StartsWith. Regex holds lines written as
            /// ^...$, which are compiled once at load time.
            /// </summary>
            public List<string> Prefix = new List<string>();
            public List<Regex> Regex = new List<Regex>();
        }

        /// <summary>
        /// Parses the file top to bottom. A bracketed header starts a section and resolves its
        /// target methods, and plain lines add to that section's rule. Flush commits the previous
        /// section whenever a new header appears, and once more at the end of the file.
        /// </summary>
        public static void LoadAndPatch(Harmony h)
        {
            string path = System.IO.Path.Combine(Paths.ConfigPath, "RENLELIO_LogFilter.txt");
            // The default file is created only once, as UTF-8 without a byte-order mark. A write
            // failure is only warned about.
            if (!System.IO.File.Exists(path))
                try { System.IO.File.WriteAllText(path, DefaultFile, new UTF8Encoding(false)); }
                catch (Exception e) { Ctl.Warn(Name, e); }
            // The fallback splits on '\n' alone. Any leftover '\r' is removed by the Trim in the
            // loop.
            string[] lines = System.IO.File.Exists(path) ? System.IO.File.ReadAllLines(path) : DefaultFile.Split('\n');
            List<MethodBase> targets = null; Rule rule = null; int patched = 0;

            // Skips a section whose header did not resolve or that has no lines. The rule index is
            // stored in RuleOf before h.Patch, because the transpiler looks it up during that
            // call. If Patch throws, the rule stays registered but the method is not counted.
            void Flush()
            {
                if (targets == null || rule == null || (rule.Prefix.Count == 0 && rule.Regex.Count == 0)) return;
                foreach (MethodBase m in targets)
                {
                    try
                    {
                        if (RuleOf.TryGetValue(m, out int ri)) { Rules[ri].Prefix.AddRange(rule.Prefix); Rules[ri].Regex.AddRange(rule.Regex); continue; }
                        Rule nr = new Rule();
                        nr.Prefix.AddRange(rule.Prefix); nr.Regex.AddRange(rule.Regex);
                        RuleOf[m] = Rules.Count; Rules.Add(nr);
                        h.Patch(m, transpiler: new HarmonyMethod(typeof(LogNeuterMod), nameof(FilterTranspiler)));
                        patched++;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"[컨트롤러] LogNeuter: {m.DeclaringType?.Name}.{m.Name} 패치 실패 ({e.Message})"); }
                }
            }

            foreach (string raw in lines)
            {
                // Trim lets lines be indented and strips carriage returns from Windows line
                // endings.
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    Flush();
                    // A fresh rule is created even if the header turns out to be invalid. Its
                    // lines are still collected but then discarded by Flush, because targets stays
                    // null.
                    targets = null; rule = new Rule();
                    string key = line.Substring(1, line.Length - 2);
                    int bar = key.IndexOf('|');
                    // A header with no '|' or with an empty type part is reported and ignored.
                    if (bar <= 0) { Plugin.Log.LogWarning($"[컨트롤러] LogNeuter: 알 수 없는 항목 {key}"); continue; }
                    string typeFull = key.Substring(0, bar).Trim();
                    string method = key.Substring(bar + 1).Trim();
                    // A type name without a comma is looked up in Assembly-CSharp; for example,
                    // "Terminal" becomes "Terminal, Assembly-CSharp". If that fails,
                    // AccessTools.TypeByName searches by name instead.
                    Type type = Type.GetType(typeFull.Contains(",") ? typeFull : typeFull + ", Assembly-CSharp") ?? AccessTools.TypeByName(typeFull);
                    if (type == null) { Plugin.Log.LogWarning($"[컨트롤러] LogNeuter: 타입 없음 {typeFull}"); continue; }
                    // Every declared, non-abstract overload with that name becomes a target, so
                    // one header can patch several overloads. Inherited methods are not found.
                    targets = AccessTools.GetDeclaredMethods(type).Where(x => x.Name == method && !x.IsAbstract).Cast<MethodBase>().ToList();
                    if (targets.Count == 0) { Plugin.Log.LogWarning($"[컨트롤러] LogNeuter: 메서드 없음 {key}"); targets = null; }
                }
                else if (rule != null)
                {
                    // Only a line that both starts with ^ and ends with $ is treated as a regex.
                    // An invalid pattern is reported and skipped, and any other line counts as a
                    // literal prefix.
                    if (line.StartsWith("^") && line.EndsWith("$"))
                        try { rule.Regex.Add(new Regex(line, RegexOptions.Compiled)); }
                        catch (Exception e) { Plugin.Log.LogWarning($"[컨트롤러] LogNeuter: 정규식 오류 {line} ({e.Message})"); }
                    else rule.Prefix.Add(line);
                }
            }
            // Commits the last section, which no later header would flush.
            Flush();
            Plugin.Log.LogInfo($"[컨트롤러] {Name}: 메서드 {patched}개에 로그 필터 적용");
        }

        /// <summary>
        /// These six exact overloads, with and without a context object, are the only calls that
        /// get replaced. Other logging methods in the target stay untouched.
        /// </summary>
        private static readonly MethodInfo DLog = AccessTools.Method(typeof(Debug), nameof(Debug.Log), new[] { typeof(object) });
        private static readonly MethodInfo DWarn = AccessTools.Method(typeof(Debug), nameof(Debug.LogWarning), new[] { typeof(object) });
        private static readonly MethodInfo DErr = AccessTools.Method(typeof(Debug), nameof(Debug.LogError), new[] { typeof(object) });
        private static readonly MethodInfo DLogC = AccessTools.Method(typeof(Debug), nameof(Debug.Log), new[] { typeof(object), typeof(UnityEngine.Object) });
        private static readonly MethodInfo DWarnC = AccessTools.Method(typeof(Debug), nameof(Debug.LogWarning), new[] { typeof(object), typeof(UnityEngine.Object) });
        private static readonly MethodInfo DErrC = AccessTools.Method(typeof(Debug), nameof(Debug.LogError), new[] { typeof(object), typeof(UnityEngine.Object) });

        /// <summary>
        /// Methods missing from RuleOf pass through unchanged. For each matching call it emits
        /// ldc.i4 with the rule index and then calls the wrapper. The original arguments are
        /// already on the stack, so the wrapper receives (message[, context], rule). The labels and
        /// exception blocks move onto the pushed constant, so branches that targeted the call still
        /// land before the extra argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> FilterTranspiler(IEnumerable<CodeInstruction> code, MethodBase original)
        {
            if (original == null || !RuleOf.TryGetValue(original, out int idx))
            { foreach (CodeInstruction ci in code) yield return ci; yield break; }
            foreach (CodeInstruction ci in code)
            {
                if (ci.opcode == OpCodes.Call && ci.operand is MethodInfo mi)
                {
                    MethodInfo rep = null;
                    if (mi == DLog) rep = AccessTools.Method(typeof(LogNeuterMod), nameof(FLog));
                    else if (mi == DWarn) rep = AccessTools.Method(typeof(LogNeuterMod), nameof(FWarn));
                    else if (mi == DErr) rep = AccessTools.Method(typeof(LogNeuterMod), nameof(FErr));
                    else if (mi == DLogC) rep = AccessTools.Method(typeof(LogNeuterMod), nameof(FLogC));
                    else if (mi == DWarnC) rep = AccessTools.Method(typeof(LogNeuterMod), nameof(FWarnC));
                    else if (mi == DErrC) rep = AccessTools.Method(typeof(LogNeuterMod), nameof(FErrC));
                    if (rep != null)
                    {
                        CodeInstruction push = new CodeInstruction(OpCodes.Ldc_I4, idx) { labels = ci.labels, blocks = ci.blocks };
                        yield return push;
                        yield return new CodeInstruction(OpCodes.Call, rep);
                        continue;
                    }
                }
                yield return ci;
            }
        }

        /// <summary>
        /// Returns true to suppress a message. An out-of-range index or a null message returns
        /// false, so the message logs normally. Non-string messages are matched through ToString.
        /// Example: the prefix "Item slot #" drops "Item slot #3 ..." but not "item slot #3".
        /// </summary>
        private static bool Drop(object msg, int rule)
        {
            if (rule < 0 || rule >= Rules.Count || msg == null) return false;
            string s = msg as string ?? msg.ToString(); Rule r = Rules[rule];
            for (int i = 0; i < r.Prefix.Count; i++) if (s.StartsWith(r.Prefix[i], StringComparison.Ordinal)) return true;
            for (int i = 0; i < r.Regex.Count; i++) if (r.Regex[i].IsMatch(s)) return true;
            return false;
        }
        /// <summary>
        /// The parameter order matches the stack left by the transpiler. These wrappers are not
        /// patch targets themselves, so their own Debug calls are not filtered.
        /// </summary>
        public static void FLog(object m, int rule) { if (!Drop(m, rule)) Debug.Log(m); }
        public static void FWarn(object m, int rule) { if (!Drop(m, rule)) Debug.LogWarning(m); }
        public static void FErr(object m, int rule) { if (!Drop(m, rule)) Debug.LogError(m); }
        public static void FLogC(object m, UnityEngine.Object c, int rule) { if (!Drop(m, rule)) Debug.Log(m, c); }
        public static void FWarnC(object m, UnityEngine.Object c, int rule) { if (!Drop(m, rule)) Debug.LogWarning(m, c); }
        public static void FErrC(object m, UnityEngine.Object c, int rule) { if (!Drop(m, rule)) Debug.LogError(m, c); }

        // ---- 공간 음향: 장면마다 spatialize가 켜진 AudioSource를 끔 ----
        public static void OnScene(Scene s, LoadSceneMode m)
        {
            try
            {
                int cut = 0;
                foreach (AudioSource src in Resources.FindObjectsOfTypeAll<AudioSource>())
                    if (src != null && src.spatialize) { src.spatialize = false; cut++; }
                if (cut > 0) Plugin.Log.LogInfo($"[컨트롤러] {Name}: 공간 음향 설정 {cut}개 끔");
            }
            catch (Exception e) { Ctl.Warn(Name, e); }
        }

        // ---- LookRotation 빈 벡터: forward가 빈 벡터가 아니면 원본 그대로 ----
        public static bool IsZero(Vector3 v) => v == Vector3.zero;

        /// <summary>
        /// Prepends a check to the method. ldarg.0 loads the forward vector, and if IsZero returns
        /// false the code jumps to the first original instruction, which carries the new label.
        /// Otherwise it returns Quaternion.identity. Example: LookRotation(Vector3.zero,
        /// Vector3.up) returns identity without running the original body.
        /// </summary>
        private static IEnumerable<CodeInstruction> LookTranspiler(IEnumerable<CodeInstruction> code, ILGenerator gen)
        {
            List<CodeInstruction> list = code.ToList();
            Label first = gen.DefineLabel();
            list[0].labels.Add(first);
            list.InsertRange(0, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LogNeuterMod), nameof(IsZero))),
                new CodeInstruction(OpCodes.Brfalse, first),
                new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(Quaternion), nameof(Quaternion.identity))),
                new CodeInstruction(OpCodes.Ret)
            });
            return list;
        }

        public static void PatchLook(Harmony h)
        {
            MethodInfo look = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.LookRotation), new[] { typeof(Vector3), typeof(Vector3) });
            // Only the (Vector3, Vector3) overload is patched, and the step is skipped quietly if
            // that overload is not found.
            if (look != null) h.Patch(look, transpiler: new HarmonyMethod(typeof(LogNeuterMod), nameof(LookTranspiler)));
        }
    }

    // GameNetworkManager.Awake 패치의 Prepare 단계에서 한 번 설치한다
    [AbsorbedAttribute]
    [HarmonyPatch(typeof(GameNetworkManager), "Awake")]
    internal static class LogNeuterInstall
    {
        /// <summary>
        /// Makes the setup run once even if Harmony calls Prepare again.
        /// </summary>
        private static bool done;
        // 설치만 하고 false를 돌려 Awake 자체는 패치하지 않는다.
        private static bool Prepare()
        {
            // On is checked before done, so a call where On is false does not use up the one-time
            // setup.
            if (!LogNeuterMod.On) return false;
            if (done) return false;
            done = true;
            LogNeuterMod.Init();
            Harmony h = new Harmony("renlelio.controller.logneuter");
            if (LogNeuterMod.Filter.Value) try { LogNeuterMod.LoadAndPatch(h); } catch (Exception e) { Ctl.Warn(LogNeuterMod.Name, e); }
            if (LogNeuterMod.FixLook.Value) try { LogNeuterMod.PatchLook(h); } catch (Exception e) { Ctl.Warn(LogNeuterMod.Name, e); }
            // Removing the handler before adding it keeps it from being registered twice.
            if (LogNeuterMod.FixSpatial.Value) { SceneManager.sceneLoaded -= LogNeuterMod.OnScene; SceneManager.sceneLoaded += LogNeuterMod.OnScene; }
            return false;
        }
        /// <summary>
        /// Prepare returns false on every path, so this empty postfix is never applied.
        /// </summary>
        private static void Postfix() { }
    }
}
