// Stand-in for the game's EvidenceCitizen (a person's evidence): only the members the plug-in uses.
public class EvidenceCitizen : Evidence
{
    public Human witnessController;
}
