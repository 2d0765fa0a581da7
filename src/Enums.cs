namespace Mivovia;

// Mode and Status are stored as ints on the helper's ZDO and sent in RPCs, so the numbers must
// never change; a missing key reads 0, which is why Follow and None come first.
public enum Mode { Follow = 0, Wait = 1, Chop = 2, Mine = 3, Gather = 4, Hunt = 5, Clear = 6, Loot = 7 }

public enum Status
{
    None = 0, Fighting = 1, Collecting = 2, Working = 3, NothingFound = 4,
    NoAxe = 5, NoPickaxe = 6, BagFull = 7, Looting = 8, Resting = 9
}

// What the helper holds for the job at hand; never stored.
internal enum Role { Combat, Axe, Pickaxe, Ranged }

// Published on the player's ZDO as an int and saved in the config by name, so neither the
// numbers nor the names may change. The lower-case names build the $mivovia_form_* tokens.
internal enum FormationShape { Arc = 0, Wedge = 1, Column = 2, Ring = 3, Free = 4 }
