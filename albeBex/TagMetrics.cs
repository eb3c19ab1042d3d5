/*
 * Decides per log tag whether an event should be logged, suppressed, or reported as the end of a
 * suppression period. AddUpdate finds the tag's entry in a static list kept sorted so BinarySearch
 * works, adds an entry on first sight, and otherwise advances its counters. startTicks marks the
 * start of the current counting window or, while throttled, when suppression began.
 */
using System;
using System.Collections.Generic;
using System.Linq;

class TagMetrics {
    string tag;
    long startTicks;
    long events;
    long eventsThrottled;
    bool isLoggingThrottled;

    const long TICKS_PER_MILLISECOND = TimeSpan.TicksPerMillisecond;
    const long TICKS_PER_SECOND      = TimeSpan.TicksPerSecond;

    public const long EXCESSIVE_MESSAGES_CHECK_AMOUNT_RUNNING_IN_UNITY_EDITOR        = 10000; // If we did not hit editor limit, this is never tested.
    public const long EXCESSIVE_MESSAGES_CHECK_AMOUNT_NOT_RUNNING_IN_UNITY_EDITOR    = 300;
    /// <summary>
    /// Public and writable, unlike the two constants above; AddUpdate reads it on every call, so a
    /// new value applies to every tag from the next event.
    /// </summary>
    public static long EXCESSIVE_MESSAGES_CHECK_AMOUNT                               = EXCESSIVE_MESSAGES_CHECK_AMOUNT_NOT_RUNNING_IN_UNITY_EDITOR;
    const long         EXCESSIVE_MESSAGES_THRESHOLD_TICKS                            = TICKS_PER_SECOND * 5;  // If we get EXCESSIVE_MESSAGES_CHECK_AMOUNT logs in 5 seconds, that is being considered excessive messages. May tweak.
    const long         THROTTLE_DURATION_TICKS                                       = TICKS_PER_SECOND * 60; // Supress that tags logs for 60 seconds. May tweak.

    static List<TagMetrics> allTags = new List<TagMetrics>();

    /// <summary>
    /// Result codes of AddUpdate; a positive result instead is the number of events suppressed
    /// during a throttle period that has just ended.
    /// </summary>
    public const long LOG_NORMAL             =  0L;
    public const long LOG_THROTTLING_ENABLED = -1L;
    public const long LOG_EVENT_THROTTLED    = -2L;


    public TagMetrics(string tag_) {
        startTicks       = DateTime.UtcNow.Ticks;
        events           = 1;
        tag              = tag_;
        eventsThrottled  = 0;
        isLoggingThrottled = false;
    }

    /// <summary>
    /// Correct only while allTags stays sorted by tag, which Add restores after every insertion.
    /// </summary>
    public static int BinarySearch(string tag) {
        int min = 0,
            max = allTags.Count() - 1;
        while (min <= max) {
            int mid    = (min + max) / 2,
                result = String.Compare(tag, allTags[mid].tag);
            if (result == 0)
                return mid;
            else if (result < 0)
                max = mid - 1;
            else
                min = mid + 1;
        }
        return -1; // Not found
    }

    private static void Add(string tag) {
        TagMetrics newTagMetrics = new TagMetrics(tag);
        allTags.Add(newTagMetrics);
        allTags.Sort((a, b) => a.tag.CompareTo(b.tag));
    }

    public static long AddUpdate(string tag) {
        int index = BinarySearch(tag);
        if (index != -1) {
            long tickNow = DateTime.UtcNow.Ticks;
            if (allTags[index].isLoggingThrottled) {
                // After 60 seconds of suppression the tag goes back to counting with a fresh
                // window, and the caller gets the suppressed count, which is at least 1 and so
                // never equals the zero or negative codes.
                if (tickNow - allTags[index].startTicks > THROTTLE_DURATION_TICKS) {
                    allTags[index].isLoggingThrottled = false;
                    allTags[index].startTicks         = tickNow;
                    allTags[index].events             = 1;
                    return allTags[index].eventsThrottled;
                }
                else {
                    allTags[index].eventsThrottled++;
                    return LOG_EVENT_THROTTLED;
                }
            }
            allTags[index].events++;
            // Example with the default 300: an entry starts at 1, so the 301st event on a tag is
            // the first to pass this check, and it throttles the tag if it arrives under 5 seconds
            // after startTicks.
            if (allTags[index].events > EXCESSIVE_MESSAGES_CHECK_AMOUNT) {
                if (tickNow - allTags[index].startTicks < EXCESSIVE_MESSAGES_THRESHOLD_TICKS) {
                    allTags[index].isLoggingThrottled = true;
                    allTags[index].startTicks         = tickNow;
                    allTags[index].eventsThrottled    = 1;  // alert of logging suspension. Report this log corresponding to this line on data-vs stream.
                    return LOG_THROTTLING_ENABLED;
                }
                else {
                    // The window is too old, so a new one starts; events restart at 0 here rather
                    // than 1, so this window needs one event more before it is checked.
                    allTags[index].events     = 0;
                    allTags[index].startTicks = tickNow;
                }
            }
        }
        else {
            Add(tag);
        }
        return LOG_NORMAL;
    }

}
