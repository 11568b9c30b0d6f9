// Stand-in for the game's GameplayController (known codes, hotel rooms, loans): only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class GameplayController : MonoBehaviour
{
    public enum PasscodeType { Address, Room, Citizen, Interactable, Note }
    public class Passcode : Il2CppSystem.Object
    {
        public PasscodeType type;
        public int id;
        public List<int> digits = new();
        public Passcode(PasscodeType newType) { type = newType; }
        public List<int> GetDigits() => digits;
    }
    public class HotelGuest : Il2CppSystem.Object
    {
        public int humanID;
        public int addID;
        public int bill;
        public float nextPayment;
        public NewAddress GetAddress() => CityData.Instance != null && CityData.Instance.addressDictionary.TryGetValue(addID, out var a) ? a : null;
    }
    public class LoanDebt : Il2CppSystem.Object
    {
        public int companyID;
        public int debt;
        public float nextPaymentDueBy;
        public int payments;
        // One instalment, but never more than is left.
        public int GetRepaymentAmount() => Mathf.Min(payments, debt);
    }
    public static GameplayController Instance;
    public List<Passcode> acquiredPasscodes = new();
    public List<HotelGuest> hotelGuests = new();
    public List<LoanDebt> debt = new();
    public void AddPasscode(Passcode newCode, bool displayMessage) { if (!acquiredPasscodes.Contains(newCode)) acquiredPasscodes.Add(newCode); }
    public void ProcessDynamicTextImages() { }
}
