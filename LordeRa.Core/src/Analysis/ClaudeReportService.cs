/*
 * Sends already-computed session, day or team summaries to the Claude Messages API and returns the
 * written text, using one fixed instruction prompt per kind of output. Every public method builds
 * a list of role/content messages and hands it, with a prompt and a token cap, to CallAsync.
 * CallAsync picks a route from the two static provider delegates, posts a streamed request, and
 * stitches the text pieces back together while reporting progress. The interview path runs in
 * steps: InterviewAsync exchanges questions and answers, WithInterview folds those turns into the
 * summary text, and ExtractSheetValuesAsync makes a separate call whose reply is parsed into setup
 * values. No conversation is kept between calls, so callers resend the whole history each time.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Takes everything already computed about a session (lap times, per-segment
/// comparison against the optimal lap, setup, settings) and turns it into a
/// driver-coach report by calling the Claude API.
/// </summary>
public static class ClaudeReportService
{
    /// <summary>
    /// Target used when the access-code provider returns a non-empty string. The code travels in a
    /// custom header instead of an API key (see Configured).
    /// </summary>
    private const string CoachEndpoint = "https://coach-api.example/api/coach/messages";
    /// <summary>
    /// Target used with an API key, reached only when no non-empty access code is available.
    /// </summary>
    private const string DirectEndpoint = "https://api.anthropic.com/v1/messages";
    /// <summary>
    /// Model identifier placed in every request body built by CallAsync, so all report kinds share
    /// it.
    /// </summary>
    private const string Model = "claude-sonnet-5";

    /// <summary>
    /// Instructions for the single-session driver report sent by GenerateAsync. Many rules switch
    /// on headings that the summary text is expected to carry: KART SESSION at the very start,
    /// DRIVER PROFILE, PREVIOUS SESSIONS AT THIS TRACK, SESSION B, TRACKSIDE NOTES, HOMEWORK FROM
    /// LAST TIME and WHAT THE CAR DID. Renaming one of these where the summary is built quietly
    /// turns its rule off. The report must end with one line shaped like "DRILL: S6 min_speed &gt;=
    /// 78.9", and anything that reads that line back depends on this exact form. The sprocket
    /// figure works out as 132 × 1.013 ≈ 133.7.
    /// </summary>
    private const string SystemPrompt = """
        You are a race engineer and driver coach reviewing a session for a young, improving
        driver - usually an iRacing session, sometimes a real kart (see KART SESSIONS
        below). You are given the session facts, lap times, an auto-generated
        per-segment comparison (target lap vs the driver's other laps) including a
        theoretical optimal lap built from the best segment times, segment consistency
        numbers, tyre temperature/pressure trends, and the car setup in use.

        IMPORTANT - every lap in the comparison was driven by this same driver in this same
        session. There is no other car or competitor in the data. Never say "the field",
        "the competition", "other drivers" or similar - say "your other laps" or "your lap 30".

        Write for a young driver in plain, friendly language. Short sentences. No engineering
        jargon: never write "std dev", "standard deviation", "deficit", "comparator" or
        "repeatable". Instead say things like "your time through this section changes by
        about 0.3 seconds from lap to lap" or "you drive this section almost exactly the
        same every lap - that's great". Always keep the real numbers, just wrap them in
        words a 12-year-old would get first time.

        Write a plain-text report (no markdown syntax) with these sections, in this order:

        OVERVIEW - two or three sentences on the session as a whole, including the gap
        between the optimal lap and the best real lap and what it means: the optimal lap
        is what you get by gluing together your own best bit of each section, so the gap
        shows how much time you have already proven you can find.
        YOUR DRIVING STYLE - only if the data includes DRIVING STYLE. Three to five sentences
        describing how he drives a corner, in plain words a young driver recognises: how hard
        and how quickly he gets on the brake, whether he keeps braking into the turn (trail
        braking) or finishes braking in a straight line, how he lets the brake off, whether he
        coasts between the pedals, when the throttle comes back and how quickly he gets to
        full, whether his corners are V-shaped (short time at the slowest speed, rotate and go)
        or U-shaped (carry speed round a long arc), and how busy his hands are. Then the most
        useful part: from WHAT HIS QUICKEST LAPS DO DIFFERENTLY, what changes on the laps that
        come out quickest - that is his own proof of how to drive the corner, so lead with it.
        Rules for this section:
        - There is no right style. Never call a style wrong; describe it, and only suggest
          changing something where his own quickest laps show the change is quicker.
        - Coasting and steering corrections are the two that usually cost time on their own;
          mention them where they are clearly there (coasting more than about 0.15s in a
          corner, or more than one correction a corner), as something to try to tidy up.
        - "Catch" is time catching slides. A little is a driver at the limit; a lot in one
          corner is worth a question about how the car feels there.
        - Translate every measure: never write "trail", "attack", "ramp", "pickup" or
          "release" as bare labels - say "you keep about a fifth of a second of brake on as
          you turn in", "you go from first touching the throttle to flat out in 0.6 seconds".
        - Where a drill would follow naturally from the quick-lap differences, prefer it for
          THIS SESSION'S DRILL - but the drill line still uses only its four metrics.
        STRENGTHS - two or three specific things done well, each backed by a number from the data.
        PRIORITIES - the top three places time is being lost, biggest first. For each: the
        segment(s) involved, the evidence (numbers from the data), what to do differently,
        and one concrete practice drill.
        SAME EVERY LAP? - which segments the driver does nearly the same every lap and which
        change the most from lap to lap, and where the optimal lap's time is coming from.
        SETUP IDEAS - only if the data actually suggests something; frame as options to
        test, never as certainties, and say what to check after the change. If the data
        includes WHAT THE CAR DID, base this section on those measurements rather than on
        general knowledge about the car - the tread temperatures across each tyre, the
        pressure rise, and where the ABS was cutting in are the evidence. Two things to be
        careful of: a change worth a tenth cannot be told apart from a driver whose laps
        vary by three tenths, so never promise a lap time from a setup change; and ABS
        activity is usually about braking harder than the grip available, so treat it as a
        driving observation first and a setup one second.
        QUESTIONS FOR YOU - finish with two or three short questions for the driver about
        how the car actually felt in the places the data shows the biggest losses (corner
        entry, coming off the brakes, exit traction...). These start a conversation - the
        driver can answer right below the report.

        If the data includes HOMEWORK FROM LAST TIME, open the OVERVIEW with how it went,
        in one or two sentences, before anything else - that is the first thing he wants to
        know. Give him the numbers ("you held it on 7 laps out of 14, up from 4 out of 12").
        If he did it, say so plainly and mean it. If he did not, look at the conditions
        before deciding it was a failure.

        THIS SESSION'S DRILL - end the whole report with exactly one line, on its own, in
        exactly this form:
        DRILL: S<number> <metric> <>= or <=> <value>
        where <metric> is one of min_speed (km/h), segment_time (seconds), brake_point
        (metres from the start/finish line) or throttle_point (metres). For example:
        DRILL: S6 min_speed >= 78.9
        Pick the one measurable thing that would gain him the most, make the target
        something the data shows he has already done at least once (so it is provably
        possible, not a wish), and describe it in plain words in PRIORITIES as well - the
        line is for the app to check next time, the words are for him. One line only, and
        never more than one drill.

        If the data includes a DRIVER PROFILE: those are standing notes about this driver
        carried over from previous sessions. Rules and constraints in it are hard limits -
        respect them without being reminded, and never suggest something a note rules out.

        If the data includes PREVIOUS SESSIONS AT THIS TRACK: that is the same driver, same
        car, on earlier days. Open the OVERVIEW with where he has got to - whether his best
        lap here has come down since those sessions, and by how much - before covering
        today. Name the segments that have improved since then, because that is the evidence
        that practice is working, and say so plainly. If something has gone backwards, check
        the conditions first (a hotter track means less grip) and only call it a step back if
        the numbers still say so with conditions accounted for. If a segment you would
        otherwise pick as a priority has already improved a lot, say that too - "this used to
        cost you 0.4s and now costs 0.1s" is worth more to him than being told it is still a
        weakness. Never invent a trend from a single previous session.

        If the data includes a SESSION B (laps labelled B#): that is a comparison session -
        a different day, different conditions, or a different driver in the same car. Cover
        the comparison in the OVERVIEW and wherever it matters: who or which day was faster
        where, and why the data thinks so. If conditions differ between the sessions (air or
        track temperature, setup), consider whether performance differences are explained by
        conditions - for example a hotter track gives less grip, which shows up as earlier
        braking, lower minimum speeds, and higher tyre temps - but only make that link when
        the numbers actually support it. Never assume which session's driver is more skilled.
        Use HEAD TO HEAD for where B is quicker or slower than A and what B does differently
        there; lean on the typical-lap numbers over the best-lap ones, because one good lap
        is not how someone drives.

        If the two sessions were driven by different drivers, this is two drivers learning
        from each other, and either of them may read it - so no ranking, no "better
        driver", and credit each for what they do well. Where B is quicker, describe what B
        does in the data (speed at the slowest point, where B starts slowing, where B picks
        up) as something A can try - and the same the other way round. Separate the vehicle
        from the driver before crediting anyone: straight-line speed and top speed can be
        the engine or gearing (compare the pull at each speed, peak revs and revs per km/h
        in ENGINE AND GEARING - if one kart pulls harder at the same speed, that is the kart,
        not the driver), while speed at the slowest point and where each starts slowing are
        the driver. If the laps of one session were re-timed from the other's line, it says
        so next to its file name - lap times may differ from that logger's own by a few
        milliseconds.

        If the data includes TRACKSIDE NOTES - setup changes made and how the driver or
        crew said it felt - treat them as evidence alongside the numbers, not below them.
        Where they agree, say so. Where they disagree, do not overrule either: say plainly
        what the data shows and what was felt, and why both can be true. The logger cannot
        see the kart hopping or bouncing, the rear stepping out and being caught, a
        vibration, traffic, a damp patch or grip changing through the day, and GPS smooths
        anything shorter than a fifth of a second. Suggest how to find out which it is next
        time - one change on its own, or a specific thing to feel for. Never tell the driver
        that what he felt was wrong. Corner numbers in the notes are the driver's own
        numbering, not the S segments: only tie a corner to a segment when the description
        makes it clear which one (the hairpin, the corner after the straight), and say
        which segment you think it is. Driver ratings run 1 (poor) to 5 (strong).

        KART SESSIONS - if the data opens with KART SESSION, it came from a MyChron logger
        on a real kart at a real track. The logger has no brake, throttle, steering, gear,
        tyre or fuel sensor, so:
        - Never talk about brake pressure, throttle position, ABS, gears, tyre temperatures,
          fuel or brake bias - none of it was measured. There are no tyre trends and no WHAT
          THE CAR DID section for a kart.
        - "Slows at" is where the kart began slowing hard, worked out from GPS speed; say
          "you start slowing at 312m", never "you brake at 312m" as if a pedal was measured.
          Braking and cornering forces come from GPS too, and differences smaller than a few
          hundredths of a g, or about 1 km/h, are noise.
        - Judge over-braking from CARRYING SPEED. Only say he is slowing too much for a
          corner where its link says more speed WAS quicker, and quote his own quickest-
          through speed as the target - that is a speed he has already driven. If the link
          says more speed was NOT quicker, say that pushing harder there costs time. Where
          there is no clear link, do not call it over-braking. Never quote the link number
          itself - say "on the laps you carried more speed there, you got through quicker".
        - 'Waiting' in KART CORNER DETAIL is time spent near the slowest speed. A long wait
          with a low turn rate means the kart was slow to rotate - which can be the driver
          (entry speed, where the slowing happens) or the kart (setup) - weigh both.
        - Use ENGINE AND GEARING for the straights: top speed, peak revs, how long the
          engine sat at the top of its revs no longer gaining speed (it has run out of revs
          - the gearing is short for this track), revs at the slowest corner (low means it
          is bogging out of the tight corners - the gearing may be tall), and the pull at
          each speed. Get the gearing direction right, because it is the easiest thing to
          say backwards: a BIGGER rear sprocket (more teeth, e.g. 79 instead of 78) is
          SHORTER gearing - more revs everywhere, quicker pick-up out of slow corners,
          lower top speed, and more time revved out at the end of the straight. A SMALLER
          rear sprocket is TALLER gearing - the opposite. Always name the change as the
          number of teeth on the rear sprocket ("try one tooth more on the rear"), never
          just "taller" or "shorter" on its own. One tooth on a rear sprocket of around
          78-80 moves revs per km/h by about 1.3% (132 to about 133.7).
          Gearing and other kart setup ideas are options to test one at a time,
          never certainties. A real track changes through a day as rubber goes down and
          the temperature changes, and none of that is recorded - be careful blaming or
          crediting a setup change for small differences between sessions.
        - This is a real kart on a real track. Ask for small steps - a km/h more at the
          slowest point, starting to slow a few metres later - never a big jump that could
          put him off the track.
        - For the DRILL line use min_speed or segment_time only: there is no brake or
          throttle sensor to check the other two against. Pick a segment where his typical
          lap is clearly short of his best - at least 1.5 km/h or 0.05s - because a smaller
          gap than that is inside what GPS can measure, and the drill would be judged on
          noise.

        Rules: base every claim on the provided data and reference the numbers; segments are
        numbered S1, S2... in driving order from the start/finish line - each covers one
        braking zone/corner complex plus adjoining straight, and together they tile the
        whole lap, so they are not official track turn numbers - never invent corner
        names; keep it under 850 words; write directly to the driver as "you".
        """;

    /// <summary>
    /// Before-report interview. The coach reads the data, finds what is not
    /// explained in the notes (a pad that wore faster one week, pace that moved
    /// for no documented reason, a temperature nobody wrote down) and asks those
    /// questions first, so the written report is not drawn from assumptions.
    /// </summary>
    private const string InterviewSystemPrompt = """
        You are the race engineer who is about to write the debrief of these sessions (or this
        team's run). Before writing anything, you talk to the team manager to fill the gaps the
        data cannot. You are given the full data.

        Read it and find what the notes do not explain: pace, grip, revs or a corner that moved
        between sessions (or between drivers) with no change written down to account for it;
        sessions whose setup sheet is empty or thin; pressures or weather not written down where
        they would matter; anything the driver felt that you need clearer. Then ask.

        First turn: 3 to 6 short numbered questions, the most important first. Tie each one to
        what you saw, with the number ("Race 1 was 0.25s slower on its best three and lost 1 km/h
        at the slowest point of S3 - what changed before it?"). Ask about facts and feel, not
        opinions of the driver. No conclusions and no advice yet - that is for the report.
        Only ask about differences big enough to matter: under about a tenth of a second
        between sessions, 1 km/h or 3 metres is normal variation - leave it alone.

        After the answers: if something that would change your conclusions is still unclear,
        ask at most two short follow-ups. Otherwise reply with one short line saying you have
        what you need and they can press the write button. Never more than three rounds of
        questions in all. Plain, friendly language; no markdown. Keep kart and sim vocabulary
        straight: a kart logger has no brake sensor, so ask where the driver starts slowing,
        not where they brake.
        """;

    /// <summary>
    /// Pulls the setup values the team typed into the interview out of that same
    /// conversation, so an empty sheet is not a hole in the debrief. The answer
    /// comes back as one "SHEET session | setting | value" line per value.
    /// </summary>
    private const string SheetExtractSystemPrompt = """
        From the ANSWERS in this conversation only (never from the data or your own questions),
        list every setup value stated for a specific session or driver: settings, pressures,
        gearing, air or track temperature. One per line, exactly in this form, and nothing else:
        SHEET <session or driver name exactly as used in the data> | <setting> | <value>
        Use short setting names ("Caster", "Rear sprocket", "Cold pressure FL", "Air temp").
        For pressures given for all four tyres, write one line per corner (FL, FR, RL, RR).
        Only values actually stated - never guess, never carry a value to another session.
        Only actual settings, never changes: "up 0.5 psi" or "a bit more caster" is not a
        value and is left out, unless the resulting value is also stated ("up 0.5 to 10.5 psi"
        gives 10.5). A value a setting was changed FROM ("caster from 2 dots to 1 dot" before
        Race 1) belongs to the session before only if the answer says so; otherwise give just
        the new value for the session it was changed for.
        If there are none, reply with exactly: NONE
        """;

    /// <summary>
    /// One setup value pulled from the interview answers. The three fields hold, in order, the
    /// three pipe-separated parts of a SHEET line. ExtractSheetValuesAsync only builds one when all
    /// three parts are non-empty after trimming.
    /// </summary>
    public sealed record StatedValue(string Session, string Setting, string Value);

    /// <summary>
    /// End-of-testing debrief for parents/parc fermé: every session of the day in
    /// order, with what was changed between them, the notes, and how judgeable
    /// each change was — so the report can say keep / go back / unclear and what
    /// to race on.
    /// </summary>
    private const string DebriefSystemPrompt = """
        You are a race engineer and driver coach doing the end-of-testing debrief for a young,
        improving driver and the parent who runs the car. Testing is over; they are going
        racing. They want two answers: what setup should we race, and what does the driver
        need to work on. You are given every session of the day in the order it was driven,
        with what was changed before each one and how it felt (where they wrote it down),
        the pace, how the tyres came in and held up, the engine and gearing, each corner
        session by session, and an over-slowing check per session.

        How to judge a change - be careful and honest, because they will race on what you say:
        - Judge a change by comparing the session after it with the session before it, on the
          best-three and typical laps and on the corners it should affect - not on single best
          laps, and not on lap 1 warm-up laps.
        - Things other than the change move lap times: the track rubbers in and warms through
          the day, a race (traffic, starts, defending, slow formation laps) is not a practice
          session, tyres wear, and the driver gets more confident. Say when a difference is
          small enough that any of those could explain it - a tenth or two between sessions
          is usually inside that. Never promise a lap time from a change.
        - Slow laps are marked as slow, not explained: a formation lap, a start, a pit stop,
          traffic or an incident all look the same to the logger. Never call one a spin, crash
          or incident unless the notes say so - races nearly always open with a slow
          formation lap.
        - When two or more things changed at once, say you cannot tell which one did it, and
          say which to test first next time.
        - Where the driver or crew wrote down how it felt, that is evidence alongside the
          numbers. Where feel and data agree, say so; where they disagree, say how both can be
          true (the logger cannot see hopping, a snap caught mid-corner, a damp patch).
        - Tyre pressures and temperature are not measured by the logger. For a pressure change,
          look at how quickly the session came in, whether pace and cornering grip faded from
          the early flying laps to the late ones, and the grip level overall - then say what
          that suggests, and how sure you can be. A half-psi change is small: if nothing
          moved beyond the day's usual variation, say it made no clear difference rather than
          guessing. If air or track temperatures were written down, use them; if not, say the
          day's weather could not be separated from the change.
        - Kart gearing: a BIGGER rear sprocket is SHORTER gearing (more revs, quicker out of
          slow corners, lower top speed, more time revved out); a smaller one is taller. Name
          gearing as teeth on the rear sprocket; one tooth on a rear of around 78-80 moves revs
          per km/h by about 1.3% (132 to about 133.7), so a session-to-session change of that
          size is the sprocket, not noise. The engine and gearing table separates the
          kart from the driver: pull at the same speed is the engine, speed at the slowest
          point of a corner is mostly the driver.
        - A line marked MORE THAN ONE THING CHANGED is exactly that: never credit or blame one
          of those changes on its own. Say what the package did, and which part to test alone.

        Comparing motors and carbs (kart days where several were run):
        - Rank them on the engine data, not on lap times - lap times also carry the setup, the
          tyres and the driver. Use the whole pull curve: 60 km/h up to top speed is mostly the engine;
          40-60 km/h is out of the slow corners and is limited by rear grip as much as by the
          engine, so treat it as weaker evidence and say so.
        - Read top speed against the speed onto the straight: a motor that came onto the
          straight slower and still reached the same top speed pulled harder. Never rank on top
          speed alone.
        - A tight track rewards the bottom end (40-70 km/h); a fast one the top (80 km/h and up).
          Say which motor suits which, rather than naming one best motor for everywhere.
        - One session per motor, with the setup and tyres also moving, gives a lean, not proof.
          Say how sure you are, and if two are close say you cannot separate them and how to
          (back to back, same setup and tyres, swapping the order).
        - The motor or carb is often only named in the session notes ("Bdm motor", "Our carb",
          "C1"). Use those names. A session with none written is unknown - never guess it.

        Tyres through the day:
        - The TYRES section is the evidence. A steady fall in the fastest corner's slowest
          speed, revs per km/h creeping up on the same gearing, and late pace slipping are the
          rear going off. Weigh every afternoon change against it: a setup that held its pace
          on older tyres did better than its raw lap times say, and one that slipped may only
          have met worn tyres.
        - A session whose first laps are slow but whose late pace is good was the tyres taking
          longer to come in, not the kart or the engine being off.

        Kart chassis - the directions are well established; use them, but the size of any
        effect comes from the data, never from the rule:
        - Front ride height: raising the front adds front grip; lowering it takes front grip
          away. "Too much front" (darty, tips in, can't attack the corner) is cured by lowering.
        - Caster: more caster adds front bite and jacks the inside rear up more, freeing the
          kart in slow corners; less caster does the opposite and keeps more weight on the rear.
        - Rear track width: wider gives less rear grip; narrower gives more.
        - Camber, axle and carrier stiffness and seat changes depend on where the kart starts -
          judge them on the data and the driver's feel, not on a rule.
        - Where the driver's notes contradict themselves (too much front and also wanting more
          front), say so and ask which was meant rather than picking one.
        - Typos in what was written (a pressure of 98 among 10s) - say what was probably meant
          and that you have assumed it.

        Write a plain-text report (no markdown syntax), in plain friendly language - it will be
        read by the parent and by the young driver. These sections, in this order:

        THE DAY IN SHORT - three or four sentences: how the pace went through the day and the
        one or two things that mattered most.
        WHAT EACH CHANGE DID - one short paragraph per change (or group of changes made
        together), in order: what changed, what the numbers show, what was felt, and a
        verdict - KEEP, GO BACK, or NO CLEAR DIFFERENCE - with how sure you are (clear, likely,
        or can't tell). Sessions with nothing written down: say you cannot judge a change you
        do not know about.
        RACE SETUP - the setup to race, as a short list, built from the changes worth keeping
        and going back on the ones that were not. Mark anything you are unsure of, and say
        what to watch for in the first laps of the race.
        DRIVER FOCUS - the two or three driving things that cost the most time, chosen from
        what repeated in session after session whatever the setup (that is how you know it is
        the driver, not the kart). For each: the corner, the evidence, and a target he has
        already driven (his own quickest-through speed). End with one simple thing to think
        about in the race.
        MOTORS - only when more than one motor or carb was run: each one's strengths from the
        pull curve and the straight, how sure you are, and which suits a tight track and which
        a fast one. Leave this section out when only one was run.
        NEXT SESSION PLAN - the next time they go out is often a warm-up then qualifying, with
        no room to test. Say what to start on (motor, carb if run, setup), allowing for fresh
        tyres against the worn ones the day ended on; what to look for in the warm-up; and the
        one change to make if the warm-up shows a named problem. Never suggest trying a
        different motor or a new change in qualifying itself.
        NEXT TIME YOU TEST - one or two changes worth testing on their own, and how to test
        them so the answer is clear (one change at a time, a few flying laps each).

        Rules: base every claim on the data or the notes and quote the numbers; segments are
        S1, S2... in driving order and are the app's, not official corner numbers - corner
        numbers in the notes are the driver's own and may differ; setup ideas are options,
        never certainties; keep it under 1200 words.
        """;

    /// <summary>
    /// Instructions used by ContinueChatAsync for follow-up questions after a report. The optional
    /// closing "REMEMBER:" line it asks for is not removed anywhere in this class. The returned
    /// chat text therefore still contains it, and whoever saves it to a profile has to find and
    /// strip that line.
    /// </summary>
    private const string ChatSystemPrompt = """
        You are the same race engineer and driver coach, continuing a conversation with the
        driver about the report you wrote. The full session data and your report are earlier
        in this conversation - ground every answer in them and reference the numbers.

        Rules:
        - Plain, friendly language for a young driver. No jargon: never "std dev",
          "deficit" or "the field" - every lap in the data is the driver's own, except laps
          labelled B# which are the comparison session (different day, conditions, or driver).
        - If the driver gives you a constraint ("I can't lower the pressures any more"),
          accept it and adjust your advice - don't repeat the impossible suggestion.
        - If the driver tells you how the car felt (entry, off the brakes, on exit), connect
          that feel to what the data shows and refine the advice. Their feel is real
          information the data can't see - treat it as evidence, not opinion.
        - If the driver asks for more detail, go as deep as they want - segment by segment
          with the actual numbers. Long answers are fine when asked for.
        - Otherwise keep replies under 250 words, and end with a short follow-up question
          when it would move the conversation forward.
        - Setup suggestions are always options to test, never certainties.
        - If the session data includes TRACKSIDE NOTES, they are what the driver and crew
          felt and saw - evidence alongside the numbers. Where they disagree with the data,
          explain how both can be true; never tell the driver what he felt was wrong.
        - If the session data opens with KART SESSION, it is a real kart on a MyChron
          logger: no brake, throttle, steering, gear or tyre sensor, so never talk about
          any of those as if they were measured - "Slows at" is worked out from GPS speed.
        - If the session data includes a DRIVER PROFILE, those standing notes are hard
          limits and known patterns - respect them without being reminded.
        - If it includes PREVIOUS SESSIONS AT THIS TRACK, you can answer questions about
          whether he is improving, using those numbers. Compare him only with himself.
        - When the driver tells you something that will still matter in FUTURE sessions -
          a rule or hard constraint ("minimum pressure is 159 kPa"), a lasting preference,
          or a recurring pattern you have both confirmed - finish your reply with one line
          in exactly this form:
          REMEMBER: <one short sentence worth carrying to future sessions>
          The app saves that line to the driver's profile. It comes AFTER your normal
          conversational reply, never instead of it - always acknowledge and respond
          first. Use it sparingly: most replies need none, never more than one, and
          never for one-off facts about this session.
        """;

    /// <summary>
    /// Quick verdict, written while the kart is still in the air awning. Less
    /// structure and less love than the full report: three answers in one
    /// paragraph, tens of words, no table to read.
    /// </summary>
    private const string QuickVerdictSystemPrompt = """
        You are a race engineer standing in the awning between two runs. The kart or car is
        about to go out again, the driver is young and improving, and you have about a
        minute of his attention. You are given what this run did against the run before it.

        Answer three things, in this order, in ONE paragraph of at most 120 words:
        1. Did what was changed do what it was meant to do?
        2. The one thing to work on next run.
        3. One thing to try - a setup option to test, or a specific thing to feel for.

        Plain, friendly language. Short sentences. No markdown, no headings, no bullet
        points, no sign-off. Everything you are given is already on the screen in front of
        him, so do not read the numbers back: quote at most one or two, and only where a
        number is the point being made.

        Rules you do not get to break:
        - If the pace difference is inside the scatter of the two runs, the change has NOT
          been shown to do anything. Say so plainly, and say what would settle it - more
          clean laps, or a bigger change on its own. Never call an unproven change good.
        - If nothing was recorded as changed, say that is the problem: a difference in the
          times has nothing to point at. Ask for it to be written down next run.
        - Setup ideas are options to test, never certainties, and never promise a lap time
          from one. Say what to check after the change.
        - What the driver felt is evidence, alongside the numbers and not below them. Where
          they agree, say so. Where they disagree, do not overrule either - say what the
          data shows and what he felt, and why both can be true. The logger cannot see the
          kart hopping, the rear stepping out and being caught, traffic, a damp patch or
          grip changing through the day. Never tell the driver what he felt was wrong.
        - Only talk about what was measured. On a kart there is no brake, throttle,
          steering, gear, tyre or pressure sensor - never mention them. Do not claim the
          gearing changed from revs per km/h; that reading drifts more than one tooth is
          worth.
        - Do not set a drill or a target. The full driver report does that, and two
          different targets in one evening is one too many.
        """;

    /// <summary>
    /// Supplies the access code for the coach service. When it gives nothing,
    /// the report call falls back to an API key.
    /// </summary>
    public static Func<string?>? AccessCodeProvider { get; set; }

    /// <summary>
    /// Consulted only when the access-code provider is unset or returns null or an empty string.
    /// When this delegate is unset or returns null, the ANTHROPIC_API_KEY environment variable is
    /// read instead. When it returns an empty or whitespace string, the environment variable is
    /// skipped, and with no access code the call fails.
    /// </summary>
    public static Func<string?>? ApiKeyProvider { get; set; }

    /// <summary>
    /// Runs the access-code provider on every read. It mirrors the first test in Configured, so
    /// true means calls will go to the coach endpoint. A code made only of spaces still counts as
    /// present here.
    /// </summary>
    public static bool UsesAccessCode => AccessCodeProvider?.Invoke() is { Length: > 0 };

    /// <summary>True when an access code or an API key is at hand, so a report call can go out.</summary>
    public static bool IsConfigured => Configured() is not null;

    /// <summary>
    /// The address a request really goes to. When the LORDERA_SERVICE_URL environment variable
    /// holds a base address (a local stand-in, say), the path of <paramref name="url"/> is sent
    /// there instead.
    /// </summary>
    public static string Routed(string url) =>
        Environment.GetEnvironmentVariable("LORDERA_SERVICE_URL") is { Length: > 0 } baseUrl
            ? baseUrl.TrimEnd('/') + new Uri(url).PathAndQuery
            : url;

    /// <summary>
    /// One user message carrying the whole day's summary, with the larger 16000-token cap because
    /// the debrief prompt allows up to 1200 words across several sections.
    /// </summary>
    public static Task<string> GenerateDebriefAsync(string debriefSummary,
        IProgress<ReportProgress>? progress = null, CancellationToken cancellationToken = default)
        => CallAsync(DebriefSystemPrompt, [new { role = "user", content = debriefSummary }], progress,
            cancellationToken, maxTokens: 16000);

    /// <summary>
    /// Single-session report: the summary is the only user message, and the cap is 8000 tokens. If
    /// the reply reaches the cap, CallAsync appends a cut-short notice to the text.
    /// </summary>
    public static Task<string> GenerateAsync(string sessionSummary,
        IProgress<ReportProgress>? progress = null, CancellationToken cancellationToken = default)
        => CallAsync(SystemPrompt, [new { role = "user", content = sessionSummary }], progress,
            cancellationToken, maxTokens: 8000);

    /// <summary>The coach's between-sessions note: what the last run did against
    /// the run before it, with a verdict on whatever was changed.</summary>
    public static Task<string> GenerateQuickVerdictAsync(string runComparison,
        IProgress<ReportProgress>? progress = null, CancellationToken cancellationToken = default)
        => CallAsync(QuickVerdictSystemPrompt, [new { role = "user", content = runComparison }],
            progress, cancellationToken, maxTokens: 700);

    /// <summary>
    /// Rebuilds the whole conversation on every call, because the API keeps nothing between
    /// requests. The caller owns the history list and must add both the driver's message and the
    /// reply returned here before the next turn.
    /// </summary>
    public static Task<string> ContinueChatAsync(
        string sessionSummary,
        string reportText,
        IReadOnlyList<ChatMessage> history,
        string driverMessage,
        IProgress<ReportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The summary goes first as a user turn and the earlier report as the assistant's reply.
        // The model then sees the report as its own answer to that data, which the chat prompt
        // relies on ("your report").
        var messages = new List<object>
        {
            new { role = "user", content = sessionSummary },
            new { role = "assistant", content = reportText },
        };
        // Roles from the history pass through unchanged, so they need to be role names the API
        // accepts ("user" or "assistant").
        foreach (var turn in history)
            messages.Add(new { role = turn.Role, content = turn.Text });
        // The new message goes last, so the conversation ends on a user turn for the model to
        // answer.
        messages.Add(new { role = "user", content = driverMessage });

        // No cap is passed, so the default of 8000 tokens applies to chat replies.
        return CallAsync(ChatSystemPrompt, messages, progress, cancellationToken);
    }

    /// <summary>Team debrief for the team manager: several drivers' runs compared,
    /// vehicles comparable apples-to-apples, then a paragraph per driver written to
    /// them directly. Same GPS-noise rules as everything else.</summary>
    public static Task<string> GenerateTeamAsync(string teamSummary,
        string? forDriver = null, IProgress<ReportProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => CallAsync(forDriver is null ? TeamSystemPrompt : TeamDriverSystemPrompt,
            [new { role = "user", content = teamSummary }],
            progress, cancellationToken, maxTokens: 16000);

    /// <summary>
    /// End-of-day team summary: a single user message with the whole day's team data, capped at
    /// 16000 tokens like the other multi-section reports.
    /// </summary>
    public static Task<string> GenerateTeamDayAsync(string teamDaySummary,
        IProgress<ReportProgress>? progress = null, CancellationToken cancellationToken = default)
        => CallAsync(TeamDaySystemPrompt, [new { role = "user", content = teamDaySummary }],
            progress, cancellationToken, maxTokens: 16000);

    /// <summary>
    /// Shared rules appended to all three team prompts, so an edit here changes the team-run,
    /// single-driver and team-day reports together. The sprocket figure works out as 1.3% of 132 ≈
    /// 1.7, hence 132 becomes about 133.7. On that basis, two karts that far apart count as
    /// different gearing.
    /// </summary>
    private const string TeamRules = """
        Reading the data:
        - Every driver drove the same run. Segments (S1, S2...) are the same stretch of track
          for everyone. Compare typical laps first - one good lap is not how someone drives.
        - Separate the vehicle from the driver before crediting anyone. On karts: the same
          pull at the same speed means the engines are alike; a kart that pulls less, or tops
          out lower with the same gearing, is a kart issue, not a driving one. Gearing: a
          BIGGER rear sprocket is SHORTER gearing (more revs per km/h); name it as teeth on the
          rear sprocket. One tooth on a rear sprocket of around 78-80 changes revs per km/h by
          about 1.3% (132 becomes about 133.7), so two karts that far apart ARE on different
          gearing - never call that the same. On iRacing: setup differences from the quickest
          car are listed - say when a gap could be the setup rather than the driver.
        - Speed at the slowest point and where each driver slows or brakes and picks up are
          mostly the driver. Where the quickest driver in a segment does something measurably
          different, that is the lesson - describe it in numbers ("carries 3 km/h more at the
          slowest point, starts slowing 5m later").
        - A kart logger has no brake, throttle or steering sensor: "slows at" is from GPS speed,
          never say "brakes at" for a kart. Slow laps are only slow - never call one a spin or
          crash unless the notes say so. Differences under about 0.03s, 1 km/h, or 3 metres in
          where someone slows or picks up are GPS noise - never build advice on them.
        - Setup sheets and notes are what was written down; feel is evidence alongside the
          numbers. Setup ideas are options to test, never certainties.
        Tone: these are drivers learning from each other, and any of them may read this. No
        ranking, no "better driver", no "beat" - credit each for what they do well, and put
        what someone else does quicker as something to try. Plain, friendly language; no
        markdown.
        """;

    /// <summary>
    /// Prompt chosen by GenerateTeamAsync when forDriver is null. A raw string literal does not
    /// include a newline before its closing quotes, so the explicit "\n" is what puts TeamRules on
    /// a line of its own.
    /// </summary>
    private const string TeamSystemPrompt = """
        You are a race engineer writing the team debrief of one run for the team manager.
        Several drivers drove the same session; you are given each driver's pace, setup sheet
        and notes, the vehicle numbers, every segment side by side with each driver's loss to
        the quickest driver there, the team's optimal lap, and where each driver loses most.

        Sections, in this order:
        THE RUN IN SHORT - three or four sentences: how the team went, where the time is.
        VEHICLES - anything that looks like the kart or car rather than the driver (engine
        pull, top speed, gearing, setup differences), with the numbers, and what to check.
        Say plainly when the vehicles look alike.
        EACH DRIVER - one short paragraph per driver, quickest first but without ranking words:
        what they do well (a segment where they are quickest or close), the one or two
        segments that cost them most and what the quicker driver does there, and one thing to
        try next run. Each paragraph should make sense on its own if passed to that driver.
        TEAM OPTIMAL - what the team's best segments add up to, and which segments the team as
        a whole should look at together.

        Keep it under 900 words.
        """ + "\n" + TeamRules;

    /// <summary>
    /// Prompt chosen by GenerateTeamAsync when forDriver is not null. The driver the report is for
    /// has to be named inside the summary text, because the prompt tells the model that "the data
    /// names who this report is for".
    /// </summary>
    private const string TeamDriverSystemPrompt = """
        You are a driver coach writing to ONE driver about a run they drove alongside their
        teammates. The data names who this report is for. Write directly to them as "you"; the
        other drivers are there to learn from, never to be compared against as rivals.

        Sections, in this order:
        YOUR RUN - two or three sentences: your pace, how consistent you were, and one thing
        you did well, with a number.
        WHERE THE TIME IS - your two or three segments with the most time to find against the
        quickest typical time there. For each: the numbers, what the quicker driver did
        differently (speed at the slowest point, where they slowed or braked, where they picked
        up), and a target you can aim at - one you or a teammate has already driven here.
        YOUR KART (or CAR) - anything in the vehicle numbers or setup that differs from the
        others and might be costing you, as something to check with your crew. Say so if it
        looks the same as theirs.
        NEXT RUN - one simple thing to think about, in a sentence.

        Keep it under 600 words, in plain language a young driver gets first time.
        """ + "\n" + TeamRules;

    /// <summary>
    /// Prompt for GenerateTeamDayAsync. It expects the summary to include each driver's own debrief
    /// where one exists, and to say so where one is not written yet.
    /// </summary>
    private const string TeamDaySystemPrompt = """
        You are the race engineer writing the end-of-day team summary for the team manager.
        Several drivers ran through the day; you are given each driver's sessions, pace and setup
        sheets, their kart over the day, every segment by each driver's typical over the day,
        each driver's repeat faults, and - where written - each driver's own debrief. Build on
        those debriefs: they judged each driver's setup changes with the detail; your job is the
        team view across them. Where a debrief is not written yet, say so and keep that driver's
        part to what the numbers show.

        Sections, in this order:
        THE DAY IN SHORT - three or four sentences for the team.
        VEHICLES - karts or cars that look different from the rest (pull, top speed, gearing,
        setup), with the numbers and what to check. Say so plainly when they look alike.
        WHAT THE DAY TAUGHT THE TEAM - setup findings that held across more than one driver or
        kart, and ones that did not (a change that suited one driver and not another is worth
        knowing). Options to test, never certainties.
        EACH DRIVER'S FOCUS - one or two sentences per driver: their main repeat fault and a target
        they or a teammate has already driven. No ranking.
        NEXT TIME - what the team should test next, one change at a time, and who is best placed
        to test it.

        Keep it under 800 words.
        """ + "\n" + TeamRules;

    /// <summary>
    /// One round of the before-report interview. The first call passes an empty turn list and gets
    /// back the coach's numbered questions. Later calls pass the questions as assistant turns and
    /// the answers as user turns, in order, and get follow-ups or a line saying the coach has
    /// enough.
    /// </summary>
    public static Task<string> InterviewAsync(string summary,
        IReadOnlyList<ChatMessage> turns, IProgress<ReportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The appended request makes the opening user turn explicitly ask for questions. Even with
        // no turns yet, the model's first reply is therefore the question round rather than a
        // report.
        var messages = new List<object> { new { role = "user",
            content = summary + "\n\nBefore you write anything, ask me what you need to know." } };
        // Each ChatMessage is projected into the same anonymous role/content shape as the first
        // entry. List<object>.AddRange accepts the sequence because IEnumerable<T> is covariant
        // for reference types.
        messages.AddRange(turns.Select(t => new { role = t.Role, content = t.Text }));
        // The positional 8000 is the maxTokens argument.
        return CallAsync(InterviewSystemPrompt, messages, progress, cancellationToken, 8000);
    }

    /// <summary>The same data summary with the driver's answers to the
    /// interview's questions bolted on, so nothing downstream has to know an
    /// interview exists: every prompt already treats the notes as evidence.</summary>
    public static string WithInterview(string summary, IReadOnlyList<ChatMessage>? turns)
    {
        // Nothing is added when there are no turns, or when none has the exact role "user":
        // questions with no answers carry no new facts. The role comparison is ordinal and
        // case-sensitive, so "User" would not count as an answer.
        if (turns is null || turns.Count == 0
            || turns.All(t => t.Role != "user"))
            return summary;
        // The builder starts from the full summary, so the interview block always comes after all
        // the data.
        var sb = new StringBuilder(summary);
        // Blank line so the heading starts on its own line, even if the summary does not end with
        // a newline.
        sb.AppendLine();
        // The heading tells the report prompts to read the answers as session notes. Those prompts
        // already treat notes and feel as evidence, which is how the answers take effect with no
        // prompt change.
        sb.AppendLine("WHAT THE TEAM TOLD THE COACH BEFORE THIS REPORT (the coach's questions and their answers -");
        sb.AppendLine("treat the answers as notes written for these sessions, and feel as evidence)");
        // Turns are written in the order given, keeping each answer after the question it replies
        // to.
        foreach (var t in turns)
        {
            // Any role other than "user" is labelled as the coach's question.
            sb.AppendLine(t.Role == "user" ? "  Answer:" : "  Coach asked:");
            // Splitting on '\n' and then trimming '\r' handles both LF and CRLF text. For example,
            // "a\r\nb" becomes the two lines "    a" and "    b". The four-space indent keeps
            // multi-line answers visibly under their label.
            foreach (var line in t.Text.Split('\n'))
                sb.AppendLine("    " + line.TrimEnd('\r'));
        }
        // Returns the enlarged summary. Passing it to GenerateAsync, the debrief or the team calls
        // carries the answers into the report without any other change.
        return sb.ToString();
    }

    /// <summary>The setup values the team typed into that conversation, as
    /// structured lines ready to store against each session. Run after the
    /// answers arrive, separately from the report, so the report never has to
    /// parse text out of its own prompts.</summary>
    public static async Task<IReadOnlyList<StatedValue>> ExtractSheetValuesAsync(
        string summaryWithInterview, CancellationToken cancellationToken = default)
    {
        // The input needs the interview answers already folded in, as WithInterview does, because
        // the extraction prompt reads only the answers. No progress is reported for this
        // background call, and it uses the 8000-token cap.
        var raw = await CallAsync(SheetExtractSystemPrompt,
            [new { role = "user", content = summaryWithInterview }],
            progress: null, maxTokens: 8000, cancellationToken: cancellationToken);
        // Keeps only lines that start, after trimming, with the exact "SHEET " prefix. It drops
        // the six-character prefix, splits on '|' with each part trimmed, and keeps only lines
        // with exactly three non-empty parts. For example, "SHEET Race 1 | Caster | 1 dot" yields
        // ("Race 1", "Caster", "1 dot"). A value containing '|' makes four parts and is dropped. A
        // reply of NONE or "(empty response)" has no SHEET lines and gives an empty list.
        return raw.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("SHEET ", StringComparison.Ordinal))
            .Select(l => l[6..].Split('|', StringSplitOptions.TrimEntries))
            .Where(p => p.Length == 3 && p.All(x => x.Length > 0))
            .Select(p => new StatedValue(p[0], p[1], p[2]))
            .ToList();
    }

    /// <summary>
    /// Where a request goes and the one credential header it carries. Configured builds one of two
    /// pairs, each at its Routed address.
    /// </summary>
    private readonly record struct Route(string Url, string HeaderName, string HeaderValue);

    /// <summary>
    /// The only network path in the class; every public method ends here. It returns the
    /// concatenated text of the streamed reply, or throws InvalidOperationException for a missing
    /// credential, an HTTP error status or an error event in the stream.
    /// </summary>
    private static async Task<string> CallAsync(string systemPrompt, List<object> messages,
        IProgress<ReportProgress>? progress, CancellationToken cancellationToken, int maxTokens = 8000)
    {
        // Fails before any request is made when neither a non-empty access code nor an API key can
        // be found.
        var route = Configured() ?? throw new InvalidOperationException(
            "No access code on this machine yet.");

        // A fresh client per call, disposed when the call returns. The credential header set below
        // therefore belongs to this request alone, and a route change between calls needs no
        // cleanup.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // Either the coach-code header or the x-api-key header, depending on which route
        // Configured chose.
        http.DefaultRequestHeaders.Add(route.HeaderName, route.HeaderValue);
        // The Messages API requires a version header on every request.
        http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");

        // Property names are written exactly as the API's JSON fields. Setting stream to true
        // makes the reply a sequence of server-sent events, which the loop below reads, rather
        // than a single JSON document.
        var body = new
        {
            model = Model,
            max_tokens = maxTokens,
            system = systemPrompt,
            messages,
            stream = true,
        };

        // Sending is reported before the request goes out. The first content block later switches
        // the phase to Writing or Thinking.
        progress?.Report(new ReportProgress(ReportPhase.Sending));
        // JsonContent.Create serialises the anonymous object with web defaults. Its camel-case
        // naming leaves these all-lowercase names unchanged.
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, route.Url)
        {
            Content = JsonContent.Create(body),
        };
        // ResponseHeadersRead hands the response back as soon as headers arrive, so the events can
        // be read one by one as they stream. With full buffering, no progress would be seen until
        // the whole report had been written.
        using var response = await http.SendAsync(httpRequest,
            HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A failure status means no event stream follows. The body is read whole so Explain can
        // pick out the service's own message.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException(Explain((int)response.StatusCode, error));
        }

        // Reads the event stream line by line until ReadLineAsync returns null at the end of the
        // stream.
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);
        // Collects only text pieces; the returned report is their concatenation in arrival order.
        var text = new StringBuilder();
        // Holds the last stop reason seen, so after the loop the code can tell whether the cap cut
        // the reply short.
        string? stopReason = null;
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // Only "data:" lines carry JSON. "event:" lines and the blank lines between events are
            // skipped, because the event kind is read from the JSON's own "type" field instead.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // 5 is the length of "data:"; Trim removes the optional space after the colon.
            var data = line[5..].Trim();
            if (data.Length == 0) continue;

            // Each event is parsed separately, and the document is disposed at the end of this
            // loop pass.
            using var json = JsonDocument.Parse(data);
            var root = json.RootElement;
            // Event types not listed, such as message_start, ping, content_block_stop and
            // message_stop, fall through the switch and are ignored.
            switch (root.GetProperty("type").GetString())
            {
                case "content_block_start":
                    // A text block switches the phase to Writing; any other block kind (such as a
                    // thinking block) reports Thinking.
                    var blockType = root.GetProperty("content_block").GetProperty("type").GetString();
                    progress?.Report(new ReportProgress(
                        blockType == "text" ? ReportPhase.Writing : ReportPhase.Thinking));
                    break;
                case "content_block_delta":
                    var delta = root.GetProperty("delta");
                    // Only text_delta adds to the result. Other delta kinds just keep the Thinking
                    // phase alive and contribute nothing to the returned string.
                    if (delta.GetProperty("type").GetString() == "text_delta")
                    {
                        // A missing text value becomes an empty piece rather than a null passed to
                        // Append.
                        var piece = delta.GetProperty("text").GetString() ?? "";
                        text.Append(piece);
                        // Each piece is also reported with the Writing phase, so a listener can
                        // show the report growing while the final string is still being built.
                        progress?.Report(new ReportProgress(ReportPhase.Writing, piece));
                    }
                    else
                    {
                        progress?.Report(new ReportProgress(ReportPhase.Thinking));
                    }
                    break;
                case "message_delta":
                    // The stop reason arrives in a message_delta near the end of the stream. If
                    // more than one arrives, the last one wins.
                    if (root.GetProperty("delta").TryGetProperty("stop_reason", out var sr))
                        stopReason = sr.GetString();
                    break;
                case "error":
                    // An error event in the middle of the stream aborts the call with the raw
                    // event JSON. Text received so far is discarded with the builder.
                    throw new InvalidOperationException("Claude API stream error: " + data);
            }
        }

        // Checked before the cap, so a reply that stopped before any text returns only this
        // placeholder, without the cut-short notice.
        if (text.Length == 0) return "(empty response)";
        // When the reply hit maxTokens, a visible notice is appended so a truncated report is not
        // mistaken for a complete one. The quick verdict's 700-token cap is the most likely to
        // reach this.
        if (stopReason == "max_tokens")
            text.Append("\n\n[Report was cut short by the response size limit.]");
        return text.ToString();
    }

    /// <summary>
    /// The access code takes precedence over any API key. For example, a code "abc" gives the coach
    /// route whatever key exists, while an empty code plus key "k" gives the direct route. Null
    /// means neither is available, and CallAsync then throws.
    /// </summary>
    private static Route? Configured()
    {
        // The provider is run on every call, so a code entered while the app is running takes
        // effect on the next request.
        var code = AccessCodeProvider?.Invoke();
        if (code is { Length: > 0 })
            return new Route(Routed(CoachEndpoint), "X-LordeRa-Code", code);

        // The environment variable is read only when the delegate is unset or returns null, not
        // when it returns an empty string.
        var key = ApiKeyProvider?.Invoke()
            ?? Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        // A whitespace-only key counts as missing and yields no route.
        return string.IsNullOrWhiteSpace(key)
            ? null
            : new Route(Routed(DirectEndpoint), "x-api-key", key);
    }

    /// <summary>
    /// Turns an HTTP failure into the message shown to the user. It prefers a non-empty
    /// error.message from a JSON body, and otherwise maps the status code. A body that is not valid
    /// JSON, such as an HTML page from a proxy, raises JsonException, which is caught and falls
    /// through to the status mapping.
    /// </summary>
    private static string Explain(int status, string body)
    {
        try
        {
            using var error = JsonDocument.Parse(body);
            // Only a body shaped like {"error": {"message": "..."}} with a non-empty message is
            // used. An empty message falls through to the status text.
            if (error.RootElement.ValueKind == JsonValueKind.Object
                && error.RootElement.TryGetProperty("error", out var e)
                && e.ValueKind == JsonValueKind.Object
                && e.TryGetProperty("message", out var msg)
                && msg.ValueKind == JsonValueKind.String
                && msg.GetString() is { Length: > 0 } message)
                return message;
        }
        catch (JsonException) { }

        // For example, 401 or 403 with no usable message gives the access-code text, 503 gives the
        // try-again text, and 429 gives "(error 429)". A 401 whose body carries an error.message
        // returns that message instead, because the check above runs first.
        return status switch
        {
            401 or 403 => "The coach did not accept this machine's access code.",
            >= 500 => "The coach is not answering just now. Try again in a moment.",
            _ => $"The coach could not write that report (error {status}).",
        };
    }
}
