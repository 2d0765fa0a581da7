// Stand-in for the game's Emotes: the emotes a player can make (the radial menu maps them to icons).
public enum Emotes
{
    Wave,
    Sit,
    Challenge,
    Cheer,
    NoNoNo,
    ThumbsUp,
    Point,
    BlowKiss,
    Bow,
    Cower,
    Cry,
    Despair,
    Flex,
    ComeHere,
    Headbang,
    Kneel,
    Laugh,
    Roar,
    Shrug,
    Dance,
    Relax,
    Toast,
    Rest
}
