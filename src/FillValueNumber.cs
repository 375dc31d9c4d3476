/*
 * Every frame, writes the target image's fill amount to this object's Text as a whole percentage;
 * for example, 0.42 shows "42".
 */
using UnityEngine;
using UnityEngine.UI;

public class FillValueNumber : MonoBehaviour
{
    public Image TargetImage;
    private void Update()
    {
        float value = TargetImage.fillAmount * 100;
        gameObject.GetComponent<Text>().text = value.ToString("F0");
    }
}
