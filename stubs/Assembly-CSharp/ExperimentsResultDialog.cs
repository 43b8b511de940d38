// Stand-in for the game's experiment result dialog: ExperimentResultDialogPage (one result with its
// keep / discard / transmit / lab callbacks) and ExperimentsResultDialog (the open dialog and its pages).
// The dialog prints each page it shows; the host answers it as a player clicks its buttons.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class ExperimentResultDialogPage
{
    public Part host;
    public ScienceData pageData;
    public string title, resultText;
    public float xmitDataScalar;
    public ScienceLabSearch labSearch;
    public Callback<ScienceData> OnDiscardData, OnKeepData, OnTransmitData, OnSendToLab;

    public ExperimentResultDialogPage(Part host, ScienceData experimentData, float xmitDataScalar, float labDataBoost,
        bool showTransmitWarning, string transmitWarningMessage, bool showResetOption, ScienceLabSearch labSearch,
        Callback<ScienceData> onDiscardData, Callback<ScienceData> onKeepData, Callback<ScienceData> onTransmitData,
        Callback<ScienceData> onSendToLab)
    {
        this.host = host; pageData = experimentData; this.xmitDataScalar = xmitDataScalar; this.labSearch = labSearch;
        OnDiscardData = onDiscardData; OnKeepData = onKeepData; OnTransmitData = onTransmitData; OnSendToLab = onSendToLab;
        title = experimentData.title;
        resultText = experimentData.extraResultString;
    }
}

namespace KSP.UI.Screens.Flight.Dialogs
{
    public class ExperimentsResultDialog
    {
        /// <summary>The open dialog, or null.</summary>
        public static ExperimentsResultDialog Instance { get; private set; }
        public readonly List<ExperimentResultDialogPage> pages = new List<ExperimentResultDialogPage>();
        public ExperimentResultDialogPage currentPage;

        /// <summary>Opens the dialog, or adds the page to the open one; a page for data already shown is shown again.</summary>
        public static ExperimentsResultDialog DisplayResult(ExperimentResultDialogPage page)
        {
            if (Instance == null) Instance = new ExperimentsResultDialog();
            var shown = Instance.pages.Find(p => p.pageData == page.pageData);
            if (shown == null) Instance.pages.Add(shown = page);
            Instance.currentPage = shown;
            Print(shown);
            return Instance;
        }

        static void Print(ExperimentResultDialogPage p)
        {
            var d = p.pageData;
            Debug.Log("[Result dialog] " + p.title + " (" + d.subjectID + "): " + p.resultText + " | "
                + d.dataAmount.ToString(CultureInfo.InvariantCulture) + " Mits, transmit "
                + (p.xmitDataScalar * 100).ToString(CultureInfo.InvariantCulture) + "%"
                + " | buttons: keep, discard, transmit" + (p.labSearch != null && p.labSearch.NextLabForDataFound ? ", lab" : ""));
        }

        public void Keep() { Answer(currentPage.OnKeepData); }
        public void Discard() { Answer(currentPage.OnDiscardData); }
        public void Transmit() { Answer(currentPage.OnTransmitData); }

        /// <summary>Only with a lab for this data on the vessel; otherwise the button is disabled and nothing happens.</summary>
        public void SendToLab()
        {
            if (currentPage.labSearch == null || !currentPage.labSearch.NextLabForDataFound)
            {
                Debug.Log("[Result dialog] no lab for this data: the button is disabled");
                return;
            }
            Answer(currentPage.OnSendToLab);
        }

        /// <summary>The page closes, then its callback runs; the dialog closes with its last page.</summary>
        void Answer(Callback<ScienceData> callback)
        {
            var page = currentPage;
            pages.Remove(page);
            currentPage = pages.Count > 0 ? pages[0] : null;
            if (currentPage == null) Instance = null;
            if (callback != null) callback(page.pageData);
            if (currentPage != null) Print(currentPage);
            else Debug.Log("[Result dialog] closed");
        }
    }
}
