// Stand-in for the game's quests, letters, messages, windows and widgets, debug menu and sounds.
// Widgets draw nothing: they note each label drawn, and report a click or slider move only when
// the caller has queued one, the way a player's input would arrive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.QuestGen;
using UnityEngine;
using Verse;
using Verse.Grammar;

namespace RimWorld
{
    /// <summary>
    /// Imitates the game's quest flow. QuestGen runs a script's root node to build a Quest, and
    /// QuestManager keeps it. QuestTick then drives the quest's parts. A signal sent through
    /// SignalManager reaches each quest that has not ended, where a QuestPart_Delay can send an
    /// out-signal that a QuestPart_QuestEnd turns into an end outcome.
    /// </summary>
    public class QuestScriptDef : Def
    {
        public QuestNode root;
    }

    public enum QuestEndOutcome { Unknown, Success, Fail }

    public enum QuestState { NotYetAccepted, Ongoing, EndedSuccess, EndedFailed, EndedUnknown }

    public class Quest : IExposable, ILoadReferenceable
    {
        public int id;
        public QuestScriptDef root;
        public string name;
        public string description;
        public bool hidden;
        public bool hiddenInUI;
        public List<QuestPart> parts = new List<QuestPart>();
        private int acceptanceTick = -1;
        private bool ended;
        private QuestEndOutcome endOutcome;

        public bool EverAccepted => acceptanceTick >= 0;
        public bool Historical => ended;
        public QuestState State => !ended ? (EverAccepted ? QuestState.Ongoing : QuestState.NotYetAccepted)
            : endOutcome == QuestEndOutcome.Success ? QuestState.EndedSuccess : endOutcome == QuestEndOutcome.Fail ? QuestState.EndedFailed : QuestState.EndedUnknown;

        public void SetInitiallyAccepted() => acceptanceTick = Find.TickManager.TicksGame;

        public void AddPart(QuestPart part)
        {
            parts.Add(part);
            part.quest = this;
        }

        public T GetFirstPartOfType<T>() where T : class => parts.OfType<T>().FirstOrDefault();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QuestTick()
        {
            foreach (QuestPart part in parts.ToList())
            {
                if (!ended) part.QuestPartTick();
            }
        }

        /// <summary>
        /// Only marks the quest as ended and stores the outcome. sendLetter and playSound are
        /// ignored here, whereas the game's Quest.End also sends the ending letter and plays the
        /// ending sound when they are set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void End(QuestEndOutcome outcome, bool sendLetter = true, bool playSound = true)
        {
            if (ended) return;
            ended = true;
            endOutcome = outcome;
        }

        public void Notify_SignalReceived(Signal signal)
        {
            foreach (QuestPart part in parts.ToList())
            {
                if (!ended) part.Notify_QuestSignalReceived(signal);
            }
        }

        public string GetUniqueLoadID() => "Quest_" + id;

        /// <summary>
        /// Saves and loads only id, name and description. The game's quest also saves its parts,
        /// acceptance tick and end state, so a quest reloaded here comes back with no parts and not
        /// accepted.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref id, "id", 0);
            Scribe_Values.Look(ref name, "name", null);
            Scribe_Values.Look(ref description, "description", null);
        }
    }

    public abstract class QuestPart : IExposable
    {
        public Quest quest;
        public virtual void QuestPartTick() { }
        public virtual void Notify_QuestSignalReceived(Signal signal) { }
        public virtual void ExposeData() { }
    }

    /// <summary>Active while its quest is accepted; on completion it sends its out-signals.</summary>
    public abstract class QuestPartActivable : QuestPart
    {
        public List<string> outSignalsCompleted = new List<string>();
        private bool completed;
        protected int enableTick = -1;

        public bool Active => !completed && quest.EverAccepted;

        public override void QuestPartTick()
        {
            if (!Active) return;
            if (enableTick < 0) enableTick = Find.TickManager.TicksGame;
            QuestPartActiveTick();
        }

        protected virtual void QuestPartActiveTick() { }

        protected void Complete()
        {
            completed = true;
            foreach (string signal in outSignalsCompleted)
            {
                Find.SignalManager.SendSignal(new Signal(signal));
            }
        }
    }

    public class QuestPart_Delay : QuestPartActivable
    {
        public int delayTicks;
        public string expiryInfoPart;
        public string expiryInfoPartTip;
        public string inspectString;
        public bool isBad;

        public int TicksLeft => enableTick < 0 ? delayTicks : delayTicks - (Find.TickManager.TicksGame - enableTick);

        protected override void QuestPartActiveTick()
        {
            if (TicksLeft <= 0) Complete();
        }
    }

    public class QuestPart_QuestEnd : QuestPart
    {
        public string inSignal;
        public QuestEndOutcome? outcome;

        public override void Notify_QuestSignalReceived(Signal signal)
        {
            if (signal.tag == inSignal) quest.End(outcome ?? QuestEndOutcome.Unknown);
        }
    }

    public class QuestManager
    {
        private readonly List<Quest> quests = new List<Quest>();
        public List<Quest> QuestsListForReading => quests;
        public void Add(Quest quest) => quests.Add(quest);
    }

    public static class QuestUtility
    {
        /// <summary>
        /// The points argument is ignored and the slate starts empty, unlike the game, which puts
        /// the points into the slate for the script to read.
        /// </summary>
        public static Quest GenerateQuestAndMakeAvailable(QuestScriptDef root, float points)
        {
            Quest quest = QuestGen.QuestGen.Generate(root, new Slate());
            if (quest != null) Find.QuestManager.Add(quest);
            return quest;
        }
    }

    /// <summary>The quest journal; DoWindowContents draws the selected quest's details.</summary>
    public class MainTabWindow_Quests : Window
    {
        private Quest selected;

        public void Select(Quest quest) => selected = quest;

        public override void DoWindowContents(Rect inRect) => DoSelectedQuestInfo(inRect);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoSelectedQuestInfo(Rect rect)
        {
            if (selected != null) Widgets.Label(rect, selected.name + ": " + selected.description);
        }
    }

    public class DebugActionsQuests
    {
        /// <summary>One node per quest script, each generating that quest.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<LudeonTK.DebugActionNode> GenerateQuest()
        {
            return DefDatabase<QuestScriptDef>.AllDefs.Select(def => new LudeonTK.DebugActionNode(def.defName, LudeonTK.DebugActionType.Action,
                () => QuestUtility.GenerateQuestAndMakeAvailable(def, 100f))).ToList();
        }
    }
}

