// Stand-in for the game's MurderController: only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class MurderController : MonoBehaviour
{
    public static MurderController Instance;
    public List<Murder> activeMurders = new();
    public List<Murder> inactiveMurders = new();
    public Human currentMurderer;
    public Human currentVictim;
    public bool murderRoutineActive;
    public bool procGenLoopActive;
    public float pauseBetweenMurders;
    public float pauseBeforeKidnapperKill;
    public int maxDifficultyLevel;
    public void OnStartGame() { }
    public void SetProcGenKillerLoop(bool val) => procGenLoopActive = val;
    public enum MurderState { none, acquireEquipment, research, travellingTo, executing, post, escaping, unsolved, solved }
    public class Murder : Il2CppSystem.Object
    {
        public MurderState state;
        public void SetMurderState(MurderState newState) => state = newState;
    }
}
