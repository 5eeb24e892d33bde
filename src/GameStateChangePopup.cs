/*
 * Shows a popup that lists what changed when a saved state was validated: removed synapses, skills
 * and gear, plus notices for patient, shop, skill and mind tree resets. Display takes a hard input
 * lock, rebuilds the text list from a template and fades the panel in. Hide releases that lock and
 * fades the panel out before deactivating it. The two work as a pair, since Hide gives back the
 * lock id that Display stored.
 */
#define ENABLE_LOGS
using UnityEngine;
using DG.Tweening;
using TMPro;
using Mitevel.Patterns;
using Newtonsoft.Json;

public class GameStateChangePopup: MonoBehaviour
{
    [SerializeField] protected GameObject _go;
    [SerializeField] protected CanvasGroup _cg;
    [SerializeField] protected float  _fadeInDur;
    [SerializeField] protected float _fadeOutDur;

    [SerializeField]
    private TextMeshProUGUI _textTemplate;

    protected bool _doesLockInput;

    /// <summary>
    /// Id returned by GameFlowManager for the lock currently held; -1 means none, which lets Hide
    /// release a lock at most once.
    /// </summary>
    protected int _lockId = -1;

    public void Display(SaveStateValidatorResultInfo characterStateValidatorResultInfo)
    {
        // The lock is taken before any text is built and stays held until Hide hands the id back.
        _lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

        // Removes the instances made by an earlier Display while keeping the template, which
        // shares their parent. Unity defers Destroy to the end of the frame, so destroying
        // children while iterating the transform does not disturb the loop.
        foreach (Transform child in _textTemplate.transform.parent)
        {
            if (child != _textTemplate.transform)
                Destroy(child.gameObject);
        }

        // Each list section adds one header instance and then one instance per name, so three
        // removed synapses make four text objects; an empty list adds nothing.
        if(characterStateValidatorResultInfo.ItemPersistenceResult.RemovedSynapse.Count > 0)
        {
            // Copies go into the template's parent and are activated one by one, since the
            // template itself is not switched on here.
            TextMeshProUGUI textInstance = Instantiate<TextMeshProUGUI>(_textTemplate, _textTemplate.transform.parent);
            textInstance.text = "\n"+LocUtility.Instance.GetLocStringText("gameStateChangePopup_synapsesRemoved")+"\n";
            textInstance.gameObject.SetActive(true);

            foreach(string synapse in characterStateValidatorResultInfo.ItemPersistenceResult.RemovedSynapse)
            {
                TextMeshProUGUI instance = Instantiate<TextMeshProUGUI>(_textTemplate, _textTemplate.transform.parent);
                instance.text = synapse + "\n";
                instance.gameObject.SetActive(true);
            }
        }

        if(characterStateValidatorResultInfo.ItemPersistenceResult.RemovedSkills.Count > 0)
        {
            TextMeshProUGUI textInstance = Instantiate<TextMeshProUGUI>(_textTemplate, _textTemplate.transform.parent);
            // Later headers start with two line breaks to set them apart from the section above.
            textInstance.text = "\n\n" + LocUtility.Instance.GetLocStringText("gameStateChangePopup_skillDisassembled") + "\n";
            textInstance.gameObject.SetActive(true);

            foreach(string skill in characterStateValidatorResultInfo.ItemPersistenceResult.RemovedSkills)
            {
                TextMeshProUGUI instance = Instantiate<TextMeshProUGUI>(_textTemplate, _textTemplate.transform.parent);
                instance.text = skill + "\n";
                instance.gameObject.SetActive(true);
            }
        }

        if(characterStateValidatorResultInfo.ItemPersistenceResult.RemovedGear.Count > 0)
        {
            TextMeshProUGUI textInstance = Instantiate<TextMeshProUGUI>(_textTemplate, _textTemplate.transform.parent);
            textInstance.text = "\n\n" + LocUtility.Instance.GetLocStringText("gameStateChangePopup_gearRemoved")+"\n";
            textInstance.gameObject.SetActive(true);

            foreach (string gear in characterStateValidatorResultInfo.ItemPersistenceResult.RemovedGear)
            {
                TextMeshProUGUI instance =  Instantiate<TextMeshProUGUI>(_textTemplate, _textTemplate.transform.parent);
                instance.text = gear + "\n";
                instance.gameObject.SetActive(true);
            }
        }

        // Flag sections add a single notice line with no item list under it.
        if (characterStateValidatorResultInfo.ItemPersistenceResult.PatientResetRequired)
        {
            TextMeshProUGUI textInstance = Instantiate<TextMeshProUGUI>(_textTemplate, _textTemplate.transform.parent);
            textInstance.text = "\n\n" + LocUtility.Instance.GetLocStringText("gameStateChangePopup_newPatients");
            textInstance.gameObject.SetActive(true);
        }


        if (characterStateValidatorResultInfo.ItemPersistenceResult.ShopResetRequired)
        {
            TextMeshProUGUI textInstance = Instantiate<TextMeshProUGUI>(_textTemplate, _textTemplate.transform.parent);
            textInstance.text = "\n\n" + LocUtility.Instance.GetLocStringText("gameStateChangePopup_newShopItems");
            textInstance.gameObject.SetActive(true);
        }

        if (characterStateValidatorResultInfo.AffixPersistenceResult.SkillReforgeRequired)
        {
            TextMeshProUGUI textInstance = Instantiate<TextMeshProUGUI>(_textTemplate, _textTemplate.transform.parent);
            textInstance.text = "\n\n" + LocUtility.Instance.GetLocStringText("gameStateChangePopup_updatedSkills");
            textInstance.gameObject.SetActive(true);
        }

        if (characterStateValidatorResultInfo.MindTreeHasBeenReset)
        {
            TextMeshProUGUI textInstance = Instantiate<TextMeshProUGUI>(_textTemplate, _textTemplate.transform.parent);
            textInstance.text = "\n\n" + LocUtility.Instance.GetLocStringText("gameStateChangePopup_mindTreeReset");
            textInstance.gameObject.SetActive(true);
        }

        _go.SetActive(true);

        // Alpha is reset so each Display fades in from fully transparent.
        _cg.alpha = 0f;
        _cg.DOFade(1f, _fadeInDur);
    }

    public void Hide()
    {
        if(_lockId != -1)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }

        // The panel is only deactivated once the fade-out completes, so it stays visible while it
        // fades.
        _cg.DOFade(0f, _fadeOutDur).OnComplete(
            delegate () {
                _go.SetActive(false);
            }
            );
    }
}
