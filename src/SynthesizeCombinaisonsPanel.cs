using System.Linq;
using TMPro;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.GameData;
using Mitevel.Patterns;
#if ENABLE_LOGS
using Mitevel.Dbg;
#endif

public class SynthesizeCombinaisonsPanel : MonoBehaviour {
    private const string ARROW = "<color=white>   ==>   </color>";

    [SerializeField] private GameObject _menuObject = null;

    [SerializeField] private TextMeshProUGUI _formSynapsesContent = null;
    [SerializeField] private TextMeshProUGUI _effectSynapsesContent = null;
    [SerializeField] private TextMeshProUGUI _efficiencySynapsesContent = null;

    #region monobehavior

    private void Awake() {
        GameDataDatabase database = FindObjectOfType<GameDataDatabase>(true);
        if (database != null) {
            string formFusionList = "";
            string effectFusionList = "";
            string efficiencyFusionList = "";

            SynapseData[] synapses = database.GetSynapses().OrderBy(x => x.Id).OrderBy(x => x.Tier).ToArray();

            Tier lastUsedTierForm = Tier.T0;
            Tier lastUsedTierEffect = Tier.T0;
            Tier lastUsedTierEfficiency = Tier.T0;

            for (int i = 0; i < synapses.Length; i++) {
                if ((int)synapses[i].Tier > (int)Tier.T3) {
                    continue;
                }

                if (synapses[i].type == SynapseType.FORM && synapses[i].canDrop && !synapses[i].tierFusionResultSynapse.NullOrEmpty()) {
                    if ((int)synapses[i].Tier > (int)lastUsedTierForm) {
                        lastUsedTierForm = synapses[i].Tier;
                        formFusionList += "\n";
                    }
                    formFusionList += ("[" + DescriptionParser.GetTierLabelMinified(synapses[i].Tier)) + "] " + "synapseName_".GetLoc(synapses[i].Id) + ARROW + "[" + DescriptionParser.GetTierLabelMinified((Tier)((int)synapses[i].Tier + 2)) + "] " + "synapseName_".GetLoc(synapses[i].tierFusionResultSynapse) + "\n";
                }
                else if (synapses[i].type == SynapseType.EFFECT && synapses[i].canDrop && !synapses[i].tierFusionResultSynapse.NullOrEmpty()) {
                    if ((int)synapses[i].Tier > (int)lastUsedTierEffect) {
                        lastUsedTierEffect = synapses[i].Tier;
                        effectFusionList += "\n";
                    }
                    effectFusionList += ("[" + DescriptionParser.GetTierLabelMinified(synapses[i].Tier)) + "] " + "synapseName_".GetLoc(synapses[i].Id) + ARROW + "[" + DescriptionParser.GetTierLabelMinified((Tier)((int)synapses[i].Tier + 2)) + "] " + "synapseName_".GetLoc(synapses[i].tierFusionResultSynapse) + "\n";
                }
                else if (synapses[i].type == SynapseType.EFFICIENCY && synapses[i].canDrop && !synapses[i].tierFusionResultSynapse.NullOrEmpty()) {
                    if ((int)synapses[i].Tier > (int)lastUsedTierEfficiency) {
                        lastUsedTierEfficiency = synapses[i].Tier;
                        efficiencyFusionList += "\n";
                    }
                    efficiencyFusionList += ("[" + DescriptionParser.GetTierLabelMinified(synapses[i].Tier)) + "] " + "synapseName_".GetLoc(synapses[i].Id) + ARROW + "[" + DescriptionParser.GetTierLabelMinified((Tier)((int)synapses[i].Tier + 2)) + "] " + "synapseName_".GetLoc(synapses[i].tierFusionResultSynapse) + "\n";
                }
            }

            _formSynapsesContent.text = formFusionList;
            _effectSynapsesContent.text = effectFusionList;
            _efficiencySynapsesContent.text = efficiencyFusionList;
        }
    }

    #endregion

    #region public

    public void Display() {
        _menuObject.SetActive(true);
    }

    public void Hide() {
        _menuObject.SetActive(false);
    }
    #endregion
}
