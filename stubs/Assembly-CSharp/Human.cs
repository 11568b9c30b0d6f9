// Stand-in for the game's Human (a person): only the members the plug-in uses.
using UnityEngine;
public class Human : Actor
{
    public int humanID;
    public string firstName;
    public string surName;
    public bool isPlayer;
    public bool isDead;
    public bool isAsleep;
    public float energy;
    public GameplayController.Passcode passcode;
    public NewAddress home;
    public Occupation job;
    public NewGameLocation currentGameLocation;
    public Transform currentVehicle;
    public string GetCitizenName() => (firstName + " " + surName).Trim();
    public void AddEnergy(float amount) { energy += amount; }
    public void LoadFavourites(CitySaveData.HumanCitySave data) { }
}
