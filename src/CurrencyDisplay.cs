/*
 * Keeps a whole-number currency amount and, after each set or add, rewrites the linked label with
 * it in thousands-grouped "N0" format.
 */
using TMPro;
using UnityEngine;

public class CurrencyDisplay : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI currencyText;

    int value;

    public void SetCurrencyTo(int value)
    {
        this.value = value;
        currencyText.text = this.value.ToString("N0");
    }

    public void AddCurrency(int value)
    {
        this.value += value;
        currencyText.text = this.value.ToString("N0");
    }
}