namespace RimWorld.QuestGen
{
    public class Slate { }

    public abstract class QuestNode
    {
        protected abstract bool TestRunInt(Slate slate);
        protected abstract void RunInt();
        public bool TestRun(Slate slate) => TestRunInt(slate);
        public void Run() => RunInt();
    }

    /// <summary>Builds a quest from its script; the quest under construction sits in a static field.</summary>
    public static class QuestGen
    {
        private static Quest quest;
        public static Slate slate;
        public static readonly List<Rule> questNameRules = new List<Rule>();
        public static readonly List<Rule> questDescriptionRules = new List<Rule>();

        /// <summary>Returns null when the script's root node cannot run now.</summary>
        public static Quest Generate(QuestScriptDef root, Slate vars)
        {
            if (!root.root.TestRun(vars)) return null;
            quest = new Quest { id = Find.UniqueIDsManager.GetNextQuestID(), root = root };
            slate = vars;
            questNameRules.Clear();
            questDescriptionRules.Clear();
            root.root.Run();
            Quest result = quest;
            quest = null;
            return result;
        }

        public static void AddQuestNameRules(List<Rule> rules) => questNameRules.AddRange(rules);
        public static void AddQuestDescriptionRules(List<Rule> rules) => questDescriptionRules.AddRange(rules);
        public static string GenerateNewSignal(string signalString) => "Quest" + quest.id + "." + signalString;
    }
}

namespace Verse.Grammar
{
    public abstract class Rule
    {
        public string keyword;
    }

    public class Rule_String : Rule
    {
        public string output;
        public Rule_String(string keyword, string output) { this.keyword = keyword; this.output = output; }
    }
}

namespace Verse
{
    public struct Signal
    {
        public string tag;
        public Signal(string tag) { this.tag = tag; }
    }

    /// <summary>Hands each signal to every quest still running.</summary>
    public class SignalManager
    {
        public void SendSignal(Signal signal)
        {
            foreach (Quest quest in Find.QuestManager.QuestsListForReading.Where(q => !q.Historical).ToList())
            {
                quest.Notify_SignalReceived(signal);
            }
        }
    }

    public class LetterDef : Def { }

    public class MessageTypeDef : Def { }

    public abstract class Letter : IExposable, ILoadReferenceable
    {
        public int ID;
        public LetterDef def;
        public TaggedString Label;
        public Faction relatedFaction;
        public LookTargets lookTargets;

        public virtual void OpenLetter() { }
        public virtual void ExposeData() { }
        public string GetUniqueLoadID() => "Letter_" + ID;
    }

    public abstract class ChoiceLetter : Letter
    {
        public string title;
        public TaggedString Text;
        public Quest quest;

        public virtual bool ShouldAutomaticallyOpenLetter => false;
        public abstract IEnumerable<DiaOption> Choices { get; }

        protected DiaOption Option_Close => new DiaOption("Close") { action = () => Find.LetterStack.RemoveLetter(this), resolveTree = true };
        protected DiaOption Option_Postpone => new DiaOption("PostponeLetter") { resolveTree = true };

        /// <summary>Shows the text with the current choices in a dialog.</summary>
        public override void OpenLetter()
        {
            Find.WindowStack.Add(new Dialog_NodeTree(new DiaNode(Text) { options = Choices.ToList() }) { letter = this });
        }
    }

    public class StandardLetter : ChoiceLetter
    {
        public override IEnumerable<DiaOption> Choices => new[] { Option_Close };
    }

    public class LetterStack
    {
        private readonly List<Letter> letters = new List<Letter>();
        public List<Letter> LettersListForReading => letters;

