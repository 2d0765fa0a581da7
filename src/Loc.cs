namespace Mivovia;

// Tokens, not text: callers put them into strings that are localized as a whole, so the player's
// language applies at the moment the text is shown.
internal static class Loc
{
    public static string ModeName(Mode mode) => mode switch
    {
        Mode.Follow => "$mivovia_mode_follow",
        Mode.Wait => "$mivovia_mode_wait",
        Mode.Chop => "$mivovia_mode_chop",
        Mode.Mine => "$mivovia_mode_mine",
        Mode.Gather => "$mivovia_mode_gather",
        Mode.Hunt => "$mivovia_mode_hunt",
        Mode.Clear => "$mivovia_mode_clear",
        Mode.Loot => "$mivovia_mode_loot",
        // A stance from a newer version of the mod has no name here.
        _ => "",
    };

    // None is empty, so the hover text shows no status at all rather than a word for nothing.
    public static string StatusName(Status status) => status switch
    {
        Status.Fighting => "$mivovia_status_fighting",
        Status.Collecting => "$mivovia_status_collecting",
        Status.Working => "$mivovia_status_working",
        Status.NothingFound => "$mivovia_status_nothingfound",
        Status.NoAxe => "$mivovia_status_noaxe",
        Status.NoPickaxe => "$mivovia_status_nopickaxe",
        Status.BagFull => "$mivovia_status_bagfull",
        Status.Looting => "$mivovia_status_looting",
        Status.Resting => "$mivovia_status_resting",
        _ => "",
    };

    // The answer to a stance order. These are not $mivovia_chat_ lines, so switching chatter off
    // never mutes them.
    public static string SayFor(Mode mode) => mode switch
    {
        Mode.Wait => "$mivovia_say_wait",
        Mode.Chop => "$mivovia_say_chop",
        Mode.Mine => "$mivovia_say_mine",
        Mode.Gather => "$mivovia_say_gather",
        Mode.Hunt => "$mivovia_say_hunt",
        Mode.Clear => "$mivovia_say_clear",
        Mode.Loot => "$mivovia_say_loot",
        _ => "$mivovia_say_follow",
    };
}
