// Stand-in for the game's SessionData (game clock and pause state): only the members the plug-in uses.
using UnityEngine;
public class SessionData : MonoBehaviour
{
    public enum WeekDay { monday, tuesday, wednesday, thursday, friday, saturday, sunday }
    public enum Month { january, february, march, april, may, june, july, august, september, october, november, december }
    public static SessionData Instance;
    public bool startedGame;
    public bool play;
    public bool isDecorEdit;
    public float gameTime;
    public float decimalClock;
    public int dayInt;
    public float pauseUnpauseDelay;
    // Refused while the delay after the last unpause runs, unless overridden.
    public void PauseGame(bool showText, bool delayOverride, bool desktop) { if (pauseUnpauseDelay > 0f && !delayOverride) return; play = false; }
    public string DecimalToClockString(float clock, bool useSeconds = false) => $"{(int)clock}:{(int)(clock % 1f * 60f):00}";
    public string GameTimeToClock24String(float time) => DecimalToClockString(time % 24f, false);
    public string ShortDateString(float time) => $"day {(int)(time / 24f) + 1}";
    public void ParseTimeData(float timeEntry, ref float time, ref WeekDay day, ref int date, ref Month month, ref int year) { time = timeEntry % 24f; day = (WeekDay)((int)(timeEntry / 24f) % 7); }
}
