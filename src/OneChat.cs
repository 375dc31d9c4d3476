/*
 * One chat bubble that limits itself to the parent content width minus 100 and opens the sender's
 * profile when its icon is clicked.
 */
using UnityEngine;
using LitJson;
using UnityEngine.UI;
using TMPro;

public class OneChat : MonoBehaviour
{
    public ContentSizeFitter contentSizeFitter;
    public RectTransform contentRect;
    public RectTransform bubbleRect;
    public RectTransform selfRect;
    public int id;
    public TextMeshProUGUI uname;
    public TextMeshProUGUI text;
    public Image icon;

    void Start(){
        contentRect = transform.parent.GetComponent<RectTransform>();
    }

    void Update()
    {
        // Once the bubble reaches content width minus 100, the fitter stops sizing the width and
        // the bubble is fixed at that width. For example, content 500 gives a bubble 400 wide, and
        // the row height becomes the bubble height plus 40. Below that limit, the width follows
        // the text's preferred size.
        if(contentRect.rect.width <= bubbleRect.rect.width + 100){
            contentSizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            bubbleRect.sizeDelta = new Vector2(contentRect.rect.width - 100,bubbleRect.sizeDelta.y);
            selfRect.sizeDelta = new Vector2(selfRect.rect.width,bubbleRect.sizeDelta.y + 40);
            return;
        }
        contentSizeFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    public void OnIconClick(){
        ChatView.self.information.SetActive(true);
        InformationBox.self.isFri = Client.userData["friList"].ContainsKey(id.ToString());
        // isAdmin is always set here, so the remove button shows for every user except the current
        // one.
        InformationBox.self.isAdmin = true;
        InformationBox.self.id = id;
        InformationBox.self.Init();
    }
}
