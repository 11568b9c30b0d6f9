// Stand-in for the game's EvidenceLocation (a place's evidence): only the members the plug-in uses.
public class EvidenceLocation : Evidence
{
    public NewGameLocation locationController;
}
