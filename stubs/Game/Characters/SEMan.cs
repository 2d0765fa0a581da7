// Stand-in for the game's SEMan: a character's status effects.
// The stand-in game has no status effects yet, so nothing changes a character's armour.
public class SEMan
{
    private readonly Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    public Character GetCharacter() => m_character;

    public void ApplyArmorMods(ref float armor)
    {
    }
}
