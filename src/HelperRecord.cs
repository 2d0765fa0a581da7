/*
 * Holds a helper's identity and looks, and copies them to and from a ZDO. FromZdo and ToZdo use
 * the mod's Keys for ownership, name and immortality and the game's ZDOVars for model, colors,
 * hair, beard and items, so the same fields round-trip. CreateRandom rolls a new helper, drawing
 * hair and beard from the ObjectDB customization items.
 */
using UnityEngine;

namespace Mivovia;

// What a helper is made of, persisted on his ZDO.
internal sealed class HelperRecord
{
    public long OwnerId;
    public string OwnerName = "";
    public string Name = "";
    public bool Immortal;
    public int ModelIndex;
    public Vector3 SkinColor = Vector3.one;
    public Vector3 HairColor = Vector3.one;
    public int HairItem;
    public int BeardItem;
    /// <summary>
    /// Raw item data, copied as it is; ToZdo writes it only when it is set, so a null leaves the
    /// items already stored on the ZDO untouched.
    /// </summary>
    public byte[] Items;

    public static HelperRecord FromZdo(ZDO z)
    {
        return new HelperRecord
        {
            OwnerId = z.GetLong(Keys.OwnerId),
            OwnerName = z.GetString(Keys.OwnerName),
            Name = z.GetString(Keys.Name),
            Immortal = z.GetBool(Keys.Immortal),
            ModelIndex = z.GetInt(ZDOVars.s_modelIndex),
            SkinColor = z.GetVec3(ZDOVars.s_skinColor, Vector3.one),
            HairColor = z.GetVec3(ZDOVars.s_hairColor, Vector3.one),
            HairItem = z.GetInt(ZDOVars.s_hairItem),
            BeardItem = z.GetInt(ZDOVars.s_beardItem),
            Items = z.GetByteArray(ZDOVars.s_items)
        };
    }

    public void ToZdo(ZDO z)
    {
        z.Set(Keys.OwnerId, OwnerId);
        // Null names are stored as empty strings.
        z.Set(Keys.OwnerName, OwnerName ?? "");
        z.Set(Keys.Name, Name ?? "");
        z.Set(Keys.Immortal, Immortal);
        z.Set(ZDOVars.s_modelIndex, ModelIndex);
        z.Set(ZDOVars.s_skinColor, SkinColor);
        z.Set(ZDOVars.s_hairColor, HairColor);
        z.Set(ZDOVars.s_hairItem, HairItem);
        z.Set(ZDOVars.s_beardItem, BeardItem);
        // The female model (index 1) and a beard of 0 both set the no-beard flag; this method only
        // ever sets that flag to true.
        if (ModelIndex == 1 || BeardItem == 0)
        {
            z.Set(ZDOVars.s_noBeard, true);
        }
        if (Items != null)
        {
            z.Set(ZDOVars.s_items, Items);
        }
    }

    private static readonly string[] s_maleNames =
    {
        "Bjorn", "Ulf", "Ragnar", "Sigurd", "Leif", "Harald", "Gunnar", "Halfdan", "Ivar", "Torvald",
        "Eirik", "Knut", "Orm", "Arne", "Vidar", "Sten", "Hakon", "Ketil", "Rurik", "Snorri"
    };

    private static readonly string[] s_femaleNames =
    {
        "Astrid", "Freydis", "Gudrun", "Ingrid", "Sigrid", "Thyra", "Helga", "Ragnhild", "Solveig", "Gyda"
    };

    private static readonly Vector3[] s_hairColors =
    {
        new Vector3(1.00f, 0.86f, 0.60f), // blonde
        new Vector3(0.78f, 0.55f, 0.30f), // amber
        new Vector3(0.55f, 0.33f, 0.18f), // brown
        new Vector3(0.78f, 0.36f, 0.16f), // red
        new Vector3(0.25f, 0.20f, 0.17f), // dark
        new Vector3(0.70f, 0.68f, 0.64f)  // ashen
    };

    public static HelperRecord CreateRandom(long ownerId, string ownerName)
    {
        // About 30 percent of new helpers are female; they use model 1 and get no beard.
        bool female = Random.value < 0.3f;
        // Skin is blended from white toward a tan tone by up to 60 percent, and hair color is
        // drawn from the fixed palette.
        return new HelperRecord
        {
            OwnerId = ownerId,
            OwnerName = ownerName ?? "",
            ModelIndex = female ? 1 : 0,
            Name = female
                ? s_femaleNames[Random.Range(0, s_femaleNames.Length)]
                : s_maleNames[Random.Range(0, s_maleNames.Length)],
            SkinColor = Vector3.Lerp(Vector3.one, new Vector3(0.62f, 0.50f, 0.42f), Random.Range(0f, 0.6f)),
            HairColor = s_hairColors[Random.Range(0, s_hairColors.Length)],
            HairItem = RandomCustomization("Hair"),
            BeardItem = female ? 0 : RandomCustomization("Beard")
        };
    }

    /// <summary>
    /// Returns the stable hash of a random customization item that matches the prefix, skipping
    /// names that end in None or contain Hildir or Dvergr; returns 0 when ObjectDB is not ready or
    /// no item remains.
    /// </summary>
    private static int RandomCustomization(string prefix)
    {
        if (!ObjectDB.instance)
        {
            return 0;
        }
        var pool = ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, prefix);
        pool.RemoveAll(i => i.name.EndsWith("None") || i.name.Contains("Hildir") || i.name.Contains("Dvergr"));
        return pool.Count == 0 ? 0 : pool[Random.Range(0, pool.Count)].name.GetStableHashCode();
    }
}
