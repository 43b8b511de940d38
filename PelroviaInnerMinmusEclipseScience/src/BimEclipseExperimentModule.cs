/*
 * Runs a one-shot eclipse experiment on a part and serves as the game's science data container for
 * its result. Each frame, Update reads the state that EclipseScienceTracker publishes for the
 * configured pair and checks location, obscuration and eclipse kind. It then sets the run button's
 * visibility and label, and hides the run buttons of the matching stock experiment while any copy
 * of this experiment on the part sees an eclipse. A run opens the part's stock animation modules
 * in a coroutine, then builds ScienceData with result text from BIM_ECLIPSE_RESULT config nodes
 * and shows the result dialog, whose callbacks keep, discard, transmit or hand the data to a lab.
 * Once the data is gone, an animation this run opened is closed again unless another run still
 * uses it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using KSP.UI.Screens.Flight.Dialogs;
using KSP.Localization;
using UnityEngine;

namespace Pelrovia.InnerMinmus.EclipseScience {
    public sealed class BimEclipseExperimentModule : PartModule, IScienceDataContainer {
        private const string Prefix = "[bIM EclipseScience] ";
        [KSPField] public string experimentID = "";
        [KSPField] public string bimPair = "";
        /// <summary>
        /// Used both as the data amount of every result and as the cap of a newly created subject.
        /// </summary>
        [KSPField] public float bimScienceCap = 100;
        [KSPField] public string bimTitleLocKey = "";
        /// <summary>
        /// A fraction from 0 to 1 of the sun's disc, compared against the tracker's obscuration;
        /// 0.05 means 5% covered.
        /// </summary>
        [KSPField] public float bimMinObscuration = 0.05f;
        [KSPField] public float bimXmitDataScalar = 1;
        [KSPField] public bool bimRequireEVA;
        [KSPField] public bool bimRequireCrew;
        [KSPField] public bool bimRequireTotality;

        /// <summary>
        /// A non-empty list means a result is held: it hides the run button, shows the review
        /// button and, for other copies on the part, keeps the animation open.
        /// </summary>
        private List<ScienceData> data = new List<ScienceData>();
        [KSPField(isPersistant = true)] public bool bimHasData;
        [KSPField(isPersistant = true)] public float bimStoredAmount;
        [KSPField(isPersistant = true)] public string bimStoredSubjectId = "";
        // One-shot experiments open their own on-demand Fx, like stock. The marker
        // records that THIS run opened it, keeping experiments on other parts untouched.
        [KSPField(isPersistant = true)] public bool bimOpenedFx;

        /// <summary>
        /// Static, so it is shared by all instances; it is filled once on the first ResultText call
        /// and keyed by each node's name value.
        /// </summary>
        private static Dictionary<string, ConfigNode> results;

        public override void OnLoad(ConfigNode node) {
            base.OnLoad(node);
            // Rebuilds the single stored result only when the list is still empty; the amount
            // comes from the save, while the title and result text are recomputed from the current
            // config and language.
            if (bimHasData && data.Count == 0 && !string.IsNullOrEmpty(bimStoredSubjectId))
                data.Add(new ScienceData(bimStoredAmount, 1f, bimXmitDataScalar, 0f, bimStoredSubjectId,
                    DisplayTitle(), false, part.flightID, ResultText()));
        }

        public override void OnSave(ConfigNode node) {
            base.OnSave(node);
            // Only data[0] is persisted; any further entries added by ReturnData or OnKeep are not
            // saved. The game has written the persistent fields before OnSave, so the refreshed
            // values are set on the node too.
            bimHasData = data.Count > 0;
            if (bimHasData) { bimStoredAmount = data[0].dataAmount; bimStoredSubjectId = data[0].subjectID; }
            node.SetValue("bimHasData", bimHasData); node.SetValue("bimStoredAmount", bimStoredAmount);
            node.SetValue("bimStoredSubjectId", bimStoredSubjectId);
        }

        public override string GetInfo() {
            return Localizer.Format("#LOC_PELROVIA_INNERMINMUS_SCI_ECLIPSE_PartInfo"); }

        private string DisplayTitle() {
            return string.IsNullOrEmpty(bimTitleLocKey) ? experimentID : Localizer.Format(bimTitleLocKey);
        }
        /// <summary>
        /// For example, experimentID "bimEclipseGoo" with pair "KerbinMun" gives
        /// "bimEclipseGoo@KerbinMun".
        /// </summary>
        private string SubjectId() { return experimentID + "@" + bimPair; }

        private string ResultText() {
            if (results == null) {
                results = new Dictionary<string, ConfigNode>();
                // Nodes without a name are skipped, and a later node with the same name replaces
                // the earlier one.
                if (GameDatabase.Instance != null) foreach (ConfigNode node in
                    GameDatabase.Instance.GetConfigNodes("BIM_ECLIPSE_RESULT")) {
                    var n = node.GetValue("name");
                    if (!string.IsNullOrEmpty(n)) results[n] = node;
                }
                Debug.Log(Prefix + "result texts loaded: " + results.Count);
            }
            // Strips the "bimEclipse" prefix so that, for example, "bimEclipseGoo" at "KerbinMun"
            // looks up "Goo_KerbinMun"; a miss logs a warning on every call and yields empty text.
            string exp = experimentID.StartsWith("bimEclipse", StringComparison.Ordinal)
                ? experimentID.Substring("bimEclipse".Length) : experimentID;
            string key = exp + "_" + bimPair;
            ConfigNode rec;
            if (!results.TryGetValue(key, out rec)) {
                Debug.LogWarning(Prefix + "no result text for " + key);
                return "";
            }
            // rec.GetValue is the lookup, so the language code names a value inside the result
            // node.
            return EclipseResultLanguage.Select(Localizer.CurrentLanguage, rec.GetValue);
        }

        // Published state from the tracker, which owns the only geometry
        // implementation.
        private EclipseScienceTracker.PairState CurrentState() {
            // If there is no tracker or the pair is unpublished, the default state is returned:
            // not eligible, Kind None, obscuration 0.
            EclipseScienceTracker.PairState state = new EclipseScienceTracker.PairState();
            if (EclipseScienceTracker.Instance != null) EclipseScienceTracker.Instance.TryGet(bimPair, out state);
            return state;
        }

        /// <summary>
        /// Read by other copies on the same part in UpdateStockButtons to decide whether stock
        /// buttons are hidden.
        /// </summary>
        private bool eclipseActive;

        private bool LocationOk() {
            // EVA takes precedence when both flags are set; with neither flag, any vessel passes.
            if (bimRequireEVA) return vessel != null && vessel.isEVA;
            if (bimRequireCrew) return vessel != null && !vessel.isEVA && vessel.GetCrewCount() > 0;
            return vessel != null;
        }

        private bool Eligible(out string reason) {
            reason = "";
            // With neither requirement flag set, this can only fail for a missing vessel, yet it
            // still reports the crewed-vessel message.
            if (!LocationOk()) { reason = bimRequireEVA ? "Requires an EVA Kerbal." : "Requires a crewed vessel."; return false; }
            var state = CurrentState();
            if (!state.Eligible) { reason = "No qualifying eclipse right now."; return false; }
            if (state.Obscuration < bimMinObscuration) {
                // With a minimum of 0.05 and an obscuration of 0.037, this reads "needs 5% of
                // Kerbol covered, now 3%.".
                reason = "needs " + Math.Round(bimMinObscuration * 100) + "% of Kerbol covered, now "
                    + Math.Floor(state.Obscuration * 100) + "%.";
                return false;
            }
            // An annular eclipse satisfies the totality requirement as well.
            if (bimRequireTotality && state.Kind != EclipseKind.Total && state.Kind != EclipseKind.Annular) {
                reason = "Requires totality/annularity."; return false;
            }
            return true;
        }

        public override void OnStart(StartState startState) {
            base.OnStart(startState);
            Events["BimDeploy"].guiName = DisplayTitle();
        }

        /// <summary>
        /// int.MinValue never equals a computed percent, so the first Update always writes the
        /// label; -1 marks the eligible case.
        /// </summary>
        private int labelPercent = int.MinValue;

        public void Update() {
            if (!HighLogic.LoadedSceneIsFlight || Events == null || Events["BimDeploy"] == null) return;
            string reason;
            bool ok = Eligible(out reason);
            var state = CurrentState();
            // True when the run is allowed, and also when the tracker reports an eligible eclipse
            // that falls short on obscuration or kind, so the button stays visible with its
            // shortfall label.
            eclipseActive = ok || (LocationOk() && state.Eligible);
            var deploy = Events["BimDeploy"];
            deploy.active = data.Count == 0 && eclipseActive && !deploying;
            // An obscuration of 0.037 gives 3 and the label "Title (5% eclipse needed, now 3%)";
            // the label is rebuilt only when this number changes.
            int percent = ok ? -1 : (int)Math.Floor(
                Math.Max(0.0, Math.Min(1.0, state.Obscuration)) * 100);
            if (percent != labelPercent) {
                labelPercent = percent;
                deploy.guiName = ok ? DisplayTitle() : DisplayTitle() + " (" + Math.Round(
                    bimMinObscuration * 100) + "% eclipse needed, now " + percent + "%)";
            }
            Events["BimReview"].active = data.Count > 0;
            UpdateStockButtons();
            // After-use retraction, as stock one-shot experiments do: close THIS
            // run's own airlock/radiator once its data is gone. No marker, or
            // another experiment/copy of ours still holds data, and the Fx
            // stays untouched.
            if (bimOpenedFx && !deploying && data.Count == 0 && !FxInUse()) {
                bimOpenedFx = false;
                StartCoroutine(MoveFx(FxModules(), 0));
            }
        }

        // Every scalar experiment animation reachable from one of this experiment's
        // own stock ModuleScienceExperiment twins' deploy indices.
        private List<IScalarModule> FxModules() {
            // Stays empty when the experiment has no stock twin; the Contains check keeps a module
            // reachable from several twins or indices from being listed twice.
            var list = new List<IScalarModule>();
            string stock;
            if (part == null || !StockExperiment.TryGetValue(experimentID, out stock)) return list;
            foreach (PartModule module in part.Modules) {
                var exp = module as ModuleScienceExperiment;
                if (exp == null || exp.experimentID != stock || exp.fxModuleIndices == null) continue;
                foreach (int index in exp.fxModuleIndices)
                    if (index >= 0 && index < part.Modules.Count) {
                        var scalar = part.Modules[index] as IScalarModule;
                        if (scalar != null && !list.Contains(scalar)) list.Add(scalar);
                    }
            }
            return list;
        }

        // Data in hand or a run in progress, by any copy of this experiment or a
        // stock ModuleScienceExperiment of its type: the Fx then stays open.
        private bool FxInUse() {
            string stock;
            // For an ID with no stock twin, stock stays null and only copies of this module are
            // checked.
            StockExperiment.TryGetValue(experimentID, out stock);
            foreach (PartModule module in part.Modules) {
                var ours = module as BimEclipseExperimentModule;
                if (ours != null && ours != this && ours.experimentID == experimentID
                    && (ours.deploying || ours.data.Count > 0)) return true;
                var stockModule = module as ModuleScienceExperiment;
                if (stockModule != null && stockModule.experimentID == stock && stockModule.Deployed) return true;
            }
            return false;
        }

        private static IEnumerator MoveFx(List<IScalarModule> fx, float target) {
            // 10 s ends whatever a frozen or looping game left unfinished, in either
            // direction; the mouth stops where it is then, never shut on a Kerbal.
            float until = Time.time + 10f;
            // Each frame, every module more than 0.01 from the target that can move is told to
            // move; the loop ends once all are within tolerance, the list is empty, or the 10 s
            // pass.
            while (fx.Count > 0 && Time.time < until) {
                bool all = true;
                foreach (var scalar in fx) {
                    if (Mathf.Abs(scalar.GetScalar - target) >= 0.01f) {
                        all = false;
                        if (scalar.CanMove) scalar.SetScalar(target);
                    }
                }
                if (all) break;
                yield return null;
            }
        }

        // -------------------------------------------------------- stock experiment buttons
        // The stock twins' run buttons are hidden while an eclipse window is open
        // and shown again once it closes.

        private sealed class Visibility { public bool Focused, Unfocused; }
        /// <summary>
        /// Keyed weakly by the stock event, so an entry lives only as long as the event does;
        /// static, so all instances share the first-captured visibility.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BaseEvent, Visibility>
            stockOriginal = new System.Runtime.CompilerServices.ConditionalWeakTable<BaseEvent, Visibility>();

        // The stock run buttons.
        private static readonly string[] StockRunEvents = { "DeployExperiment", "DeployExperimentExternal" };
        /// <summary>
        /// Maps this mod's experiment IDs to stock twin IDs; IDs missing here get neither button
        /// hiding nor animation handling.
        /// </summary>
        private static readonly Dictionary<string, string> StockExperiment = new Dictionary<string, string> {
            { "bimEclipseCrew", "crewReport" }, { "bimEclipseEVA", "evaReport" },
            { "bimEclipseSurfaceSample", "surfaceSample" }, { "bimEclipseTemperature", "temperatureScan" },
            { "bimEclipseGoo", "mysteryGoo" }, { "bimEclipseMaterials", "mobileMaterialsLab" },
            { "bimEclipseInfrared", "infraredTelescope" } };

        private void UpdateStockButtons() {
            string stockId;
            if (part == null || !StockExperiment.TryGetValue(experimentID, out stockId)) return;
            bool hide = false;
            foreach (PartModule module in part.Modules) {
                var ours = module as BimEclipseExperimentModule;
                // Any copy with the same experimentID on the part that reports an active eclipse
                // is enough to hide the stock buttons.
                if (ours != null && ours.experimentID == experimentID && ours.eclipseActive) { hide = true; break; }
            }
            SetStockHidden(stockId, hide);
        }

        // The originals are saved when first hidden and restored when shown
        // again or on destruction.
        private void SetStockHidden(string stockId, bool hide) {
            foreach (PartModule module in part.Modules) {
                var exp = module as ModuleScienceExperiment;
                if (exp == null || exp.experimentID != stockId) continue;
                foreach (string name in StockRunEvents) {
                    var evt = exp.Events[name];
                    if (evt == null) continue;
                    Visibility was;
                    // An entry is created only when hiding, so showing an event that was never
                    // hidden leaves it untouched; later hides reuse the visibility saved the first
                    // time.
                    if (!stockOriginal.TryGetValue(evt, out was)) {
                        if (!hide) continue;
                        was = new Visibility { Focused = evt.guiActive, Unfocused = evt.guiActiveUnfocused };
                        stockOriginal.Add(evt, was);
                    }
                    // Hiding forces both flags off; showing restores exactly what was saved.
                    evt.guiActive = !hide && was.Focused;
                    evt.guiActiveUnfocused = !hide && was.Unfocused;
                }
            }
        }

        private void OnDestroy() {
            string stockId;
            // Restores the saved visibility of this part's stock twin buttons as the module goes
            // away.
            if (part != null && StockExperiment.TryGetValue(experimentID, out stockId)) SetStockHidden(stockId, false);
        }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, unfocusedRange = 4,
            guiName = "Run Eclipse Experiment")]
        public void BimDeploy() {
            string reason;
            // Rechecked on click, since the state may have changed since the last Update.
            if (!Eligible(out reason)) {
                ScreenMessages.PostScreenMessage(DisplayTitle() + ": " + reason, 4f,
                    ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            // Prevents a second coroutine while the first is still opening the animation.
            if (deploying) return;
            StartCoroutine(Deploy());
        }

        private bool deploying;

        private IEnumerator Deploy() {
            deploying = true;
            // Open on demand, as stock experiments do: the airlock / radiator rolls out
            // while the sensor records.
            var fx = FxModules();
            // The marker is set only if some module still has to move, so an animation already
            // open stays under the control of whichever run or stock experiment opened it.
            bool moving = false;
            foreach (var scalar in fx)
                if (Mathf.Abs(scalar.GetScalar - 1) >= 0.01f) moving = true;
            if (moving) {
                bimOpenedFx = true;
                yield return StartCoroutine(MoveFx(fx, 1));
            }
            // Gather runs once the animation reaches open, or after MoveFx's 10 s limit.
            deploying = false;
            Gather();
        }

        private void Gather() {
            string subjectId = SubjectId();
            var subject = ResearchAndDevelopment.GetSubjectByID(subjectId);
            // An unknown subject is created with the cap and passed to the non-public
            // getScienceSubject through reflection, whose return replaces it; if the method or the
            // R&D instance is missing, the locally built subject remains.
            if (subject == null) {
                subject = new ScienceSubject(subjectId, DisplayTitle(), 1f, 1f, bimScienceCap);
                if (ResearchAndDevelopment.Instance != null) {
                    var getScienceSubject = typeof(ResearchAndDevelopment).GetMethod("getScienceSubject",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic);
                    if (getScienceSubject != null) subject = (ScienceSubject)getScienceSubject.Invoke(
                        ResearchAndDevelopment.Instance, new object[] { subject });
                }
            }
            string resultText = ResultText();
            // Holds the full cap as its data amount, with no lab boost, and is tagged with this
            // part's flight ID.
            var science = new ScienceData(bimScienceCap, 1f, bimXmitDataScalar, 0f, subjectId,
                DisplayTitle(), false, part.flightID, resultText);
            // Clearing first keeps exactly one result per run.
            data.Clear(); data.Add(science);
            Debug.Log(Prefix + "deployed " + experimentID + " at " + bimPair
                + " (obscuration tracked by EclipseScienceTracker)");
            ReviewDataItem(science);
        }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, unfocusedRange = 4,
            guiName = "Review Eclipse Data", active = false)]
        public void BimReview() { if (data.Count > 0) ReviewDataItem(data[0]); }

        // ------------------------------------------------------------------ data contract

        public ScienceData[] GetData() { return data.ToArray(); }
        public int GetScienceCount() { return data.Count; }
        public bool IsRerunnable() { return true; }

        /// <summary>
        /// Both this and OnKeep skip data already in the list, so the same result is never held
        /// twice.
        /// </summary>
        public void ReturnData(ScienceData d) { if (!data.Contains(d)) data.Add(d); }
        public void DumpData(ScienceData d) { data.Remove(d); }

        public void ReviewData() { foreach (var d in data.ToArray()) ReviewDataItem(d); }

        public void ReviewDataItem(ScienceData d) {
            // The page uses this experiment's transmit scalar, no lab boost, and the four
            // callbacks below for discard, keep, transmit and lab.
            ExperimentsResultDialog.DisplayResult(new ExperimentResultDialogPage(part, d,
                bimXmitDataScalar, 0f, false, "", true, new ScienceLabSearch(vessel, d),
                new Callback<ScienceData>(OnDiscard), new Callback<ScienceData>(OnKeep),
                new Callback<ScienceData>(OnTransmit), new Callback<ScienceData>(OnSendToLab)));
        }
        private void OnDiscard(ScienceData d) { data.Remove(d); }
        private void OnKeep(ScienceData d) { if (!data.Contains(d)) data.Add(d); }
        private void OnTransmit(ScienceData d) {
            var tx = vessel.FindPartModulesImplementing<IScienceDataTransmitter>();
            // The first transmitter found gets the data, and the data is removed only when a
            // transmitter exists; otherwise it stays held and a message appears.
            if (tx != null && tx.Count > 0) { tx[0].TransmitData(new List<ScienceData> { d }); data.Remove(d); }
            else ScreenMessages.PostScreenMessage("No transmitter available.", 4,
                ScreenMessageStyle.UPPER_LEFT);
        }
        private void OnSendToLab(ScienceData d) {
            var labs = vessel.FindPartModulesImplementing<ModuleScienceLab>();
            // With no lab aboard the data stays held; otherwise it is removed and handed to the
            // first lab, whose callback returns it to this list through OnKeep.
            if (labs == null || labs.Count == 0) return;
            data.Remove(d);
            labs[0].StartCoroutine(labs[0].ProcessData(d, new Callback<ScienceData>(OnKeep)));
        }
    }
}
