/*
 * Turns a one-day AiSnapshot into coaching text using fixed rules and string templates, with no
 * network or file access. Build produces a headline, a summary body and a list of insight cards,
 * while Answer matches keywords in a free-text question and returns one templated reply. Both
 * share HourLabel, Format and Trim to render hours, durations and shortened task names. The class
 * has no fields, so results depend only on the snapshot and question passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TimeTrackAI.Services;

/// <summary>Everything the AI coach needs to know about today, in one snapshot.</summary>
public sealed record AiSnapshot(
    string FirstName,
    double FocusMinutes,
    double DeepMinutes,
    double TrackedMinutes,
    int SwitchCount,
    int Score,
    string TopApp,
    double TopAppMinutes,
    int PeakStartHour,
    int PeakEndHour,
    IReadOnlyList<string> OpenTasks,
    IReadOnlyList<(string Name, double Minutes, double GoalHours)> Projects,
    IReadOnlyList<(string Name, double Minutes)> Distractions,
    double WeekFocusAverageHours);

/// <summary>
/// One advice card; Build fills AccentHex with a "#RRGGBB" colour string and Glyph with a single
/// private-use character.
/// </summary>
public sealed record CoachInsight(string Glyph, string Title, string Body, string AccentHex);

public sealed record AiBrief(string Headline, string Body, IReadOnlyList<CoachInsight> Insights);

/// <summary>
/// A local, deterministic engine that turns tracked time into advice with
/// zero cloud dependencies.
/// </summary>
public static class AiCoach
{
    /// <summary>
    /// Returns either a fixed placeholder brief or a brief whose headline is the trend sentence,
    /// with three or four cards.
    /// </summary>
    public static AiBrief Build(AiSnapshot s)
    {
        // Under 12 tracked minutes or no focus time yields the placeholder, so the percentage and
        // peak-window text below never runs on an empty day.
        if (s.TrackedMinutes < 12 || s.FocusMinutes <= 0)
        {
            var quiet = new List<CoachInsight>
            {
                new("\uE823", "Start with one honest block", "Pick a task and give it 25 minutes. I'll turn those minutes into your first focus map.", "#FFFFFF"),
                new("\uE787", "A quieter calendar wins", "Keep the next hour meeting-free. Your best work usually lands in unbroken stretches.", "#C9C9C9"),
                new("\uE9D2", "Your week starts here", "After a few sessions I'll show your peak hours, distraction patterns and focus score.", "#E8E8E8")
            };
            return new AiBrief(
                "A clear desk for your attention.",
                "Nothing tracked yet today. Start a small session and I'll quietly assemble the story of your focus — no cloud, no account, everything stays on this PC.",
                quiet);
        }

        var window = HourLabel(s.PeakStartHour) + "–" + HourLabel(s.PeakEndHour);
        // Percent difference between today's focus hours and the weekly average, with the divisor
        // floored at 0.25 h so a tiny average cannot inflate it; e.g. 150 focus minutes against a
        // 2 h average gives (2.5 − 2) / 2 × 100 = 25. With no weekly average the delta is 0.
        var averageDelta = s.WeekFocusAverageHours > 0
            ? (s.FocusMinutes / 60.0 - s.WeekFocusAverageHours) / Math.Max(0.25, s.WeekFocusAverageHours) * 100.0
            : 0;

        // The sign is carried by the wording, so the number is made absolute; a delta of exactly 0
        // reads as "0% above".
        var trend = averageDelta >= 0
            ? $"{Math.Abs((int)Math.Round(averageDelta))}% above your daily rhythm."
            : $"{Math.Abs((int)Math.Round(averageDelta))}% below your daily rhythm.";

        // The trend's final period is trimmed so it can sit mid-sentence here, while the untrimmed
        // trend becomes the headline.
        var body = $"You logged {Format(s.FocusMinutes)} of focus across {s.Projects.Count} projects — {trend.TrimEnd('.')}. " +
                   $"Your sharpest stretch was {window}, powered by {s.TopApp}. {s.SwitchCount} context switches pulled at your attention; " +
                   $"quieting those would push your {s.Score} score into the 90s.";

        // The second card flips at more than 9 switches and estimates 2.2 lost minutes per switch
        // (12 switches → 26 minutes); the third quotes the first open task cut to 44 characters.
        var insights = new List<CoachInsight>
        {
            new("\uE823", "Protect your peak window", $"{window} is where your deep work lives. Put one unbroken block there tomorrow before the inbox wakes up.", "#FFFFFF"),
            new("\uE8BD", s.SwitchCount > 9 ? "Batch the interruptions" : "Keep the rhythm", s.SwitchCount > 9 ? $"{s.SwitchCount} switches today, roughly {(int)Math.Round(s.SwitchCount * 2.2)} minutes lost to re-focus. Try a 25-minute reply sprint at 4:30." : $"Only {s.SwitchCount} switches — your attention is holding. Keep replies batched and the afternoon stays yours.", "#C9C9C9"),
            new("\uE73E", s.OpenTasks.Count > 0 ? "Close the loop" : "Make room for depth", s.OpenTasks.Count > 0 ? $"\"{Trim(s.OpenTasks[0], 44)}\" is your highest-leverage next move. A single 50-minute session could close it." : "Your task list is clear. Use the open space for a longer deep-work block instead of filling it with meetings.", "#E8E8E8"),
        };

        // Only the first distraction entry is checked, and a fourth card is added only when it
        // reaches 8 minutes.
        if (s.Distractions.Count > 0 && s.Distractions[0].Minutes >= 8)
        {
            insights.Add(new("\uE7BA", "Name the drift", $"{s.Distractions[0].Name} took {Format(s.Distractions[0].Minutes)} today. Move it off the main desktop, or give it a deliberate 10-minute slot.", "#A8A8A8"));
        }

        return new AiBrief(trend, body, insights);
    }

    /// <summary>
    /// Checks topics in a fixed order and returns the first match, ending with a general status
    /// reply.
    /// </summary>
    public static string Answer(string question, AiSnapshot s)
    {
        // Lowercasing once makes every Contains check below case-insensitive against the lowercase
        // keywords.
        var q = question.Trim().ToLowerInvariant();

        if (q.Length == 0)
        {
            return "Ask me about your focus, your best hours, distractions, or how to plan tomorrow.";
        }

        if (q.Contains("peak") || q.Contains("best") || q.Contains("when") || q.Contains("hour") || q.Contains("time"))
        {
            return $"Your sharpest window today is {HourLabel(s.PeakStartHour)}–{HourLabel(s.PeakEndHour)}. " +
                   $"That's where {s.TopApp} and your deepest work happened. Guard the first 90 minutes of it tomorrow; " +
                   $"no calls, no inbox, just the one task that matters.";
        }

        // "focus" alone is not enough here; it counts only together with "why".
        if (q.Contains("where did") || q.Contains("focus go") || q.Contains("distract") || q.Contains("switch") || (q.Contains("focus") && q.Contains("why")))
        {
            if (s.Distractions.Count == 0)
            {
                return $"You've kept a clean lane today — only {s.SwitchCount} context switches. Protect that by keeping communication apps off the main desktop until your next break.";
            }

            // Only the first distraction is named; the reclaimed-minutes figure uses the same
            // 2.2-per-switch estimate as Build.
            var (name, minutes) = s.Distractions[0];
            return $"{name} is the loudest pull today at {Format(minutes)}, and you've switched context {s.SwitchCount} times. " +
                   $"Try this: one reply sprint at 11:30 and one at 16:30, then close the app. You'll reclaim roughly " +
                   $"{(int)Math.Round(s.SwitchCount * 2.2)} minutes of deep work.";
        }

        if (q.Contains("plan") || q.Contains("tomorrow") || q.Contains("schedule"))
        {
            // Falls back to generic wording when fewer than one or two open tasks exist, so
            // indexing never runs past the list.
            var first = s.OpenTasks.Count > 0 ? Trim(s.OpenTasks[0], 46) : "your most important open task";
            var second = s.OpenTasks.Count > 1 ? Trim(s.OpenTasks[1], 42) : "a short review block";
            return "Here's a calm plan for tomorrow:\n\n" +
                   $"09:00 – 10:30  Deep block · {first}\n" +
                   "10:30 – 10:45  Walk + water, no screens\n" +
                   $"10:45 – 12:00  Second block · {second}\n" +
                   "12:00 – 13:30  Lunch and messages (batch replies)\n" +
                   "13:30 – 15:00  Collaboration window\n" +
                   "15:00 – 15:20  Break\n" +
                   "15:20 – 16:20  Admin + inbox zero\n\n" +
                   "Keep the morning honest and the afternoon gets easy.";
        }

        if (q.Contains("project") || q.Contains("progress") || q.Contains("goal"))
        {
            if (s.Projects.Count == 0)
            {
                return "No project time yet. Start a task and I'll track progress toward each goal.";
            }

            var lines = s.Projects.Select(p =>
            {
                // Goal hours become minutes before dividing, e.g. 90 minutes toward a 3 h goal
                // gives 90 / 180 × 100 = 50%; a zero or negative goal shows 0% instead of dividing
                // by zero.
                var pct = p.GoalHours <= 0 ? 0 : (int)Math.Round(p.Minutes / (p.GoalHours * 60.0) * 100);
                return $"{p.Name}: {Format(p.Minutes)} of {p.GoalHours:0}h ({pct}%)";
            });
            // The leading bullet is added by hand because Join only places bullets between
            // entries.
            return "This week's project pulse:\n\n• " + string.Join("\n• ", lines) + "\n\nThe closest goal deserves your next long block.";
        }

        if (q.Contains("break") || q.Contains("tired") || q.Contains("rest"))
        {
            return "You've been in a productive rhythm. Take 12 minutes away from the screen now — walk, stretch, look at something far away. The next block will be sharper than the last 20 minutes would have been.";
        }

        // These broad keywords are reached only after every earlier topic missed; a score of 80 or
        // more picks the closing sentence.
        if (q.Contains("summary") || q.Contains("today") || q.Contains("how") || q.Contains("score"))
        {
            return $"Today: {Format(s.FocusMinutes)} focused, {Format(s.DeepMinutes)} of it deep work, {s.SwitchCount} context switches. " +
                   $"Focus score {s.Score}/100. Your best window was {HourLabel(s.PeakStartHour)}–{HourLabel(s.PeakEndHour)} and {s.TopApp} was your main tool. " +
                   (s.Score >= 80 ? "That's a strong day — stop while the quality is high." : "There's still room for one clean 45-minute block before you close the lid.");
        }

        return $"I'm reading today's {Format(s.TrackedMinutes)} of tracked time. Focus is {Format(s.FocusMinutes)}, your score is {s.Score}, " +
               $"and {HourLabel(s.PeakStartHour)}–{HourLabel(s.PeakEndHour)} is your sharpest window. Ask me to plan tomorrow, find distractions, or summarise the day.";
    }

    public static string HourLabel(int hour)
    {
        // The double modulo wraps any integer into 0–23: −1 becomes 23 ("11 PM") and 25 becomes 1
        // ("1 AM").
        var h = ((hour % 24) + 24) % 24;
        var suffix = h >= 12 ? "PM" : "AM";
        var display = h % 12;
        // Midnight and noon map to 12, giving "12 AM" and "12 PM".
        if (display == 0) display = 12;
        return $"{display} {suffix}";
    }

    public static string Format(double minutes)
    {
        // Negative input clamps to zero before rounding; 125.6 becomes 126 and renders "2h 06m",
        // while 59.6 rounds up to "1h 00m".
        var m = (int)Math.Round(Math.Max(0, minutes));
        return m < 60 ? $"{m}m" : $"{m / 60}h {m % 60:00}m";
    }

    /// <summary>
    /// Keeps max − 1 characters, drops trailing spaces and appends an ellipsis, so a 50-character
    /// task with max 44 becomes 43 characters plus "…".
    /// </summary>
    static string Trim(string value, int max) => value.Length > max ? value.Substring(0, Math.Max(0, max - 1)).TrimEnd() + "…" : value;
}
