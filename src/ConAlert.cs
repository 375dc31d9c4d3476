/*
 * Polls the client's connection flag each frame and, when it is lost, shows a reconnect box and
 * disables input on the sign-in panel, or on sign-up when sign-in is hidden. Reconnect retries the
 * same connection. On success it sets the flag, hides the box and restores input, and Client's
 * Update then restarts its receive thread.
 */
using UnityEngine;
using UnityEngine.UI;
using LitJson;

public class ConAlert : MonoBehaviour
{
    public CanvasGroup signin;
    public CanvasGroup signup;
    public GameObject box;

    public static ConAlert self;

    void Start()
    {
        self = this;
        box.SetActive(false);
    }

    private void Update()
    {
        if (!Client.isConnect)
            Show();
    }

    public void Show()
    {
        // Returning early while the box is open keeps the per-frame polling from repeating the
        // panel changes.
        if (box.activeSelf)
        {
            return;
        }
        box.SetActive(true);

        if (signin.gameObject.activeSelf)
        {
            signin.interactable = false;
            signin.blocksRaycasts = false;
        }
        else
        {
            signup.interactable = false;
            signup.blocksRaycasts = false;
        }
    }

    public void Reconnect()
    {
        if (Client.client.Connect() == false)
            return;
        Client.isConnect = true;
        box.SetActive(false);
        if (signin.gameObject.activeSelf)
        {
            signin.interactable = true;
            signin.blocksRaycasts = true;
        }
        else
        {
            signup.interactable = true;
            signup.blocksRaycasts = true;
        }
    }
}
