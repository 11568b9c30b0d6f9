// Stand-in for the game's CityData (the city's directories): only the members the plug-in uses.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
public class CityData : MonoBehaviour
{
    public static CityData Instance;
    public string cityName;
    public string seed;
    public List<NewBuilding> buildingDirectory = new();
    public List<NewAddress> addressDirectory = new();
    public List<Company> companyDirectory = new();
    public List<Citizen> citizenDirectory = new();
    public List<Interactable> interactableDirectory = new();
    public Dictionary<int, Citizen> citizenDictionary = new();
    public Dictionary<int, NewAddress> addressDictionary = new();
    public Dictionary<int, NewRoom> roomDictionary = new();
    public Dictionary<int, Interactable> savableInteractableDictionary = new();
    public Dictionary<int, Telephone> phoneDictionary = new();
}
