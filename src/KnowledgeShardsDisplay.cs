/*
 * Keeps a running integer total and shows it as text formatted with "N0", which adds group
 * separators and drops decimals; for example, 12345 shows as 12,345 in an English culture.
 */
using UnityEngine;
using TMPro;

public class KnowledgeShardsDisplay : MonoBehaviour {
    [SerializeField] private TextMeshProUGUI ksValueTm;

    private int value;

    public void SetKnowledgeShardsTo(int value) {
        this.value = value;
        ksValueTm.text = this.value.ToString("N0");
    }

    public void AddKnowledgeShards(int value) {
        this.value += value;
        ksValueTm.text = this.value.ToString("N0");
    }
}
