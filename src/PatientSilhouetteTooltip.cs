/*
 * Shows a hover tooltip for one patient of the patients menu. Display fetches the patient by index
 * and picks a frame sprite and accent color from uniqueness or quality. It then fills the portrait
 * and name, moves the tooltip and fires the animator's show trigger, while Hide fires the hide
 * trigger. The constructor finds children by exact name, so the prefab needs those children.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PatientSilhouetteTooltip
{
    private PatientsMenu _patientsMenu;

    private UIGraphicsScriptableObject _uiGraphicsSo;
    private RectTransform _rt;
    private Animator _animator;
    private Image _portrait;
    private TextMeshProUGUI _nameTm;
    private Image _frame, _colorableBar;
    private GameObject _uniquePatientSection;

    public void Display(int patientIndex, Vector2 pos)
    {
        Patient patient = _patientsMenu.GetPatient(patientIndex);
        _uniquePatientSection.SetActive(patient.IsUnique);

        // A unique patient gets the unique frame and the charged-instant color whatever its
        // quality.
        if (patient.IsUnique)
        {
            _frame.sprite = _uiGraphicsSo.uniquePatientQualityGraphics.portraitFrame;
            ColorColorables(_uiGraphicsSo.chargedInstant);
        }
        else
        {
            // Quality is cast to an int and used as an index into the per-quality graphics array,
            // so every quality value needs an entry there.
            _frame.sprite = _uiGraphicsSo.patientToggleGraphicsPerQuality[(int)patient.Quality].portraitFrame;
            // Quality 0 uses plain title white instead of a quality color.
            ColorColorables(patient.Quality == 0 ? _uiGraphicsSo.titleWhite : _uiGraphicsSo.GetQualityColor(patient.Quality));
        }

        _portrait.sprite = patient.PatientGraphics.Portrait;
        // Unique patients show a localized name, and others show their stored name.
        _nameTm.text = patient.IsUnique ? LocUtility.Instance.GetLocStringText(patient) : patient.Name;
        // pos is applied in the tooltip's anchored coordinates.
        _rt.anchoredPosition = pos;
        _animator.SetTrigger("show");
    }

    public void Hide()
    {
        _animator.SetTrigger("hide");
    }

    private void ColorColorables(Color color)
    {
        _nameTm.color = color;
        _colorableBar.color = color;
    }

    public PatientSilhouetteTooltip(PatientsMenu patientsMenu, RectTransform rt, UIGraphicsScriptableObject uiGraphicsSo)
    {
        _patientsMenu = patientsMenu;
        _uiGraphicsSo = uiGraphicsSo;

        _rt = rt;
        _animator = rt.GetComponent<Animator>();
        _portrait = rt.Find("Portrait").GetComponent<Image>();
        _nameTm = rt.Find("Text").GetComponent<TextMeshProUGUI>();
        _frame = rt.Find("Inner diamond").GetComponent<Image>();
        _colorableBar = rt.Find("Bottom bar").GetComponent<Image>();
        _uniquePatientSection = rt.Find("Unique patient").gameObject;
    }
}
