/*
 * Reminds the player of money owed and of shops about to close, through two entry points: Tick,
 * which scans the player's hotel bookings and loans, and a postfix on the buy window's Setup. Tick
 * shows each bill once per game day at or after 8:00. It warns a second time, once per due moment,
 * when a hotel payment is within an hour or a loan payment within two. shownDay and the warned set
 * carry that state between calls. Apply binds all three settings and installs the shop hook only
 * if its setting is on at load.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDPatch
{
    // Reminders of the player's hotel bills and loan payments, and a note when an open shop
    // closes within the hour.
    internal static class Reminders
    {
        /// <summary>
        /// Null until Apply binds them, and Tick reads their Value without a check, so Apply must
        /// run before the first Tick.
        /// </summary>
        static ConfigEntry<bool> hotel = null;
        static ConfigEntry<bool> loans = null;
        static ConfigEntry<bool> closing = null;
        /// <summary>
        /// Makes the first Tick write one detailed line of raw time values, and no later Tick does.
        /// </summary>
        static bool loggedUnits;

        internal static void Apply(HarmonyLib.Harmony h, BasePlugin plugin)
        {
            hotel = plugin.Config.Bind("Reminders", "HotelBills", true,
                "Each morning and an hour before it is due: your hotel room's next payment.");
            loans = plugin.Config.Bind("Reminders", "LoanPayments", true,
                "Each morning and two hours before it is due: your next loan payment.");
            closing = plugin.Config.Bind("Reminders", "ShopClosingSoon", true,
                "When you open a shop that closes within the hour, say when.");

            // The settings are bound before this return, so all three exist in the config file
            // even when the shop hook is skipped; turning ShopClosingSoon on later has no effect
            // until the next Load.
            if (!closing.Value) return;
            var open = AccessTools.Method(typeof(BuyInterfaceController), "Setup");
            if (open != null) h.Patch(open, postfix: new HarmonyMethod(typeof(Reminders), "ShopOpened"));
        }

        static string When(SessionData sd, float t)
        {
            // Builds the text from one game time t: a 24-hour clock string, then the day name with
            // its trailing space from DayName, then the short date.
            return sd.GameTimeToClock24String(t) + " on " + DayName(sd, t) + sd.ShortDateString(t);
        }

        /// <summary>ParseTimeData's day comes back as the enum's name. Capitalised at the
        /// start of the string only, and followed by a space.</summary>
        static string DayName(SessionData sd, float t)
        {
            try
            {
                float time = 0f;
                SessionData.WeekDay day = default;
                int date = 0;
                SessionData.Month month = default;
                int year = 0;
                sd.ParseTimeData(t, ref time, ref day, ref date, ref month, ref year);
                var s = day.ToString();
                // An empty enum name gives "" so no stray space is added; any exception also gives
                // "", and When still produces the clock and date.
                return s.Length == 0 ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1) + " ";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Starts at -1 so the first Tick at or after 8:00 counts as a new morning, even if the
        /// game was loaded late in the day.
        /// </summary>
        static int shownDay = -1;
        /// <summary>
        /// Keys join a kind, an id and the due time, so each due moment warns once, and a new
        /// nextPayment produces a new key.
        /// </summary>
        static readonly HashSet<string> warned = new HashSet<string>();

        internal static void Tick()
        {
            var sd = SessionData.Instance;
            var gc = GameplayController.Instance;
            var p = Player.Instance;
            if (sd == null || gc == null || p == null) return;

            // gameTime counts hours; whole days since the start decide the morning reminder.
            float clock = sd.gameTime;
            // For example, gameTime 50.5 gives day 2; if shownDay is 1 and the clock is at least
            // 8, morning is true and shownDay becomes 2, so later ticks that day stay quiet.
            int day = (int)(clock / 24f);
            bool morning = day != shownDay && sd.decimalClock >= 8f;
            if (morning) shownDay = day;
            if (!loggedUnits)
            {
                loggedUnits = true;
                Plugin.Info($"[REMINDERS] game time {clock:0.##}, clock {sd.decimalClock:0.##}, day index {day}");
            }

            if (hotel.Value && gc.hotelGuests != null)
            {
                for (int i = 0; i < gc.hotelGuests.Count; i++)
                {
                    var g = gc.hotelGuests[i];
                    // Only bookings made by the player are reported.
                    if (g == null || g.humanID != p.humanID) continue;
                    string where = g.GetAddress()?.name ?? "your hotel";
                    string what = $"Hotel room at {where}: {g.bill} owed, next payment {When(sd, g.nextPayment)}.";

                    if (morning) Plugin.Toast(what);

                    // Hours until the payment; only the window (0, 1] warns, so with nextPayment
                    // 33.0 and clock 32.25, left is 0.75 and a warning fires, while an overdue
                    // payment never does.
                    float left = g.nextPayment - clock;
                    if (left > 0f && left <= 1f)
                    {
                        if (warned.Add("hotel" + g.addID + "/" + g.nextPayment))
                            Plugin.Toast("Within the hour: " + what);
                    }
                }
            }

            if (loans.Value && gc.debt != null)
            {
                for (int i = 0; i < gc.debt.Count; i++)
                {
                    var d = gc.debt[i];
                    // Loans already paid off are skipped.
                    if (d == null || d.debt <= 0) continue;
                    string who = CompanyName(d.companyID);
                    string what = $"Loan from {who}: {d.GetRepaymentAmount()} due by {When(sd, d.nextPaymentDueBy)}, {d.debt} left in total.";

                    if (morning) Plugin.Toast(what);

                    float left = d.nextPaymentDueBy - clock;
                    // The same check with a two-hour window: due 58 with clock 56.5 gives 1.5 and
                    // warns.
                    if (left > 0f && left <= 2f)
                    {
                        if (warned.Add("loan" + d.companyID + "/" + d.nextPaymentDueBy))
                            Plugin.Toast("Soon: " + what);
                    }
                }
            }
        }

        static string CompanyName(int id)
        {
            // A linear search; a missing directory or an unknown id falls back to "the lender".
            var list = CityData.Instance?.companyDirectory;
            for (int i = 0; list != null && i < list.Count; i++)
                if (list[i]?.companyID == id) return list[i].name;
            return "the lender";
        }

        static void ShopOpened(BuyInterfaceController __instance)
        {
            try
            {
                Company c = __instance.company;
                SessionData sd = SessionData.Instance;
                // A shop that is closed when the window opens gets no note, nor does any shop once
                // ShopClosingSoon is turned off.
                if (!closing.Value || c == null || sd == null || !c.IsOpenAtThisTime(sd.gameTime)) return;
                Vector2 hours = c.retailOpenHours;
                // Equal opening and closing hours are treated as open round the clock.
                if (Mathf.Approximately(hours.x, hours.y)) return;   // never closes

                // Hours until closing, wrapped past midnight.
                float left = (hours.y - sd.decimalClock + 24f) % 24f;
                // With closing at 18 and the clock at 17.5, left is 0.5 and a note is shown; with
                // closing at 0.5 and the clock at 23.5, left is (0.5 − 23.5 + 24) % 24 = 1, which
                // still shows it; at clock 10, left is 8 and nothing happens.
                if (left > 1f) return;
                Plugin.Toast(c.name + " closes at " + sd.DecimalToClockString(hours.y) + ".");
            }
            catch (System.Exception e)
            {
                // The exception is caught here, so a failure only logs a warning and never escapes
                // into the game's Setup call.
                Plugin.L.LogWarning($"[REMINDERS] shop {e.GetType().Name} {e.Message}");
            }
        }
    }
}
