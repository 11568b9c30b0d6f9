// Stand-in for the game's Citizen: only what the plug-in uses.
public class Citizen : Human { }
