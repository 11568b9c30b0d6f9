// Stand-in for the game's CasePanelController (the case board): only the members the plug-in uses.
using UnityEngine;
public class CasePanelController : MonoBehaviour
{
    public static CasePanelController Instance;
    public ViewportMouseOver caseboardMO;
}
