// Stand-in for the game's Company (a business): only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class Company : Il2CppSystem.Object
{
    public int companyID;
    public string name;
    public CompanyPreset preset;
    public NewAddress address;
    public NewGameLocation placeOfBusiness;
    public Vector2 retailOpenHours;
    public List<SessionData.WeekDay> daysClosed = new();
    public bool IsOpenAtThisTime(float time)
    {
        float h = (time % 24f + 24f) % 24f;
        // The week day as SessionData counts it from the game time.
        if (daysClosed.Contains((SessionData.WeekDay)((int)(time / 24f) % 7))) return false;
        return retailOpenHours.x <= retailOpenHours.y ? h >= retailOpenHours.x && h < retailOpenHours.y : h >= retailOpenHours.x || h < retailOpenHours.y;
    }
}