        /// <summary>
        /// delayTicks and playSound are ignored, so the letter is added at once and silently. The
        /// game holds a delayed letter in a queue and plays the arrival sound of the letter's def.
        /// </summary>
        public void ReceiveLetter(Letter let, string debugInfo = null, int delayTicks = 0, bool playSound = true)
        {
            let.ID = Find.UniqueIDsManager.GetNextLetterID();
            letters.Add(let);
            if (let is ChoiceLetter choice && choice.ShouldAutomaticallyOpenLetter) choice.OpenLetter();
        }

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null, Faction relatedFaction = null, Quest quest = null)
        {
            ReceiveLetter(new StandardLetter { Label = label, title = label, Text = text, def = textLetterDef, lookTargets = lookTargets, relatedFaction = relatedFaction, quest = quest });
        }

        public void RemoveLetter(Letter let) => letters.Remove(let);
    }

    public class DiaOption
    {
        public string text;
        public Action action;
        public bool resolveTree;
        public bool disabled;
        public string disabledReason;

        public DiaOption(string text) { this.text = text; }

        public void Disable(string newDisabledReason)
        {
            disabled = true;
            disabledReason = newDisabledReason;
        }

        /// <summary>What a click does: nothing when disabled, else the action, then the dialog closes if asked.</summary>
        public void Activate(Dialog_NodeTree dialog)
        {
            if (disabled) return;
            action?.Invoke();
            if (resolveTree) Find.WindowStack.TryRemove(dialog);
        }
    }

    public class DiaNode
    {
        public string text;
        public List<DiaOption> options = new List<DiaOption>();
        public DiaNode(TaggedString text) { this.text = text; }
    }

    public abstract class Window
    {
        public virtual void DoWindowContents(Rect inRect) { }
    }

    public class Dialog_NodeTree : Window
    {
        public DiaNode curNode;
        public Letter letter;
        public Dialog_NodeTree(DiaNode nodeRoot) { curNode = nodeRoot; }
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();
        public List<Window> Windows => windows;
        public void Add(Window window) => windows.Add(window);
        public bool TryRemove(Window window) => windows.Remove(window);
    }

    public static class Messages
    {
        public static readonly List<string> Shown = new List<string>();

        public static void Message(string text, MessageTypeDef def, bool historical = true) => Shown.Add(text);
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) => Shown.Add(text);
    }

    /// <summary>
    /// Draws nothing: Drawn records each label, a button or checkbox whose label is in Clicks
    /// reports a click, and a slider takes the value queued for its place in SliderInput.
    /// </summary>
    public static class Widgets
    {
        public static readonly List<string> Drawn = new List<string>();
        public static readonly HashSet<string> Clicks = new HashSet<string>();
        public static readonly Dictionary<int, float> SliderInput = new Dictionary<int, float>();

        public static void Label(Rect rect, string label) => Drawn.Add(label);

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            Drawn.Add("[" + label + "]");
            return Clicks.Remove(label);
        }

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) { }
        public static void EndScrollView() { }
    }

    public class Listing_Standard
    {
        private int sliders;

        public void Begin(Rect rect) => sliders = 0;
        public void End() { }
        public void Gap(float gapHeight = 12f) { }
        public void GapLine(float gapHeight = 12f) => Widgets.Drawn.Add("----");
        public void Label(string label) => Widgets.Drawn.Add(label);

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (Widgets.Clicks.Remove(label)) checkOn = !checkOn;
            Widgets.Drawn.Add((checkOn ? "[x] " : "[ ] ") + label);
        }

        public float Slider(float val, float min, float max)
        {
            if (Widgets.SliderInput.TryGetValue(sliders++, out float input))
            {
                val = Mathf.Clamp(input, min, max);
            }
            Widgets.Drawn.Add($"  slider {val} ({min}..{max})");
            return val;
        }
    }
}

namespace Verse.Sound
{
    public class SoundDef : Def { }

    public struct SoundInfo
    {
        public TargetInfo target;
        public static implicit operator SoundInfo(TargetInfo source) => new SoundInfo { target = source };
    }

    public static class SoundStarter
    {
        public static readonly List<string> Played = new List<string>();
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) => Played.Add(soundDef.defName);
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) => Played.Add(soundDef.defName);
    }
}

namespace LudeonTK
{
    public enum DebugActionType { Action, ToolMap }

    [Flags]
    public enum AllowedGameStates { Invalid = 0, Entry = 1, Playing = 2, WorldRenderedNow = 4, IsCurrentlyOnMap = 8, HasGameCondition = 16, PlayingOnMap = Playing | IsCurrentlyOnMap }

    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute : Attribute
    {
        public string category;
        public string name;
        public DebugActionType actionType = DebugActionType.Action;
        public AllowedGameStates allowedGameStates = AllowedGameStates.Playing;
        public DebugActionAttribute(string category = null, string name = null) { this.category = category; this.name = name; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TweakValue : Attribute
    {
        public TweakValue(string category, float min = 0f, float max = 100f) { }
    }

    public class DebugActionNode
    {
        public string label;
        public DebugActionType actionType;
        public Action action;
        public DebugActionNode(string label, DebugActionType actionType = DebugActionType.Action, Action action = null)
        {
            this.label = label;
            this.actionType = actionType;
            this.action = action;
        }
    }
}
