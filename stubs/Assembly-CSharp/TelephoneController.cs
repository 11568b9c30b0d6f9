// Stand-in for the game's TelephoneController (phone calls): only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
public class TelephoneController : MonoBehaviour
{
    public enum CallState { none, Ringing }
    public enum CallType { none, Message }
    public class CallSource : Il2CppSystem.Object { public CallSource(CallType type, string text) { } }
    public class PhoneCall : Il2CppSystem.Object { public CallState state; public Telephone toNS; public Human intendedReceiverNS; public int intendedReceiver; public float time; }
    public static TelephoneController Instance;
    public List<PhoneCall> activeCalls = new List<PhoneCall>();
    public void CreateNewCall(Telephone from, Telephone to, Human caller, Human receiver, CallSource source, float delay, bool forceEnd) => activeCalls.Add(new PhoneCall { state = CallState.Ringing, toNS = to, intendedReceiverNS = receiver, intendedReceiver = receiver != null ? receiver.humanID : -1 });
}
