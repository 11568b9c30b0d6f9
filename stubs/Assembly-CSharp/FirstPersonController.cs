// Stand-in for the game's own FirstPersonController: only the members the plug-in uses.
using UnityEngine;
namespace UnityStandardAssets.Characters.FirstPerson;
public class FirstPersonController : MonoBehaviour
{
    public float fallCount;
    public float lastY;
    private void Update() { }
    private void UpdateMovement() { }
}
