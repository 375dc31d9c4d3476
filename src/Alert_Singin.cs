/*
 * A popup that hides itself at start and again when its button is pressed.
 */
using UnityEngine;

public class Alert_Singin : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        gameObject.SetActive(false);
    }

    public void OnbtnPress()
    {
        gameObject.SetActive(false);
    }    
}
