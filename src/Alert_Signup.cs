/*
 * Hides its own object at startup and when its button is pressed.
 */
using UnityEngine;

public class Alert_Signup : MonoBehaviour
{
	void Start()
	{
		gameObject.SetActive(false);
	}

	public void OnbtnPress(){
		gameObject.SetActive(false);
	}
}
