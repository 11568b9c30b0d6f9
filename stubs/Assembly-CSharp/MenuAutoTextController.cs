// Stand-in for the game's MenuAutoTextController: only its type, which the plug-in finds and removes.
using UnityEngine;
public class MenuAutoTextController : MonoBehaviour
{
}
